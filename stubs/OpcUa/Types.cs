/*
 * Stand-in for the OPC Foundation UA .NET Standard stack (not served by any registry here): the
 * built-in types that RalmeLix.Opc uses (node ids, names, status codes, values), the well-known ids
 * and the enums, written from that project's calls. It works inside one process only.
 */
using System.Globalization;

namespace Opc.Ua;

/// <summary>A node id with a numeric or string identifier; text form "ns=2;i=5", "ns=2;s=Name", "i=85".</summary>
public sealed class NodeId : IEquatable<NodeId>
{
    public NodeId(uint value, ushort namespaceIndex = 0) : this((object)value, namespaceIndex) { }

    public NodeId(string value, ushort namespaceIndex = 0) : this((object)value, namespaceIndex) { }

    private NodeId(object identifier, ushort namespaceIndex)
    {
        Identifier = identifier;
        NamespaceIndex = namespaceIndex;
    }

    public ushort NamespaceIndex { get; }
    public object Identifier { get; }

    /// <summary>
    /// Only numeric and string identifiers exist here; the stack's NodeId also holds GUID and
    /// byte-string identifiers, whose g= and b= forms this Parse rejects as invalid.
    /// </summary>
    public static NodeId Parse(string text)
    {
        var rest = text?.Trim() ?? string.Empty;
        ushort ns = 0;
        if (rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            var semicolon = rest.IndexOf(';');
            if (semicolon < 0 || !ushort.TryParse(rest[3..semicolon], NumberStyles.None, CultureInfo.InvariantCulture, out ns))
                throw Invalid(text);
            rest = rest[(semicolon + 1)..];
        }
        if (rest.StartsWith("i=", StringComparison.Ordinal)
            && uint.TryParse(rest[2..], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return new NodeId(number, ns);
        if (rest.StartsWith("s=", StringComparison.Ordinal) && rest.Length > 2)
            return new NodeId(rest[2..], ns);
        throw Invalid(text);
    }

    private static ServiceResultException Invalid(string? text)
        => new(StatusCodes.BadNodeIdInvalid, $"'{text}' is not a valid node id.");

    public override string ToString()
        => (NamespaceIndex == 0 ? string.Empty : $"ns={NamespaceIndex};") + (Identifier is uint n ? $"i={n}" : $"s={Identifier}");

    public bool Equals(NodeId? other) => other is not null && NamespaceIndex == other.NamespaceIndex && Identifier.Equals(other.Identifier);
    public override bool Equals(object? obj) => Equals(obj as NodeId);
    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Identifier);
}

/// <summary>A node id as a reference target; here always local to the server.</summary>
public sealed class ExpandedNodeId(NodeId nodeId)
{
    public NodeId InnerNodeId { get; } = nodeId;

    public static implicit operator ExpandedNodeId(NodeId nodeId) => new(nodeId);

    /// <summary>
    /// The namespace table is ignored and the inner id is returned as is; the stack's ToNodeId
    /// resolves a namespace URI through the table.
    /// </summary>
    public static NodeId? ToNodeId(ExpandedNodeId? nodeId, NamespaceTable namespaceTable) => nodeId?.InnerNodeId;

    public override string ToString() => InnerNodeId.ToString();
}

/// <summary>The namespace URIs of a server; a URI's position is its namespace index.</summary>
public sealed class NamespaceTable
{
    private readonly List<string> _uris = ["http://opcfoundation.org/UA/"];

    public ushort GetIndexOrAppend(string uri)
    {
        lock (_uris)
        {
            var index = _uris.IndexOf(uri);
            if (index < 0)
            {
                _uris.Add(uri);
                index = _uris.Count - 1;
            }
            return (ushort)index;
        }
    }
}

public sealed class QualifiedName(string name, ushort namespaceIndex = 0)
{
    public string Name { get; } = name;
    public ushort NamespaceIndex { get; } = namespaceIndex;
}

public sealed class LocalizedText(string text)
{
    public string Text { get; } = text;
}

/// <summary>A 32-bit status code; the top bit set means bad.</summary>
public readonly struct StatusCode(uint code)
{
    public uint Code { get; } = code;

    public static implicit operator StatusCode(uint code) => new(code);

    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;

    /// <summary>The symbolic name from <see cref="StatusCodes"/>, or the hex value.</summary>
    public override string ToString()
    {
        var code = Code;
        return typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null)! == code)?.Name ?? $"0x{code:X8}";
    }
}

public static class StatusCodes
{
    public const uint Good = 0;
    public const uint BadServerNotConnected = 0x800D0000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadSessionClosed = 0x80260000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadAttributeIdInvalid = 0x80350000;
    public const uint BadNotWritable = 0x803B0000;
    public const uint BadContinuationPointInvalid = 0x804A0000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadConfigurationError = 0x80890000;
    public const uint BadNotConnected = 0x808A0000;
    public const uint BadTcpEndpointUrlInvalid = 0x80830000;
}

/// <summary>The outcome of a service call.</summary>
public sealed class ServiceResult(StatusCode statusCode)
{
    public static readonly ServiceResult Good = new(StatusCodes.Good);

    public StatusCode StatusCode { get; } = statusCode;

    public static bool IsBad(ServiceResult? result) => result is not null && StatusCode.IsBad(result.StatusCode);

    public override string ToString() => StatusCode.ToString();
}

public sealed class ServiceResultException(uint statusCode, string message) : Exception(message)
{
    public uint StatusCode { get; } = statusCode;
}

public readonly struct Variant(object? value)
{
    public object? Value { get; } = value;
}

public sealed class DataValue
{
    public DataValue() { }

    public DataValue(Variant value) => Value = value.Value;

    public object? Value { get; set; }
    public StatusCode StatusCode { get; set; }
    public DateTime SourceTimestamp { get; set; }
}

public static class ObjectIds
{
    public static readonly NodeId ObjectsFolder = new(85u);
}

public static class ObjectTypeIds
{
    public static readonly NodeId FolderType = new(61u);
}

public static class VariableTypeIds
{
    public static readonly NodeId BaseDataVariableType = new(63u);
}

public static class ReferenceTypeIds
{
    public static readonly NodeId HierarchicalReferences = new(33u);
    public static readonly NodeId Organizes = new(35u);
}

public static class DataTypeIds
{
    public static readonly NodeId Boolean = new(1u);
    public static readonly NodeId SByte = new(2u);
    public static readonly NodeId Byte = new(3u);
    public static readonly NodeId Int16 = new(4u);
    public static readonly NodeId UInt16 = new(5u);
    public static readonly NodeId Int32 = new(6u);
    public static readonly NodeId UInt32 = new(7u);
    public static readonly NodeId Int64 = new(8u);
    public static readonly NodeId UInt64 = new(9u);
    public static readonly NodeId Float = new(10u);
    public static readonly NodeId Double = new(11u);
    public static readonly NodeId String = new(12u);
    public static readonly NodeId BaseDataType = new(24u);
}

public static class Attributes
{
    public const uint Value = 13;
}

public static class AccessLevels
{
    public const byte CurrentRead = 1;
    public const byte CurrentWrite = 2;
    public const byte CurrentReadOrWrite = 3;
}

public static class ValueRanks
{
    public const int Scalar = -1;
}

public static class EventNotifiers
{
    public const byte None = 0;
}

public static class SecurityPolicies
{
    public const string None = "http://opcfoundation.org/UA/SecurityPolicy#None";
}

/// <summary>
/// Lacks the stack's ClientAndServer and DiscoveryServer values.
/// </summary>
public enum ApplicationType { Server, Client }

public enum MessageSecurityMode { Invalid, None, Sign, SignAndEncrypt }

public enum UserTokenType { Anonymous, UserName, Certificate, IssuedToken }

public enum BrowseDirection { Forward, Inverse, Both }

/// <summary>
/// Only three node classes are defined; the stack also has ObjectType, VariableType, ReferenceType,
/// DataType and View, so a browse mask with only those bits matches nothing here.
/// </summary>
[Flags]
public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4 }

public enum BrowseResultMask { None = 0, All = 63 }

public enum MonitoringMode { Disabled, Sampling, Reporting }

public enum TimestampsToReturn { Source, Server, Both, Neither }

/// <summary>
/// Only None is defined, unlike the stack's full set of per-attribute flags.
/// </summary>
[Flags]
public enum AttributeWriteMask { None = 0 }
