using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeLix.Core.Models;
using RalmeLix.Core.Ports;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using Serilog;

namespace RalmeLix.Opc.Client;

/// <summary>
/// A transient OPC UA browse client: it opens its own session to a target OPC UA server
/// (separate from the virtual plant server) and walks its address space so the user can pick
/// nodes by navigating from the server's root.
/// </summary>
public sealed class OpcUaBrowser : IOpcBrowser, IAsyncDisposable
{
    private readonly ILogger _log;
    private ISession? _session;

    public OpcUaBrowser(ILogger log)
    {
        _log = (log ?? Log.Logger).ForContext<OpcUaBrowser>();
    }

    /// <summary>
    /// Opens an anonymous, no-sign OPC UA client session to <paramref name="endpointUrl"/>,
    /// auto-accepting the server certificate so the user never sees a trust prompt.
    /// </summary>
    /// <param name="endpointUrl">The OPC UA endpoint, e.g. <c>opc.tcp://host:port</c>.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task ConnectAsync(string endpointUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(endpointUrl))
            throw new ArgumentException("Endpoint URL is required.", nameof(endpointUrl));

        try
        {
            // A self-contained client configuration.
            var clientConfig = BuildConfiguration();
            await clientConfig.Validate(ApplicationType.Client).ConfigureAwait(false);

            // Auto-accept any server certificate: this is a browse/pick tool, and it only
            // wants the value retrieved, not full certificate governance for this path.
            clientConfig.CertificateValidator.CertificateValidation +=
                (_, e) =>
                {
                    e.Accept = true;
                };

            var appInstance = new ApplicationInstance
            {
                ApplicationName = clientConfig.ApplicationName,
                ApplicationType = ApplicationType.Client,
                ApplicationConfiguration = clientConfig
            };
            await appInstance.CheckApplicationInstanceCertificate(true, 0).ConfigureAwait(false);

            // Pick the server's preferred endpoint over None security, then bind to a session
            // with anonymous identity. sessionTimeout of 60 s is generous for action-based browsing.
            var selected = CoreClientUtils.SelectEndpoint(endpointUrl, false);
            var endpointConfig = EndpointConfiguration.Create(clientConfig);
            var endpoint = new ConfiguredEndpoint(null, selected, endpointConfig);

            _session = await Session.Create(
                clientConfig,
                endpoint,
                false,
                "RalmeLix-Browser",
                60_000u,
                new UserIdentity(new AnonymousIdentityToken()),
                null).ConfigureAwait(false);

            _log.Information("OPC UA browser connected to {Endpoint} (session {Session}).",
                endpointUrl, _session.SessionId);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "OPC UA browser failed to connect to {Endpoint}.", endpointUrl);
            throw;
        }
    }

    /// <summary>
    /// Returns the children of <paramref name="parentNodeId"/> (or, if null/empty, the
    /// server's <c>ObjectsFolder</c>) via a single hierarchical Browse.
    /// </summary>
    public Task<IReadOnlyList<OpcBrowseNode>> BrowseAsync(string? parentNodeId, CancellationToken ct)
    {
        if (_session is null)
        {
            _log.Warning("BrowseAsync called before ConnectAsync; returning empty list.");
            return Task.FromResult<IReadOnlyList<OpcBrowseNode>>(Array.Empty<OpcBrowseNode>());
        }

        try
        {
            var nodeId = string.IsNullOrWhiteSpace(parentNodeId)
                ? ObjectIds.ObjectsFolder
                : NodeId.Parse(parentNodeId);

            var references = BrowseNode(_session, nodeId);

            var results = new List<OpcBrowseNode>(references.Count);
            foreach (var reference in references)
            {
                results.Add(MapReference(_session, reference));
            }

            // Alphabetical by browse name.
            return Task.FromResult<IReadOnlyList<OpcBrowseNode>>(
                results.OrderBy(n => n.BrowseName, StringComparer.OrdinalIgnoreCase).ToList());
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "OPC UA browse of node {Node} failed; returning empty list.", parentNodeId);
            return Task.FromResult<IReadOnlyList<OpcBrowseNode>>(Array.Empty<OpcBrowseNode>());
        }
    }

    /// <summary>
    /// Walks the server's address space depth-first from the <c>ObjectsFolder</c> and returns
    /// every variable node found, bounded by a maximum depth and a maximum number of visited nodes.
    /// Nodes that cannot be browsed are skipped; on any other failure the nodes collected so far
    /// are returned.
    /// </summary>
    public Task<IReadOnlyList<OpcBrowseNode>> CollectVariablesAsync(CancellationToken ct)
    {
        const int MaxDepth = 12;
        const int MaxVisits = 5000;

        var session = _session;
        if (session is null)
        {
            _log.Warning("CollectVariablesAsync called before ConnectAsync; returning empty list.");
            return Task.FromResult<IReadOnlyList<OpcBrowseNode>>(Array.Empty<OpcBrowseNode>());
        }

        var variables = new List<OpcBrowseNode>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<(NodeId Node, int Depth)>();
        pending.Push((ObjectIds.ObjectsFolder, 0));
        var visited = 0;

        try
        {
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();

                var (node, depth) = pending.Pop();
                if (depth > MaxDepth)
                {
                    continue;
                }

                if (visited >= MaxVisits)
                {
                    _log.Warning("CollectVariablesAsync hit the visit cap of {Cap} nodes; result may be partial.",
                        MaxVisits);
                    break;
                }

                visited++;

                ReferenceDescriptionCollection references;
                try
                {
                    references = BrowseNode(session, node);
                }
                catch (Exception ex)
                {
                    _log.Debug(ex, "Skipping unbrowseable node {Node} during variable collection.", node);
                    continue;
                }

                foreach (var reference in references)
                {
                    var mapped = MapReference(session, reference);
                    if (!seen.Add(mapped.NodeId))
                    {
                        continue;
                    }

                    if (mapped.IsVariable)
                    {
                        variables.Add(mapped);
                    }
                    else if (depth < MaxDepth)
                    {
                        var childId = ExpandedNodeId.ToNodeId(reference.NodeId, session.NamespaceUris);
                        if (childId is not null)
                        {
                            pending.Push((childId, depth + 1));
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "CollectVariablesAsync failed partway; returning nodes collected so far.");
        }

        return Task.FromResult<IReadOnlyList<OpcBrowseNode>>(variables);
    }

    /// <summary>
    /// Drives the browse API to enumerate every child (forward hierarchical reference) of a
    /// node, following continuation points until the server has no more results.
    /// </summary>
    private static ReferenceDescriptionCollection BrowseNode(ISession session, NodeId nodeId)
    {
        var description = new BrowseDescription
        {
            NodeId = nodeId,
            BrowseDirection = BrowseDirection.Forward,
            ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
            IncludeSubtypes = true,
            // Object | Variable nodes only — drop Method/View/Type nodes from the picker.
            NodeClassMask = (uint)(NodeClass.Object | NodeClass.Variable),
            // All result fields.
            ResultMask = (uint)BrowseResultMask.All
        };

        var nodesToBrowse = new BrowseDescriptionCollection { description };

        session.Browse(
            null,
            null,
            0u,
            nodesToBrowse,
            out var results,
            out var diagnosticInfos);

        var collected = new ReferenceDescriptionCollection();

        if (results is null || results.Count == 0)
        {
            return collected;
        }

        var first = results[0];
        if (first.References is not null)
        {
            collected.AddRange(first.References);
        }

        // Pagination: if the server returned a continuation point, keep calling BrowseNext.
        var continuation = first.ContinuationPoint;
        while (continuation is not null && continuation.Length > 0)
        {
            var continuationPoints = new ByteStringCollection { continuation };
            session.BrowseNext(
                null,
                false,
                continuationPoints,
                out var nextResults,
                out diagnosticInfos);

            if (nextResults is null || nextResults.Count == 0)
            {
                break;
            }

            var next = nextResults[0];
            if (next.References is not null)
            {
                collected.AddRange(next.References);
            }

            continuation = next.ContinuationPoint;
        }

        return collected;
    }

    /// <summary>
    /// Maps a UA <see cref="ReferenceDescription"/> to a UI-friendly <see cref="OpcBrowseNode"/>,
    /// converting the expanded node id to a compact string id via the session's namespace table.
    /// </summary>
    private static OpcBrowseNode MapReference(ISession session, ReferenceDescription reference)
    {
        var nodeIdString = ExpandedNodeId.ToNodeId(reference.NodeId, session.NamespaceUris)?.ToString()
                           ?? reference.NodeId?.ToString()
                           ?? string.Empty;

        var displayName = reference.DisplayName?.Text ?? string.Empty;
        var browseName = reference.BrowseName?.Name ?? string.Empty;
        var isVariable = reference.NodeClass == NodeClass.Variable;
        var isFolder = reference.NodeClass != NodeClass.Variable;

        return new OpcBrowseNode(
            NodeId: nodeIdString,
            DisplayName: displayName,
            BrowseName: browseName,
            HasChildren: isFolder,
            IsVariable: isVariable);
    }

    /// <summary>Closes and disposes the transient session; safe to call multiple times.</summary>
    public ValueTask DisposeAsync()
    {
        try
        {
            if (_session is not null)
            {
                _session.Close();
                _session.Dispose();
                _session = null;
            }
        }
        catch (Exception ex)
        {
            _log.Warning(ex, "Error closing OPC UA browser session.");
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Builds a self-contained client application configuration with directory-based PKI
    /// stores, a 15 s operation timeout and a 60 s default session timeout.
    /// </summary>
    private static ApplicationConfiguration BuildConfiguration()
    {
        return new ApplicationConfiguration
        {
            ApplicationName = "Nornemex Virtual Plant Browser",
            ApplicationUri = "urn:nornemex:virtualplant:browser",
            ApplicationType = ApplicationType.Client,
            SecurityConfiguration = new SecurityConfiguration
            {
                AutoAcceptUntrustedCertificates = true,
                RejectSHA1SignedCertificates = false,
                AddAppCertToTrustedStore = true,
                ApplicationCertificate = new CertificateIdentifier
                {
                    StoreType = "Directory",
                    StorePath = @"%CommonApplicationData%/NornemexVirtualPlant/pki/own",
                    SubjectName = "CN=Nornemex Virtual Plant Browser, O=Nornemex, DC=localhost"
                },
                TrustedIssuerCertificates = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = @"%CommonApplicationData%/NornemexVirtualPlant/pki/issuer"
                },
                TrustedPeerCertificates = new CertificateTrustList
                {
                    StoreType = "Directory",
                    StorePath = @"%CommonApplicationData%/NornemexVirtualPlant/pki/trusted"
                },
                RejectedCertificateStore = new CertificateStoreIdentifier
                {
                    StoreType = "Directory",
                    StorePath = @"%CommonApplicationData%/NornemexVirtualPlant/pki/rejected"
                }
            },
            TransportConfigurations = new TransportConfigurationCollection(),
            TransportQuotas = new TransportQuotas { OperationTimeout = 15_000 },
            ClientConfiguration = new ClientConfiguration { DefaultSessionTimeout = 60_000 },
            TraceConfiguration = new TraceConfiguration()
        };
    }
}
