/*
 * Pairs a profile name with whether it is the active one.
 */
namespace ControllerMapper.Profiles;

public sealed record ProfileInfo(
    string Name,
    bool IsActive);
