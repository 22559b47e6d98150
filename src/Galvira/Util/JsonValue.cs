using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Galvira.Util
{
	/// <summary>
	/// The kinds of values a JSON text holds.
	/// </summary>
	public enum JsonType
	{
		Null,
		Object,
		Array,
		String,
		Number,
		Boolean
	}

	/// <summary>
	/// One JSON value: objects are kept as Dictionary&lt;string, JsonValue&gt;, arrays as JsonValue[],
	/// strings as string, numbers as double and booleans as bool.
	/// </summary>
	public class JsonValue
	{
		private JsonType m_nType;
		private object m_aValue;

		// ------------------------------------------------------------------------
		public JsonValue(JsonType nType)
		{
			m_nType = nType;
			switch (nType)
			{
				case JsonType.Object: m_aValue = new Dictionary<string, JsonValue>(); break;
				case JsonType.Array: m_aValue = new JsonValue[0]; break;
				case JsonType.String: m_aValue = ""; break;
				case JsonType.Number: m_aValue = 0.0; break;
				case JsonType.Boolean: m_aValue = false; break;
			}
		}

		public JsonValue(JsonType nType, string sValue)
		{
			m_nType = nType;
			m_aValue = sValue;
		}

		public JsonValue(JsonType nType, double dValue)
		{
			m_nType = nType;
			m_aValue = dValue;
		}

		public JsonValue(JsonType nType, JsonValue[] vaValues)
		{
			m_nType = nType;
			m_aValue = vaValues;
		}

		internal JsonValue(JsonType nType, object aValue)
		{
			m_nType = nType;
			m_aValue = aValue;
		}

		/// <summary>
		/// A date is kept as its round-trip text, so ValueAsDateTime gives back the same ticks and kind.
		/// </summary>
		public JsonValue(DateTime dtValue)
		{
			m_nType = JsonType.String;
			m_aValue = dtValue.ToString("o", CultureInfo.InvariantCulture);
		}

		// ------------------------------------------------------------------------
		public static JsonValue Parse(string sJson)
		{
			return new JsonParser(sJson).Parse();
		}

		public JsonType Type { get { return m_nType; } }

		public object Value { get { return m_aValue; } }

		public JsonValue this[string sKey]
		{
			get { return ValueAsObject[sKey]; }
			set { ValueAsObject[sKey] = value; }
		}

		public JsonValue[] ValueAsArray { get { return m_aValue as JsonValue[]; } }

		public Dictionary<string, JsonValue> ValueAsObject { get { return (Dictionary<string, JsonValue>)m_aValue; } }

		/// <summary>
		/// Strings as they are, numbers and booleans as their JSON text, null for anything else.
		/// </summary>
		public string ValueAsString
		{
			get
			{
				switch (m_nType)
				{
					case JsonType.Number: return ((double)m_aValue).ToString("R", CultureInfo.InvariantCulture);
					case JsonType.Boolean: return (bool)m_aValue ? "true" : "false";
					default: return m_aValue as string;
				}
			}
		}

		public double ValueAsNumber
		{
			get
			{
				if (m_aValue is double)
					return (double)m_aValue;
				return double.Parse(ValueAsString, CultureInfo.InvariantCulture);
			}
		}

		public DateTime ValueAsDateTime
		{
			get { return DateTime.Parse(ValueAsString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); }
		}

		// ------------------------------------------------------------------------
		/// <summary>
		/// The JSON text of this value.
		/// </summary>
		public override string ToString()
		{
			StringBuilder aText = new StringBuilder();
			_Write(aText);
			return aText.ToString();
		}

		private void _Write(StringBuilder aText)
		{
			switch (m_nType)
			{
				case JsonType.Object:
					aText.Append('{');
					bool fFirst = true;
					foreach (KeyValuePair<string, JsonValue> aPair in ValueAsObject)
					{
						if (!fFirst)
							aText.Append(',');
						fFirst = false;
						_WriteString(aText, aPair.Key);
						aText.Append(':');
						aPair.Value._Write(aText);
					}
					aText.Append('}');
					break;
				case JsonType.Array:
					aText.Append('[');
					for (int i = 0; i < ValueAsArray.Length; i++)
					{
						if (i > 0)
							aText.Append(',');
						ValueAsArray[i]._Write(aText);
					}
					aText.Append(']');
					break;
				case JsonType.String:
					_WriteString(aText, (string)m_aValue);
					break;
				case JsonType.Number:
				case JsonType.Boolean:
					aText.Append(ValueAsString);
					break;
				default:
					aText.Append("null");
					break;
			}
		}

		private static void _WriteString(StringBuilder aText, string sValue)
		{
			aText.Append('"');
			foreach (char c in sValue)
			{
				switch (c)
				{
					case '"': aText.Append("\\\""); break;
					case '\\': aText.Append("\\\\"); break;
					case '\n': aText.Append("\\n"); break;
					case '\r': aText.Append("\\r"); break;
					case '\t': aText.Append("\\t"); break;
					default:
						if (c < ' ')
							aText.Append("\\u").Append(((int)c).ToString("x4"));
						else
							aText.Append(c);
						break;
				}
			}
			aText.Append('"');
		}
	}
}
