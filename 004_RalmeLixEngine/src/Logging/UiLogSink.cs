/*
 * Keeps the most recent rendered log entries in a bounded concurrent queue and raises EntryEmitted
 * for each new one. A view can load Snapshot once and then follow the live events.
 */
using System.Collections.Concurrent;
using Serilog.Core;
using Serilog.Events;

namespace RalmeLix.Engine.Logging;

/// <summary>Immutable UI-friendly representation of a Serilog event.</summary>
public sealed record UiLogEntry(
    DateTimeOffset Timestamp,
    LogEventLevel Level,
    string Message,
    string? Exception);

/// <summary>
/// Routes Serilog events into an in-memory ring buffer consumed by the UI.
/// Thread-safe; emits events via <see cref="EntryEmitted"/>.
/// </summary>
public sealed class UiLogSink : ILogEventSink
{
    private readonly int _capacity;
    private readonly ConcurrentQueue<UiLogEntry> _buffer = new();

    public UiLogSink(int capacity = 1_000) => _capacity = capacity;

    public event EventHandler<UiLogEntry>? EntryEmitted;

    public void Emit(LogEvent logEvent)
    {
        var entry = new UiLogEntry(
            logEvent.Timestamp,
            logEvent.Level,
            logEvent.RenderMessage(),
            logEvent.Exception?.ToString());

        _buffer.Enqueue(entry);
        // Removes the oldest entries while the count is above capacity. With the default of 1,000,
        // the 1,001st entry evicts the first.
        while (_buffer.Count > _capacity && _buffer.TryDequeue(out _)) { }

        // The event is raised synchronously on whichever thread logged, after the entry is already
        // in the buffer.
        EntryEmitted?.Invoke(this, entry);
    }

    /// <summary>Returns a snapshot of the current log buffer.</summary>
    public IReadOnlyList<UiLogEntry> Snapshot() => _buffer.ToArray();
}
