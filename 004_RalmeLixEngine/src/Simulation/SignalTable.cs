/*
 * Holds the latest value of every model variable, keyed by value reference, behind one lock so the
 * step loop and the OPC exchange loop can read and write from different threads. Configure runs
 * first: it rebuilds the entries, seeds each with its start value or a type default, and publishes
 * the input and output lists the step loop walks. After that, Set and Get move single values and
 * Snapshot copies them all.
 */
using System.Collections.Concurrent;
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;

namespace RalmeLix.Engine.Simulation;

/// <summary>
/// Latest-value table shared between the OPC exchange loop and the simulation step loop.
/// All access is serialized through a lock; values are plain CLR objects (double/int/bool/string).
/// </summary>
public sealed class SignalTable
{
    private readonly object _lock = new();
    private readonly Dictionary<uint, Entry> _byVr = new();

    private uint[] _inputVrs = Array.Empty<uint>();
    private uint[] _outputVrs = Array.Empty<uint>();

    /// <summary>
    /// Configure replaces these lists as a whole instead of changing them in place, so a loop
    /// already walking the previous list finishes on it unaffected; they are read without the lock.
    /// </summary>
    public IReadOnlyList<(uint Vr, FmiType Type)> Inputs { get; private set; } = Array.Empty<(uint, FmiType)>();
    public IReadOnlyList<(uint Vr, FmiType Type)> Outputs { get; private set; } = Array.Empty<(uint, FmiType)>();

    private sealed class Entry
    {
        public uint Vr;
        public string Name = string.Empty;
        public FmiCausality Causality;
        public FmiType FmiType;
        public object? Value;
    }

    public void Configure(IEnumerable<FmuVariable> variables)
    {
        lock (_lock)
        {
            _byVr.Clear();
            var inputs = new List<(uint Vr, FmiType Type)>();
            var outputs = new List<(uint Vr, FmiType Type)>();

            foreach (var v in variables)
            {
                _byVr[v.ValueReference] = new Entry
                {
                    Vr = v.ValueReference,
                    Name = v.Name,
                    Causality = v.Causality,
                    FmiType = v.Type,
                    Value = v.Start ?? DefaultFor(v.Type)
                };
                // Variables of any other causality, such as parameters, still get an entry but
                // join neither list. A value reference seen twice keeps only the last entry, yet
                // it is listed once per occurrence.
                if (v.Causality == FmiCausality.Input) inputs.Add((v.ValueReference, v.Type));
                else if (v.Causality == FmiCausality.Output) outputs.Add((v.ValueReference, v.Type));
            }

            Inputs = inputs;
            Outputs = outputs;
            _inputVrs = inputs.Select(i => i.Vr).ToArray();
            _outputVrs = outputs.Select(o => o.Vr).ToArray();
        }
    }

    /// <summary>
    /// Unknown value references are ignored, and no type check is made, so any CLR object can
    /// replace a typed start value.
    /// </summary>
    public void Set(uint vr, object? value)
    {
        lock (_lock)
        {
            if (_byVr.TryGetValue(vr, out var e))
                e.Value = value;
        }
    }

    /// <summary>
    /// Returns null both for an unknown value reference and for a stored null; TryGet tells the two
    /// apart.
    /// </summary>
    public object? Get(uint vr)
    {
        lock (_lock)
        {
            return _byVr.TryGetValue(vr, out var e) ? e.Value : null;
        }
    }

    public bool TryGet(uint vr, out object? value)
    {
        lock (_lock)
        {
            if (_byVr.TryGetValue(vr, out var e))
            {
                value = e.Value;
                return true;
            }
            value = null;
            return false;
        }
    }

    /// <summary>Snapshot copy of all current values (vr → value).</summary>
    public IReadOnlyDictionary<uint, object?> Snapshot()
    {
        lock (_lock)
        {
            // Builds a new dictionary, so later Set calls do not change a snapshot already
            // returned.
            return _byVr.ToDictionary(kv => kv.Key, kv => kv.Value.Value);
        }
    }

    public bool IsConfigured
    {
        get { lock (_lock) return _byVr.Count > 0; }
    }

    private static object DefaultFor(FmiType type) => type switch
    {
        FmiType.Real => 0d,
        FmiType.Integer => 0,
        FmiType.Enumeration => 0,
        FmiType.Boolean => false,
        FmiType.String => string.Empty,
        _ => 0d
    };
}
