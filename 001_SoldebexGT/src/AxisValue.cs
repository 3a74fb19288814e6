/*
 * Holds one column value tagged with its column name, usage flags and CLR type, and supports XML
 * round-tripping and value equality. FromXml reads attributes C, U and T plus either an N null
 * marker or the element text, which it converts to ColType with the environment's IO culture.
 * ToXml writes the same attributes and text, so its output with both flags set feeds back into
 * FromXml. The Value setter turns DBNull into null, so Equals, GetHashCode and ToXml treat the two
 * alike.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace Soldebex.GT
{
	public class AxisValue : IEquatable<AxisValue>
	{
		public const ColumnUsage ColUsageValidation = ColumnUsage.cuAxeDiffusion | ColumnUsage.cuAddValidationAxis;
		public string ColName;
		public ColumnUsage ColUsage;
		public Type ColType;
		private object m_Value;
		public override int GetHashCode()
		{
			// ColName and ColType must be non-null here, as Check requires. The value's hash is
			// added only when a value is set, which matches Equals treating two null values as
			// equal.
			int n = ColName.GetHashCode() + (((int)ColUsage) << 2) + ColType.GetHashCode();
			if (Value != null) n += Value.GetHashCode();
			return n;
		}
		public void Check()
		{
			if (string.IsNullOrEmpty(ColName)) throw new EGtException("Invalid AxisValue: ColName empty");
			if (ColType == null) throw new EGtException("Invalid AxisValues: invalid ColType");
		}

		public static AxisValue FromXml(XElement AElt)
		{
			AxisValue lRet = new AxisValue();
			lRet.ColName = XmlUtils.ReadXmlAttrStr(AElt, "C");
			lRet.ColUsage = (ColumnUsage)XmlUtils.ReadXmlAttrInt32(AElt, "U");
			lRet.ColType = Type.GetType(XmlUtils.ReadXmlAttrStr(AElt, "T"));
			// An N attribute marks a null value and takes priority over any element text.
			if(XmlUtils.ReadXmlAttrStr(AElt, "N") != null)
			{
				lRet.Value = null;
			}
			else if(AElt.Value != null)
			{
				try
				{
					// Converts with the same culture ToXml formats with, so values round-trip. For
					// example, "3.5" with a double type becomes 3.5 under a culture whose decimal
					// separator is '.'.
					lRet.Value = Convert.ChangeType(AElt.Value, lRet.ColType, GTEnvironment.Instance.IOCultureInfo);
				}
				catch
				{
					GTEnvironment.Instance.AddToLog(Logs.LogLevel.Warning, "Cannot convert value '{0}' from axis {1} to type {2}.", AElt.Value, lRet.ColName, lRet.ColType);
					// When conversion fails, the raw text is kept and the type falls back to
					// string, so the entry loads instead of failing.
					lRet.Value = AElt.Value;
					lRet.ColType = typeof(string);
				}
			}
			// Throws EGtException when C is empty or T names a type that Type.GetType cannot
			// resolve, since GetType then returns null.
			lRet.Check();
			return lRet;
		}

		public void ToXml(XmlWriter AWriter, string ANodeName, bool AMeta, bool AValue)
		{
			AWriter.WriteStartElement(ANodeName);
			if (AMeta)
			{
				AWriter.WriteAttributeString("C", ColName);
				AWriter.WriteAttributeString("T", ColType.ToString());
				AWriter.WriteAttributeString("U", ((int)ColUsage).ToString());
			}
			if (AValue)
			{
				if (Convert.IsDBNull(Value) || Value == null)
				{
					AWriter.WriteAttributeString("N", "1");
				}
				else
				{
					AWriter.WriteString(Convert.ToString(Value, GTEnvironment.Instance.IOCultureInfo));
				}
			}
			AWriter.WriteFullEndElement();
		}

		public AxisValue Copy()
		{
			// Shallow copy: a reference-type Value is shared between the original and the copy.
			return new AxisValue() { ColName = ColName, ColUsage = ColUsage, ColType = ColType, Value = Value };
		}

		public bool Equals(AxisValue AValue)
		{
			// Requires the same name, the same usage and the exact same Type. A null argument
			// throws NullReferenceException.
			if (ColName != AValue.ColName || ColUsage != AValue.ColUsage || ColType != AValue.ColType) return false;
			if (Value == null) return AValue.Value == null;
			return Value.Equals(AValue.Value);
		}

		public string ValueToString()
		{
			if (Value == null) return "";
			// Formats with the current culture, unlike ToXml, which uses the IO culture.
			return Convert.ToString(Value);
		}

		public object Value
		{
			set
			{
				if (Convert.IsDBNull(value)) m_Value = null;
				else m_Value = value;
			}
			get
			{
				return m_Value;
			}
		}

	}
}
