// Stand-in for the OPC Foundation UA .NET Standard core library (namespace Opc.Ua): only the types and members
// that 001_WelriNor calls, written from those callers. Connections go to the in-process stand-in server (StandInServer.cs).
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Opc.Ua
{
	public class TelemetryContextBase
	{
		protected TelemetryContextBase(ILoggerFactory loggerFactory)
		{
			LoggerFactory = loggerFactory;
		}

		public ILoggerFactory LoggerFactory { get; }
	}

	/// <summary>Status codes of the OPC UA specification used by the stand-in.</summary>
	public static class StatusCodes
	{
		public const uint Good = 0;
		public const uint BadUnexpectedError = 0x80010000;
		public const uint BadCommunicationError = 0x80050000;
		public const uint BadTimeout = 0x800A0000;
		public const uint BadServerNotConnected = 0x800D0000;
		public const uint BadUserAccessDenied = 0x801F0000;
		public const uint BadIdentityTokenRejected = 0x80210000;
		public const uint BadSessionIdInvalid = 0x80250000;
		public const uint BadSessionClosed = 0x80260000;
		public const uint BadSubscriptionIdInvalid = 0x80280000;
		public const uint BadNodeIdInvalid = 0x80330000;
		public const uint BadNodeIdUnknown = 0x80340000;
		public const uint BadAttributeIdInvalid = 0x80350000;
		public const uint BadMethodInvalid = 0x80750000;
		public const uint BadTcpEndpointUrlInvalid = 0x80830000;
		public const uint BadNotConnected = 0x808A0000;
	}

	public readonly struct StatusCode
	{
		public StatusCode(uint code) => Code = code;

		public uint Code { get; }

		public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;

		public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;

		public static implicit operator StatusCode(uint code) => new(code);

		public override string ToString()
		{
			var code = Code;
			// Names come only from the constants declared in StatusCodes above, so any other code
			// prints as 0x and eight hex digits, even one the OPC UA specification names; the
			// library's StatusCodes class lists every code of the specification.
			var field = typeof(StatusCodes).GetFields().FirstOrDefault(f => (uint)f.GetValue(null) == code);
			return field?.Name ?? "0x" + code.ToString("X8");
		}
	}

	public class ServiceResult
	{
		public static readonly ServiceResult Good = new(StatusCodes.Good);

		public ServiceResult(StatusCode code, string text = null)
		{
			StatusCode = code;
			Text = text;
		}

		public StatusCode StatusCode { get; }
		public string Text { get; }

		public static bool IsBad(ServiceResult status) => status != null && StatusCode.IsBad(status.StatusCode);

		public override string ToString() => Text == null ? StatusCode.ToString() : StatusCode + " " + Text;
	}

	public class ServiceResultException : Exception
	{
		public ServiceResultException(uint code, string message = null)
			: base(message ?? new StatusCode(code).ToString())
		{
			StatusCode = code;
		}

		public StatusCode StatusCode { get; }
	}

	public sealed class NodeId : IEquatable<NodeId>
	{
		public NodeId(uint value, ushort namespaceIndex = 0)
			: this('i', value.ToString(CultureInfo.InvariantCulture), namespaceIndex)
		{
		}

		private NodeId(char idType, string identifier, ushort namespaceIndex)
		{
			IdType = idType;
			Identifier = identifier;
			NamespaceIndex = namespaceIndex;
		}

		public ushort NamespaceIndex { get; }
		/// <summary>'i' numeric, 's' string, 'g' guid, 'b' opaque (base64).</summary>
		public char IdType { get; }
		/// <summary>
		/// Kept as text for every kind of id, unlike the library, where Identifier holds a uint,
		/// string, Guid or byte array depending on the kind.
		/// </summary>
		public string Identifier { get; }

		/// <summary>Parses "ns=2;s=Name", "i=2253", "ns=1;g=…", "ns=1;b=…"; throws BadNodeIdInvalid otherwise.</summary>
		public static NodeId Parse(string text)
		{
			var rest = text?.Trim() ?? throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "Node id is null");
			ushort ns = 0;
			if (rest.StartsWith("ns=", StringComparison.Ordinal))
			{
				var semicolon = rest.IndexOf(';');
				if (semicolon < 0 || !ushort.TryParse(rest.AsSpan(3, semicolon - 3), NumberStyles.None, CultureInfo.InvariantCulture, out ns))
					throw Invalid(text);
				rest = rest[(semicolon + 1)..];
			}

			if (rest.Length < 2 || rest[1] != '=')
				throw Invalid(text);

			var id = rest[2..];
			switch (rest[0])
			{
				case 'i' when uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out var number):
					return new NodeId('i', number.ToString(CultureInfo.InvariantCulture), ns);
				case 's' when id.Length > 0:
					return new NodeId('s', id, ns);
				case 'g' when Guid.TryParse(id, out var guid):
					return new NodeId('g', guid.ToString("D"), ns);
				case 'b' when id.Length > 0 && IsBase64(id):
					return new NodeId('b', id, ns);
				default:
					throw Invalid(text);
			}
		}

		private static bool IsBase64(string text) => Convert.TryFromBase64String(text, new byte[text.Length], out _);

		private static ServiceResultException Invalid(string text) =>
			new(StatusCodes.BadNodeIdInvalid, "Invalid node id <" + text + ">");

		public bool Equals(NodeId other) =>
			other is not null && other.NamespaceIndex == NamespaceIndex && other.IdType == IdType && other.Identifier == Identifier;

		public override bool Equals(object obj) => Equals(obj as NodeId);

		public override int GetHashCode() => HashCode.Combine(NamespaceIndex, IdType, Identifier);

		public override string ToString() => (NamespaceIndex == 0 ? "" : "ns=" + NamespaceIndex + ";") + IdType + "=" + Identifier;
	}

	public static class ObjectIds
	{
		public static readonly NodeId Server = new(2253);
	}

	public static class ObjectTypeIds
	{
		public static readonly NodeId BaseEventType = new(2041);
		public static readonly NodeId ConditionType = new(2782);
	}

	public static class MethodIds
	{
		public static readonly NodeId ConditionType_ConditionRefresh = new(3875);
	}

	public static class Attributes
	{
		public const uint EventNotifier = 12;
		public const uint Value = 13;
	}

	public enum MonitoringMode
	{
		Disabled = 0,
		Sampling = 1,
		Reporting = 2
	}

	public class MonitoringFilter
	{
	}

	public class EventFilter : MonitoringFilter
	{
		/// <summary>
		/// Only select clauses are modelled here; the library's EventFilter also carries a where
		/// clause, which callers cannot set in this stub.
		/// </summary>
		public List<SimpleAttributeOperand> SelectClauses { get; } = new();
	}

	public class SimpleAttributeOperand
	{
		public NodeId TypeDefinitionId { get; set; }
		public QualifiedName[] BrowsePath { get; set; }
		public uint AttributeId { get; set; }
	}

	public sealed class QualifiedName
	{
		public QualifiedName(string name, ushort namespaceIndex = 0)
		{
			Name = name;
			NamespaceIndex = namespaceIndex;
		}

		public string Name { get; }
		public ushort NamespaceIndex { get; }

		public override string ToString() => NamespaceIndex == 0 ? Name : NamespaceIndex + ":" + Name;
	}

	public sealed class LocalizedText
	{
		public LocalizedText(string locale, string text)
		{
			Locale = locale;
			Text = text;
		}

		public string Locale { get; }
		public string Text { get; }

		public override string ToString() => Text;
	}

	public sealed class ExtensionObject
	{
		public ExtensionObject(object body) => Body = body;

		public object Body { get; }

		public override string ToString() => Body?.ToString();
	}

	public readonly struct Variant
	{
		public Variant(object value) => Value = value;

		public object Value { get; }

		public override string ToString() => Value switch
		{
			null => string.Empty,
			IFormattable formattable => formattable.ToString(null, CultureInfo.CurrentCulture),
			_ => Value.ToString()
		};
	}

	public class DataValue
	{
		public DataValue(Variant value, StatusCode statusCode, DateTime serverTimestamp)
		{
			WrappedValue = value;
			StatusCode = statusCode;
			ServerTimestamp = serverTimestamp;
		}

		public Variant WrappedValue { get; }
		public object Value => WrappedValue.Value;
		public StatusCode StatusCode { get; }
		public DateTime ServerTimestamp { get; }

		public override string ToString() => WrappedValue.ToString();
	}

	public class EventFieldList
	{
		public List<Variant> EventFields { get; } = new();
	}

	public class CertificateValidationEventArgs : EventArgs
	{
		public bool AcceptAll { get; set; }
	}

	public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

	/// <summary>The stand-in server offers only security mode None, so no certificate ever reaches the validator.</summary>
	public class CertificateValidator
	{
		/// <summary>
		/// The telemetry argument is dropped, and AutoAcceptUntrustedCertificates is only stored
		/// and never read here; the library's validator logs through the telemetry context and
		/// consults that flag when a certificate is untrusted.
		/// </summary>
		public CertificateValidator(TelemetryContextBase telemetry)
		{
		}

		public bool AutoAcceptUntrustedCertificates { get; set; }

		public event CertificateValidationEventHandler CertificateValidation;
	}

	public enum ApplicationType
	{
		Server = 0,
		Client = 1
	}

	public class ClientConfiguration
	{
		public int DefaultSessionTimeout { get; set; }
	}

	public class ApplicationConfiguration
	{
		public string ApplicationName { get; set; }
		public ApplicationType ApplicationType { get; set; }
		public ClientConfiguration ClientConfiguration { get; set; }
		public CertificateValidator CertificateValidator { get; set; }
	}

	public class EndpointDescription
	{
		public string EndpointUrl { get; set; }
		public string SecurityPolicyUri { get; set; }
	}

	public class EndpointConfiguration
	{
		public int OperationTimeout { get; set; } = 120000;

		/// <summary>
		/// The configuration argument is ignored, so every endpoint gets the defaults here; the
		/// library's overload copies the operation timeout and message limits from the
		/// configuration's transport quotas when it has any.
		/// </summary>
		public static EndpointConfiguration Create(ApplicationConfiguration configuration) => new();
	}

	public class ConfiguredEndpointCollection
	{
	}

	public class ConfiguredEndpoint
	{
		public ConfiguredEndpoint(ConfiguredEndpointCollection collection, EndpointDescription description, EndpointConfiguration configuration)
		{
			Description = description ?? throw new ArgumentNullException(nameof(description));
			Configuration = configuration;
		}

		public EndpointDescription Description { get; }
		public EndpointConfiguration Configuration { get; }
	}

	public interface IUserIdentity
	{
		string DisplayName { get; }
	}

	public class UserIdentity : IUserIdentity
	{
		/// <summary>Anonymous identity.</summary>
		public UserIdentity()
		{
			DisplayName = "Anonymous";
		}

		public UserIdentity(string username, byte[] password)
		{
			DisplayName = username;
			Password = password;
		}

		public string DisplayName { get; }
		internal byte[] Password { get; }
		internal bool IsAnonymous => Password == null;
	}
}
