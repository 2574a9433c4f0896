using Opc.Ua;
using System.Reflection;

namespace WelriNor;

/// <summary>
/// Converts OPC UA event field values into plain <see cref="string"/> values.
/// </summary>
/// <remarks>
/// OPC UA event filters return each selected field as a loosely-typed value –
/// for example a <c>LocalizedText</c>, a <c>String</c>, or an <c>ExtensionObject</c>. Callers almost
/// always want plain strings, so every field is converted through <see cref="Decode"/> before it is
/// handed to the <see cref="IOpcUaClient.SubscribeEvents"/> callback as a dictionary of
/// field name → decoded value string.
/// </remarks>
public static class OpcUaEventFieldDecoder
{
	/// <summary>
	/// Converts a decoded event field value to a plain string.
	/// </summary>
	/// <param name="fieldValue">The decoded OPC UA value of an event field (possibly <see langword="null"/>).</param>
	/// <returns>
	/// <list type="bullet">
	///   <item><description><see langword="null"/> when the input is <see langword="null"/>;</description></item>
	///   <item><description>the <c>Text</c> for a <see cref="LocalizedText"/>;</description></item>
	///   <item><description>the value of the body's <c>String</c> property for an <see cref="ExtensionObject"/>,
	///     or the body's <see cref="object.ToString()"/> when it has none;</description></item>
	///   <item><description>hex-encoded bytes (<c>XX-XX-…</c>) for a <see langword="byte"/>[];</description></item>
	///   <item><description>the value's <see cref="object.ToString()"/> for any other object.</description></item>
	/// </list>
	/// </returns>
	public static string? Decode(object? fieldValue)
	{
		if (fieldValue == null)
		{
			return null;
		}

		// Unwrap a localized event text.
		if (fieldValue is LocalizedText localizedValue)
		{
			return localizedValue.Text;
		}

		// Unwrap an extension object – a body exposing a "String" property yields that value,
		// so the caller sees a plain string regardless of how it's transported.
		if (fieldValue is ExtensionObject extension
			&& extension.Body != null)
		{
			var body = extension.Body;
			// The property is looked up by name on the runtime type, so any body type with a
			// public String property is unwrapped.
			var stringProperty = body.GetType().GetProperty("String");
			if (stringProperty != null)
			{
				// A null property value yields null rather than the body's own text.
				return stringProperty.GetValue(body)?.ToString();
			}

			return body.ToString();
		}

		// Byte arrays → dash-separated uppercase hex.
		if (fieldValue is byte[] bytes)
		{
			// For example { 0x0A, 0xFF } gives "0A-FF"; an empty array gives an empty string.
			return BitConverter.ToString(bytes);
		}

		// Anything else: plain ToString. Covers numbers, booleans, DateTimes, GUIDs, enums, etc.
		return fieldValue.ToString();
	}

	/// <summary>
	/// Parses an event field name, optionally qualified with a namespace index, into a
	/// <see cref="QualifiedName"/> – e.g. <c>"Severity"</c>, <c>"ActiveState.Id"</c>, <c>"2:MyField"</c>.
	/// </summary>
	/// <remarks>
	/// An optional unsigned integer prefix before the first <c>:</c> sets the namespace index
	/// (default <c>0</c>, the OPC UA namespace); the remainder is used as the name.
	/// </remarks>
	public static QualifiedName? ParseFieldName(string fieldName)
	{
		var name = fieldName.Trim();
		// Empty or whitespace-only input yields null; a null fieldName throws on Trim.
		if (name.Length == 0)
		{
			return null;
		}

		ushort nsIndex = 0;
		var colonIndex = name.IndexOf(':');
		// Only a ushort prefix before a non-leading colon counts; ":x", "ab:x" or "70000:x" keep
		// the whole text as the name in namespace 0.
		if (colonIndex > 0 && ushort.TryParse(name.AsSpan(0, colonIndex), out var parsedNsIndex))
		{
			nsIndex = parsedNsIndex;
			// E.g. "2:MyField" becomes namespace 2, name "MyField".
			name = name[(colonIndex + 1)..];
		}

		return new QualifiedName(name, nsIndex);
	}
}
