/*
 * Gathers a model's identity, capabilities, default experiment and declared variables in one
 * init-only object. Inputs, Outputs and Parameters are lazy filters over Variables by causality,
 * so every enumeration rescans the list, and Local variables appear in none of them.
 */
using RalmeLix.Core.Enums;

namespace RalmeLix.Core.Models;

/// <summary>
/// Metadata extracted from an FMI 2.0 Co-Simulation FMU modelDescription.xml.
/// </summary>
public sealed class FmuMeta
{
    public string ModelName { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "2.0" when the initializer does not set it.
    /// </summary>
    public string FmiVersion { get; init; } = "2.0";
    public string Guid { get; init; } = string.Empty;
    public string ModelIdentifier { get; init; } = string.Empty;
    public string? GenerationTool { get; init; }
    public string? GenerationDate { get; init; }
    public string? Description { get; init; }
    public CoSimCapabilities Capabilities { get; init; } = new();
    /// <summary>
    /// Null when no default experiment was set, whereas Capabilities always holds an object.
    /// </summary>
    public DefaultExperiment? DefaultExperiment { get; init; }
    public IReadOnlyList<string> Platforms { get; init; } = Array.Empty<string>();
    public IReadOnlyList<FmuVariable> Variables { get; init; } = Array.Empty<FmuVariable>();

    /// <summary>Input variables (causality = Input).</summary>
    public IEnumerable<FmuVariable> Inputs => Variables.Where(v => v.Causality == FmiCausality.Input);

    /// <summary>Output variables (causality = Output).</summary>
    public IEnumerable<FmuVariable> Outputs => Variables.Where(v => v.Causality == FmiCausality.Output);

    /// <summary>Parameter variables (causality = Parameter).</summary>
    public IEnumerable<FmuVariable> Parameters => Variables.Where(v => v.Causality == FmiCausality.Parameter);
}
