namespace ControllerMapper.Mapping;

/// <summary>
/// How serious a setup finding is. Danger marks a finding that Repair can fix by turning off the
/// related button's own mapping.
/// </summary>
public enum MappingDiagnosticSeverity
{
    Info,
    Warning,
    Danger,
}
