using System;
using System.Globalization;
using System.Xml;

namespace Core.Common
{
	/// <summary>
	/// Element writers for the fiscal documents' XML. Values are written in the invariant culture.
	/// </summary>
	public static class XmlWriterExtensions
	{
		/// <summary>Writes the element, empty when the value is null.</summary>
		public static void WriteElement(this XmlWriter writer, string name, object value)
		{
			writer.WriteElementString(name, ToText(value));
		}

		/// <summary>Writes the element only when the value is neither null nor empty.</summary>
		public static void WriteElementNN(this XmlWriter writer, string name, object value)
		{
			string text = ToText(value);
			if (!string.IsNullOrEmpty(text))
			{
				writer.WriteElementString(name, text);
			}
		}

		/// <summary>Writes the sum with two decimals, only when it has a value.</summary>
		public static void WriteElementD2NN(this XmlWriter writer, string name, decimal? value)
		{
			if (value.HasValue)
			{
				writer.WriteElementString(name, value.Value.ToString("0.00", CultureInfo.InvariantCulture));
			}
		}

		private static string ToText(object value)
		{
			switch (value)
			{
				case null:
					return null;
				case string s:
					return s;
				case bool b:
					return b ? "true" : "false";
				case IFormattable f:
					return f.ToString(null, CultureInfo.InvariantCulture);
				default:
					return value.ToString();
			}
		}
	}
}
