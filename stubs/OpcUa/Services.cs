/*
 * Stand-in for the OPC Foundation UA .NET Standard stack (not served by any registry here): the
 * request and result types of the Browse, Read and Write services, and the endpoint and identity
 * types a client session is created with.
 */
namespace Opc.Ua;

public sealed class BrowseDescription
{
    public NodeId? NodeId { get; set; }
    public BrowseDirection BrowseDirection { get; set; }
    public NodeId? ReferenceTypeId { get; set; }
    public bool IncludeSubtypes { get; set; }
    /// <summary>The node classes to return; zero returns all.</summary>
    public uint NodeClassMask { get; set; }
    public uint ResultMask { get; set; }
}

public sealed class BrowseResult
{
    public StatusCode StatusCode { get; set; }
    public byte[]? ContinuationPoint { get; set; }
    public ReferenceDescriptionCollection References { get; set; } = [];
}

public sealed class ReferenceDescription
{
    public NodeId? ReferenceTypeId { get; set; }
    public ExpandedNodeId? NodeId { get; set; }
    public QualifiedName? BrowseName { get; set; }
    public LocalizedText? DisplayName { get; set; }
    public NodeClass NodeClass { get; set; }
}

public sealed class ReadValueId
{
    public NodeId? NodeId { get; set; }
    public uint AttributeId { get; set; }
}

public sealed class WriteValue
{
    public NodeId? NodeId { get; set; }
    public uint AttributeId { get; set; }
    public DataValue? Value { get; set; }
}

public sealed class DiagnosticInfo;

public sealed class BrowseDescriptionCollection : List<BrowseDescription>;
public sealed class BrowseResultCollection : List<BrowseResult>;
public sealed class ReferenceDescriptionCollection : List<ReferenceDescription>;
public sealed class ByteStringCollection : List<byte[]>;
public sealed class DiagnosticInfoCollection : List<DiagnosticInfo>;
public sealed class ReadValueIdCollection : List<ReadValueId>;
public sealed class DataValueCollection : List<DataValue>;
public sealed class WriteValueCollection : List<WriteValue>;
public sealed class StatusCodeCollection : List<StatusCode>;

public sealed class ApplicationDescription
{
    public LocalizedText? ApplicationName { get; set; }
    public string? ApplicationUri { get; set; }
}

public sealed class EndpointDescription
{
    public string EndpointUrl { get; set; } = string.Empty;
    public ApplicationDescription? Server { get; set; }
    public MessageSecurityMode SecurityMode { get; set; }
    public string? SecurityPolicyUri { get; set; }
}

public sealed class EndpointConfiguration
{
    public int OperationTimeout { get; set; }

    /// <summary>
    /// Copies only the operation timeout, 0 when no transport quotas are set; the stack's Create
    /// copies the other transport quotas too.
    /// </summary>
    public static EndpointConfiguration Create(ApplicationConfiguration configuration)
        => new() { OperationTimeout = configuration.TransportQuotas?.OperationTimeout ?? 0 };
}

/// <summary>
/// The collection argument is ignored here.
/// </summary>
public sealed class ConfiguredEndpoint(object? collection, EndpointDescription description, EndpointConfiguration configuration)
{
    public EndpointDescription Description { get; } = description;
    public EndpointConfiguration Configuration { get; } = configuration;
    public string EndpointUrl => Description.EndpointUrl;
}

public sealed class AnonymousIdentityToken;

public sealed class UserIdentity(AnonymousIdentityToken token)
{
    public AnonymousIdentityToken Token { get; } = token;
}
