using System.Text.Json.Serialization;

namespace ControllerMapper.Mapping;

/// <summary>
/// Macro: uma seqüência de passos (teclas, mouse, esperas) disparada por um botão.
/// </summary>
public sealed record Macro(Guid Id, string Name, MacroStep[] Steps)
{
    /// <summary>
    /// Macros por perfil.
    /// </summary>
    public const int MaxMacros = 32;
    /// <summary>
    /// Teto de passos por macro.
    /// </summary>
    public const int MaxSteps = 64;

    /// <summary>Compara o conteúdo, inclusive os passos um a um.</summary>
    public bool SameAs(Macro other) =>
        Id == other.Id && Name == other.Name && Steps.SequenceEqual(other.Steps);

    /// <summary>
    /// Duração aproximada em milissegundos, para a lista de macros mostrar quanto a macro
    /// prende o botão.
    /// </summary>
    [JsonIgnore]
    public int DurationMilliseconds => Steps.Sum(step => step.Kind switch
    {
        MacroStepKind.KeyTap or MacroStepKind.MouseClick => 30,
        MacroStepKind.Wait => step.Milliseconds,
        _ => 0,
    });
}
