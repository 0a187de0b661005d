/*
 * Stand-in for the OPC Foundation UA .NET Standard stack (not served by any registry here): the
 * application configuration that RalmeLix.Opc fills in, and ApplicationInstance, which starts a
 * server. No certificates are made: the check answers true and the validator never fires.
 */
using Opc.Ua.Server;

namespace Opc.Ua
{
    public sealed class ApplicationConfiguration
    {
        public string ApplicationName { get; set; } = string.Empty;
        public string ApplicationUri { get; set; } = string.Empty;
        public ApplicationType ApplicationType { get; set; }
        public SecurityConfiguration? SecurityConfiguration { get; set; }
        public TransportConfigurationCollection? TransportConfigurations { get; set; }
        public TransportQuotas? TransportQuotas { get; set; }
        public ServerConfiguration? ServerConfiguration { get; set; }
        public ClientConfiguration? ClientConfiguration { get; set; }
        public TraceConfiguration? TraceConfiguration { get; set; }
        public CertificateValidator CertificateValidator { get; } = new();

        /// <summary>Checks that the parts the given role needs are there.</summary>
        public Task Validate(ApplicationType applicationType)
        {
            // Checks only the application name, the server's base addresses and the client
            // configuration; the stack's Validate also rejects a missing security configuration,
            // which this stub lets through.
            if (string.IsNullOrWhiteSpace(ApplicationName))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "ApplicationName must be set.");
            if (applicationType == ApplicationType.Server && (ServerConfiguration is null || ServerConfiguration.BaseAddresses.Count == 0))
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "A server needs at least one base address.");
            if (applicationType == ApplicationType.Client && ClientConfiguration is null)
                throw new ServiceResultException(StatusCodes.BadConfigurationError, "A client needs a client configuration.");
            return Task.CompletedTask;
        }
    }

    public sealed class SecurityConfiguration
    {
        public bool AutoAcceptUntrustedCertificates { get; set; }
        public bool RejectSHA1SignedCertificates { get; set; }
        public bool AddAppCertToTrustedStore { get; set; }
        public CertificateIdentifier? ApplicationCertificate { get; set; }
        public CertificateTrustList? TrustedIssuerCertificates { get; set; }
        public CertificateTrustList? TrustedPeerCertificates { get; set; }
        public CertificateStoreIdentifier? RejectedCertificateStore { get; set; }
    }

    public class CertificateStoreIdentifier
    {
        public string? StoreType { get; set; }
        public string? StorePath { get; set; }
    }

    public sealed class CertificateTrustList : CertificateStoreIdentifier;

    public sealed class CertificateIdentifier : CertificateStoreIdentifier
    {
        public string? SubjectName { get; set; }
    }

    public sealed class CertificateValidator
    {
        /// <summary>Never raised: the stand-in checks no certificates.</summary>
#pragma warning disable CS0067
        public event EventHandler<CertificateValidationEventArgs>? CertificateValidation;
#pragma warning restore CS0067
    }

    public sealed class CertificateValidationEventArgs(ServiceResult error) : EventArgs
    {
        /// <summary>Why the certificate failed the check, e.g. BadCertificateUntrusted.</summary>
        public ServiceResult Error { get; } = error;
        public bool Accept { get; set; }
    }

    public sealed class TransportConfigurationCollection : List<object>;

    public sealed class TransportQuotas
    {
        public int OperationTimeout { get; set; }
    }

    public sealed class TraceConfiguration;

    public sealed class ClientConfiguration
    {
        public int DefaultSessionTimeout { get; set; }
    }

    public sealed class ServerConfiguration
    {
        public List<string> BaseAddresses { get; } = [];
        public ServerSecurityPolicyCollection? SecurityPolicies { get; set; }
        public UserTokenPolicyCollection? UserTokenPolicies { get; set; }
        public bool DiagnosticsEnabled { get; set; }
        public int MaxSessionCount { get; set; }
        public int MinSessionTimeout { get; set; }
        public int MaxSessionTimeout { get; set; }
        public int MaxBrowseContinuationPoints { get; set; }
        public int MaxQueryContinuationPoints { get; set; }
        public int MaxHistoryContinuationPoints { get; set; }
        public int MaxRequestAge { get; set; }
        public int MinPublishingInterval { get; set; }
        public int MaxPublishingInterval { get; set; }
        public int PublishingResolution { get; set; }
    }

    public sealed class ServerSecurityPolicy
    {
        public MessageSecurityMode SecurityMode { get; set; }
        public string? SecurityPolicyUri { get; set; }
    }

    public sealed class ServerSecurityPolicyCollection : List<ServerSecurityPolicy>;

    public sealed class UserTokenPolicy(UserTokenType tokenType)
    {
        public UserTokenType TokenType { get; } = tokenType;
    }

    public sealed class UserTokenPolicyCollection : List<UserTokenPolicy>;
}

namespace Opc.Ua.Configuration
{
    public sealed class ApplicationInstance
    {
        public string? ApplicationName { get; set; }
        public ApplicationType ApplicationType { get; set; }
        public ApplicationConfiguration? ApplicationConfiguration { get; set; }

        /// <summary>The stand-in makes and checks no certificate.</summary>
        public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize) => Task.FromResult(true);

        /// <summary>Builds the server's address space and opens its base addresses.</summary>
        public Task Start(StandardServer server)
        {
            server.Start(ApplicationConfiguration
                ?? throw new InvalidOperationException("ApplicationConfiguration must be set before Start."));
            return Task.CompletedTask;
        }
    }
}
