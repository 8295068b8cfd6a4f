using ControllerMapper.Input;

namespace ControllerMapper.Mapping;

/// <summary>
/// One controller button and the output it drives. A default value reads as an unmapped button.
/// </summary>
public readonly record struct ControllerMapping(ControllerButtons Input, MappingOutput Output);
