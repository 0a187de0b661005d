/*
 * Defines the JSON shape of a .hvp project and converts its signal list to and from the core
 * SignalMapping type. Enum-valued signal fields are stored as plain strings, so the store's enum
 * converter does not apply to them. They are written by name as given and parsed back in
 * ToMapping, so SetSignals followed by ToSignalMappings round-trips every field.
 */
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;

namespace RalmeLix.Engine.Persistence;

/// <summary>On-disk representation of a <c>.hvp</c> project.</summary>
public sealed class ProjectFile
{
    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = string.Empty;
    public string FmuPath { get; set; } = string.Empty;
    public SimSettings Simulation { get; set; } = new();
    public OpcSettings Opc { get; set; } = new();
    public List<SignalConfig> Signals { get; set; } = new();

    /// <summary>Converts persisted signal configurations into core domain objects.</summary>
    public IReadOnlyList<SignalMapping> ToSignalMappings()
        => Signals.Select(s => s.ToMapping()).ToList();

    /// <summary>Replaces the signal configuration with the given core mappings.</summary>
    public void SetSignals(IEnumerable<SignalMapping> mappings)
        => Signals = mappings.Select(SignalConfig.FromMapping).ToList();
}

/// <summary>
/// Holds the step size and real-time factor for this project, with the same defaults as the
/// per-user AppSettings.
/// </summary>
public sealed class SimSettings
{
    public double StepSize { get; set; } = 0.01;
    public double SpeedFactor { get; set; } = 1.0;
}

public sealed class OpcSettings
{
    /// <summary>Role of this instance (default "Server").</summary>
    public string Role { get; set; } = "Server";

    public string ServerEndpoint { get; set; } = "opc.tcp://localhost:4841";
    public string? ClientEndpoint { get; set; }
    public bool ExposeParameters { get; set; }
}

/// <summary>
/// Persisted form of one signal; a key missing from the file takes the initialiser shown. ToMapping
/// parses the three enum strings without regard to case and silently uses Input, Real or Double for
/// text that does not parse: Causality "OUTPUT" gives Output, but "out" gives Input. Enum.TryParse
/// also accepts numeric text such as "1". FromMapping writes the enum names in their declared
/// casing.
/// </summary>
public sealed class SignalConfig
{
    public uint ValueReference { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Causality { get; set; } = nameof(FmiCausality.Input);
    public string FmiType { get; set; } = nameof(RalmeLix.Core.Enums.FmiType.Real);
    public bool Exposed { get; set; } = true;
    public string OpcType { get; set; } = nameof(OpcDataType.Double);
    public string? RemoteNodeId { get; set; }

    /// <summary>Converts this persisted configuration into a core signal mapping.</summary>
    public SignalMapping ToMapping()
        => new()
        {
            ValueReference = ValueReference,
            Name = Name,
            Causality = Enum.TryParse<FmiCausality>(Causality, true, out var cau)
                ? cau : FmiCausality.Input,
            FmiType = Enum.TryParse<RalmeLix.Core.Enums.FmiType>(FmiType, true, out var ft)
                ? ft : RalmeLix.Core.Enums.FmiType.Real,
            Exposed = Exposed,
            OpcType = Enum.TryParse<OpcDataType>(OpcType, true, out var opc)
                ? opc : OpcDataType.Double,
            RemoteNodeId = RemoteNodeId,
        };

    /// <summary>Creates a persisted configuration from a core signal mapping.</summary>
    public static SignalConfig FromMapping(SignalMapping m) => new()
    {
        ValueReference = m.ValueReference,
        Name = m.Name,
        Causality = m.Causality.ToString(),
        FmiType = m.FmiType.ToString(),
        Exposed = m.Exposed,
        OpcType = m.OpcType.ToString(),
        RemoteNodeId = m.RemoteNodeId,
    };
}
