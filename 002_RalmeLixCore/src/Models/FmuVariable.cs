using RalmeLix.Core.Enums;

namespace RalmeLix.Core.Models;

/// <summary>
/// A declared variable inside an FMU's modelDescription.
/// </summary>
public sealed record FmuVariable(
    uint ValueReference,
    string Name,
    FmiCausality Causality,
    FmiType Type,
    string Description,
    string Unit,
    object? Start);
