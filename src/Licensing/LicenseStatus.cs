using System;

namespace ControllerMapper.Licensing;

/// <summary>
/// Snapshot of the current licence entitlement.
/// </summary>
/// <param name="State">Aggregate licence state.</param>
/// <param name="Problem">Why State is Free, if it is.</param>
/// <param name="MaskedKey">Masked form of the licence key.</param>
/// <param name="PlanName">Name of the licensed plan.</param>
/// <param name="Email">Licensed email.</param>
/// <param name="LastChecked">Timestamp of the last successful server contact.</param>
/// <param name="GraceEndsAt">When the grace window expires.</param>
/// <param name="ServerMessage">A message from the server worth showing the user.</param>
public sealed record LicenseStatus(
    LicenseState State,
    LicenseProblem Problem,
    string? MaskedKey,
    string? PlanName,
    string? Email,
    DateTimeOffset? LastChecked,
    DateTimeOffset? GraceEndsAt,
    string? ServerMessage)
{
    /// <summary>
    /// Paid features stay unlocked during the grace window as well as under a full Pro licence, so
    /// callers need not check ActiveOffline separately; any other state reports false.
    /// </summary>
    public bool IsPro => State is LicenseState.Active or LicenseState.ActiveOffline;
}
