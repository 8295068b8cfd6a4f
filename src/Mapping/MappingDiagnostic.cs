using ControllerMapper.Input;
using ControllerMapper.Localization;

namespace ControllerMapper.Mapping;

/// <summary>
/// Diagnóstico do perfil: um aviso ou uma informação, opcionalmente ligado a um botão.
/// </summary>
public sealed record MappingDiagnostic(
    MappingDiagnosticSeverity Severity,
    string Title,
    string Message,
    ControllerButtons? RelatedInput = null)
{
    /// <summary>
    /// Only Info shows the info label; Warning and Danger show the check one.
    /// </summary>
    public string SeverityDisplayName => Severity != MappingDiagnosticSeverity.Info
        ? Localizer.T("Diag.Severity.Check")
        : Localizer.T("Diag.Severity.Info");

    /// <summary>The related button, or None when the finding names none.</summary>
    public ControllerButtons Input => RelatedInput ?? ControllerButtons.None;

    /// <summary>
    /// A Danger finding with a button (a button also claimed by a combo, sequence or gesture) is
    /// repaired by turning off that button's own mapping.
    /// </summary>
    public bool CanRepair => Severity == MappingDiagnosticSeverity.Danger && RelatedInput is not null;
}
