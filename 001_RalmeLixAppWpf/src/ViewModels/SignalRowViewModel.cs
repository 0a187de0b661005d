/*
 * Wraps one signal mapping as an editable grid row. The read-only columns read straight from the
 * mapping. Exposed, OpcType and RemoteNodeId are copied into observable fields when the row is
 * built. After that, each edit writes back to the mapping and raises Changed. Live values arrive
 * through UpdateLive and are turned into display text.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;

namespace RalmeLix.App.Wpf.ViewModels;

/// <summary>
/// Fila del DataGrid de señales: refleja un <see cref="SignalMapping"/> y notifica
/// los cambios editables al modelo de proyecto (marca el proyecto como sucio).
/// </summary>
public partial class SignalRowViewModel : ObservableObject
{
    /// <summary>
    /// The backing fields are assigned directly, not through the generated properties, so the
    /// On…Changed hooks do not run and building a row neither writes back to the mapping nor raises
    /// Changed.
    /// </summary>
    public SignalRowViewModel(SignalMapping mapping)
    {
        _mapping = mapping;
        _exposed = mapping.Exposed;
        _opcType = mapping.OpcType;
        _remoteNodeId = mapping.RemoteNodeId;
    }

    private readonly SignalMapping _mapping;

    /// <summary>
    /// Built once and shared by every row; Unknown is filtered out so it never appears as a choice
    /// in the dropdown.
    /// </summary>
    private static readonly OpcDataType[] AllOpcTypes =
        Enum.GetValues<OpcDataType>().Where(t => t != OpcDataType.Unknown).ToArray();

    public SignalMapping Mapping => _mapping;
    public uint ValueReference => _mapping.ValueReference;
    public string Name => _mapping.Name;
    public FmiCausality Causality => _mapping.Causality;
    public FmiType FmiType => _mapping.FmiType;

    /// <summary>Tipos OPC disponibles en los desplegables.</summary>
    public IReadOnlyList<OpcDataType> AllowedOpcTypes => AllOpcTypes;

    /// <summary>Notifica al VM principal de que hubo cambios (actualiza el título con "*").</summary>
    public Action? Changed { get; set; }

    /// <summary>El enlace RemoteNodeId solo tiene sentido en señales de entrada (modo cliente).</summary>
    public bool IsClientColumnRelevant => Causality == FmiCausality.Input;

    [ObservableProperty] private bool _exposed;
    [ObservableProperty] private OpcDataType _opcType;
    [ObservableProperty] private string _remoteNodeId;
    [ObservableProperty] private string _liveValue = string.Empty;

    public void UpdateLive(object? value) => LiveValue = Format(value);

    /// <summary>
    /// Doubles and floats use invariant culture with up to six decimals, so 0.5 shows "0.5" and
    /// 1.23456789 shows "1.234568" whatever the UI locale; booleans become lowercase "true" or
    /// "false".
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => string.Empty,
        double d => d.ToString("0.######", CultureInfo.InvariantCulture),
        float f => f.ToString("0.######", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// The generated setter calls these only when the new value differs from the old one; Changed
    /// may be null, and the mapping is still updated.
    /// </summary>
    partial void OnExposedChanged(bool value) { _mapping.Exposed = value; Changed?.Invoke(); }
    partial void OnOpcTypeChanged(OpcDataType value) { _mapping.OpcType = value; Changed?.Invoke(); }
    partial void OnRemoteNodeIdChanged(string value) { _mapping.RemoteNodeId = value; Changed?.Invoke(); }
}
