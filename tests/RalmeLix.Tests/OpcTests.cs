/*
 * Runs the session's OPC side against localhost endpoints. In the main test, one session serves
 * the tank model and another connects as a client, mapping its own signals onto the server's node
 * ids so values flow both ways. A stub endpoint shows that one throwing publish does not end the
 * exchange. A browser walks the served address space. Start-up errors are checked for a missing
 * endpoint, a refused connection and a URL already in use. OpcTypeConverterTests pins down
 * rounding, clamping and cross-type conversion between FMU and OPC values. Each test uses its own
 * port.
 */
using RalmeLix.Core.Enums;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;
using RalmeLix.Engine.Logging;
using RalmeLix.Engine.Session;
using RalmeLix.Fmi.Fmi2;
using RalmeLix.Opc.Client;
using RalmeLix.Opc.Mapping;
using Serilog;
using Serilog.Core;

namespace RalmeLix.Tests;

/// <summary>J4/J5 (OPC server and client), J6 (browse), J7 (collect variables) on localhost endpoints.</summary>
public class OpcTests
{
    /// <summary>
    /// A 50 ms publishing interval keeps the WaitFor polls short.
    /// </summary>
    private static OpcEndpointOptions Server(string url) => new() { Role = OpcRole.Server, ServerEndpoint = url, PublishingIntervalMs = 50 };

    [Fact]
    public async Task Client_session_exchanges_values_with_a_server_session()
    {
        const string url = "opc.tcp://localhost:48401";
        using var server = SessionTests.NewSession();
        server.LoadFmu(SessionTests.TankFmu);
        // A speed factor of 10 makes the server's step count grow quickly enough for the
        // cross-mapped values to pass 2 soon.
        server.SpeedFactor = 10;
        server.StartSimulation(0, resume: false);
        await server.StartOpcAsync(Server(url));
        Assert.Equal(OpcConnectionState.Running, server.OpcState);

        using var client = SessionTests.NewSession();
        client.LoadFmu(SessionTests.TankFmu);
        var signals = client.Signals.ToList();
        // Only these four signals are exposed. Each one gets a remote node id on the next lines,
        // and every other signal is left out of the exchange.
        foreach (var s in signals) s.Exposed = s.Name is "inflow" or "level" or "stepCount" or "overflow";
        signals.Single(s => s.Name == "inflow").RemoteNodeId = "ns=2;i=5";  // the server's stepCount
        signals.Single(s => s.Name == "level").RemoteNodeId = "ns=2;i=0";   // the server's inflow
        signals.Single(s => s.Name == "stepCount").RemoteNodeId = "ns=2;i=6"; // the server's overflow, read-only
        signals.Single(s => s.Name == "overflow").RemoteNodeId = "ns=2;overflow"; // malformed: skipped, the rest goes on
        client.SetSignals(signals);
        client.SpeedFactor = 10;
        client.StartSimulation(0, resume: false);
        await client.StartOpcAsync(new OpcEndpointOptions { Role = OpcRole.Client, ClientEndpoint = url, PublishingIntervalMs = 50 });

        // The server's step count reaches the client's inflow (start value 1); the client's level
        // reaches the server's inflow (0 on its node until written), and so the server's level.
        SessionTests.WaitFor(() => (double)client.ReadLiveValues()[0]! > 2 && (double)server.ReadLiveValues()[0]! > 2
                                   && (double)server.ReadLiveValues()[4]! > 2);

        var serverDiag = server.GetOpcDiagnostics()!;
        // The server session exposes all seven default signals, since parameters are left out by
        // default. The one connection is the client session.
        Assert.Equal((OpcRole.Server, 7, 1), (serverDiag.Role, serverDiag.ExposedNodeCount, serverDiag.ConnectedClientCount));
        Assert.Equal(["RalmeLix"], serverDiag.ConnectedClients);
        var clientDiag = client.GetOpcDiagnostics()!;
        // One monitored item matches the one mapped input, inflow. The write to the server's
        // read-only overflow node leaves BadNotWritable as the last error, while the exchange
        // keeps running.
        Assert.Equal((OpcConnectionState.Running, 1, url, "BadNotWritable"),
            (clientDiag.State, clientDiag.MonitoredItemCount, clientDiag.Endpoint, clientDiag.LastError));
        // Both counters being positive shows that reads and writes went through, not only the
        // connection.
        Assert.True(client.Statistics.OpcReadCount > 0 && client.Statistics.OpcWriteCount > 0);

        // Once the server is gone the client's keep-alive turns bad.
        server.StopOpc();
        Assert.Equal(OpcConnectionState.Stopped, server.OpcState);
        // On a lost server the client moves to Reconnecting rather than Stopped, and it counts its
        // attempts.
        SessionTests.WaitFor(() => client.OpcState == OpcConnectionState.Reconnecting);
        Assert.True(client.GetOpcDiagnostics()!.ReconnectCount > 0);
        client.StopOpc();
        Assert.False(server.IsOpcRunning || client.IsOpcRunning);
    }

    [Fact]
    public async Task Exchange_goes_on_after_an_endpoint_call_throws_once()
    {
        // The stub is both the factory and the endpoint, so Create returns this very instance and
        // the test can read its Publishes count.
        var endpoint = new ThrowOnceEndpoint();
        using var session = new SessionService(new NativeFmuLoader(), endpoint, Logger.None);
        session.LoadFmu(SessionTests.TankFmu);
        // Default options are used here; the role the session sees comes from the stub, which
        // reports Server.
        await session.StartOpcAsync(new OpcEndpointOptions { PublishingIntervalMs = 20 });

        // Reaching three publishes proves the loop kept calling PublishOutputs after the first
        // call threw.
        SessionTests.WaitFor(() => endpoint.Publishes >= 3);
        Assert.True(session.IsOpcRunning);
    }

    /// <summary>An endpoint whose first publish throws.</summary>
    private sealed class ThrowOnceEndpoint : IOpcEndpoint, IOpcEndpointFactory
    {
        /// <summary>
        /// This is a field rather than a property so that Interlocked.Increment can take it by ref.
        /// </summary>
        public int Publishes;
        public OpcRole Role => OpcRole.Server;
        public OpcConnectionState State => OpcConnectionState.Running;
        /// <summary>
        /// The empty accessors mean the stub never raises a state change.
        /// </summary>
        public event EventHandler<OpcConnectionState>? StateChanged { add { } remove { } }
        public IOpcEndpoint Create(OpcEndpointOptions options) => this;
        public Task StartAsync(IReadOnlyList<SignalMapping> signals, CancellationToken ct) => Task.CompletedTask;
        public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
        public void PublishOutputs(IReadOnlyList<SignalValue> outputs)
        {
            // Only the call that raises the count from 0 to 1 throws; every later publish returns
            // normally.
            if (Interlocked.Increment(ref Publishes) == 1) throw new InvalidOperationException("publish failed once");
        }
        public void ReadInputs(IList<SignalValue> inputs) { }
        public OpcDiagnostics GetDiagnostics() => new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task Browser_walks_from_objects_to_the_served_variables()
    {
        const string url = "opc.tcp://localhost:48402";
        using var server = SessionTests.NewSession();
        server.LoadFmu(SessionTests.TankFmu);
        await server.StartOpcAsync(Server(url));
        await using var browser = new OpcBrowserFactory(Logger.None).Create();
        await browser.ConnectAsync(url, CancellationToken.None);

        // An empty node id browses from the top of the address space. The only child there is the
        // plant folder, which has children and is not a variable.
        var top = Assert.Single(await browser.BrowseAsync("", CancellationToken.None));
        Assert.Equal(("NornemexVirtualPlant", true, false), (top.BrowseName, top.HasChildren, top.IsVariable));
        var variables = await browser.BrowseAsync(top.NodeId, CancellationToken.None);
        // The seven served variables come back sorted by browse name, and each one is a leaf.
        Assert.Equal(["inflow", "label", "labelEcho", "level", "overflow", "stepCount", "valveOpen"], variables.Select(v => v.BrowseName));
        Assert.All(variables, v => Assert.True(v.IsVariable && !v.HasChildren));
        // Node ids in namespace 2 take the variable's value reference as their numeric id, so
        // level has id 4.
        Assert.Equal("ns=2;i=4", variables.Single(v => v.BrowseName == "level").NodeId);

        // CollectVariablesAsync gathers every variable in the tree. Both sides are sorted by name,
        // so the check does not depend on the order of discovery.
        var collected = await browser.CollectVariablesAsync(CancellationToken.None);
        Assert.Equal(server.Signals.Select(s => (s.Name, $"ns=2;i={s.ValueReference}")).OrderBy(p => p.Name),
            collected.Select(v => (v.BrowseName, v.NodeId)).OrderBy(p => p.BrowseName));
    }

    [Fact]
    public async Task Start_fails_without_endpoint_where_nothing_listens_and_on_a_taken_url()
    {
        using var session = SessionTests.NewSession();
        session.LoadFmu(SessionTests.TankFmu);

        // The Client role without a ClientEndpoint fails before any connection attempt, and the
        // message names the missing option.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartOpcAsync(new OpcEndpointOptions { Role = OpcRole.Client }));
        Assert.Contains("ClientEndpoint", ex.Message);
        // Nothing listens on port 48409. The exception type is left open, but its message must say
        // the connection was refused.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => session.StartOpcAsync(
            new OpcEndpointOptions { Role = OpcRole.Client, ClientEndpoint = "opc.tcp://localhost:48409" }));
        Assert.Contains("refused", refused.Message);
        Assert.False(session.IsOpcRunning);

        const string url = "opc.tcp://localhost:48403";
        using var first = SessionTests.NewSession();
        first.LoadFmu(SessionTests.TankFmu);
        await first.StartOpcAsync(Server(url));
        // The same session is reused after the earlier failures. Its server start on the URL that
        // first already holds fails, while first keeps running.
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => session.StartOpcAsync(Server(url)));
        Assert.Contains("already in use", taken.Message);
        Assert.False(session.IsOpcRunning);
        Assert.True(first.IsOpcRunning);
    }
}

/// <summary>OpcTypeConverter's rules.</summary>
public class OpcTypeConverterTests
{
    [Fact]
    public void Numbers_are_rounded_and_clamped_with_a_warning()
    {
        // The sink collects what the logger writes, so the overflow warnings can be counted.
        var sink = new UiLogSink();
        using var log = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();

        // 2.6 rounds to 3 when it goes to Int16. Rounding within range logs nothing, so the sink
        // is still empty.
        Assert.Equal((short)3, OpcTypeConverter.ToOpcValue(2.6, FmiType.Real, OpcDataType.Int16, log));
        Assert.Empty(sink.Snapshot());
        // 300 clamps to 255 for Byte, and -5.0 clamps to 0 for UInt32. On the way back, 1e12
        // clamps to int.MaxValue for an FMU integer. Each clamp logs one warning mentioning
        // overflow, which makes the three counted below.
        Assert.Equal(byte.MaxValue, OpcTypeConverter.ToOpcValue(300, FmiType.Integer, OpcDataType.Byte, log));
        Assert.Equal(0u, OpcTypeConverter.ToOpcValue(-5.0, FmiType.Real, OpcDataType.UInt32, log));
        Assert.Equal(int.MaxValue, OpcTypeConverter.ToFmuValue(1e12, FmiType.Integer, OpcDataType.Double, log));
        Assert.Equal(3, sink.Snapshot().Count(e => e.Level == Serilog.Events.LogEventLevel.Warning && e.Message.Contains("overflow")));
        Assert.Equal(2.5f, OpcTypeConverter.ToOpcValue(2.5, FmiType.Real, OpcDataType.Float, log));
    }

    [Fact]
    public void Booleans_numbers_and_strings_convert_both_ways()
    {
        var log = Logger.None;
        // A true Boolean becomes 1 as Int32, and the nonzero integer 7 becomes true. A real
        // becomes the string "1.5", and a null string value becomes an empty string.
        Assert.Equal(1, OpcTypeConverter.ToOpcValue(true, FmiType.Boolean, OpcDataType.Int32, log));
        Assert.Equal(true, OpcTypeConverter.ToOpcValue(7, FmiType.Integer, OpcDataType.Boolean, log));
        Assert.Equal("1.5", OpcTypeConverter.ToOpcValue(1.5, FmiType.Real, OpcDataType.String, log));
        Assert.Equal(string.Empty, OpcTypeConverter.ToOpcValue(null, FmiType.String, OpcDataType.String, log));

        // From strings, "true" and "yes" both give true and "0" gives false. An unparsable real
        // such as "abc" gives 0.0 instead of throwing.
        Assert.Equal(true, OpcTypeConverter.ToFmuValue("true", FmiType.Boolean, OpcDataType.String, log));
        Assert.Equal(false, OpcTypeConverter.ToFmuValue("0", FmiType.Boolean, OpcDataType.String, log));
        Assert.Equal(true, OpcTypeConverter.ToFmuValue("yes", FmiType.Boolean, OpcDataType.String, log));
        Assert.Equal(2.25, OpcTypeConverter.ToFmuValue("2.25", FmiType.Real, OpcDataType.String, log));
        Assert.Equal(0.0, OpcTypeConverter.ToFmuValue("abc", FmiType.Real, OpcDataType.String, log));
        // The converter unwraps an OPC UA Variant, and 3.7f rounds to 4 for an FMU integer.
        Assert.Equal(4, OpcTypeConverter.ToFmuValue(new global::Opc.Ua.Variant(3.7f), FmiType.Integer, OpcDataType.Float, log));
        Assert.Equal("12", OpcTypeConverter.ToFmuValue(12, FmiType.String, OpcDataType.Int32, log));
    }
}
