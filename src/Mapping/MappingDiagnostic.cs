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
    /// Only Warning shows the check label; every other severity shows the info one.
    /// </summary>
    public string SeverityDisplayName => Severity == MappingDiagnosticSeverity.Warning
        ? Localizer.T("Diag.Severity.Check")
        : Localizer.T("Diag.Severity.Info");
}
