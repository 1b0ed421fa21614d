/*
 * Unit scales of a continual value (position, speed, acceleration): the conversion between the
 * raw AD values of the hardware and each configured unit. Layout of a scales node:
 *   <PositionScales DefaultUnit="um">
 *     <ADRange Min="0" Max="100000" ... />
 *     <Scale Unit="um" Factor="0.1" Offset="0" />
 *     <Scale Unit="mm" Factor="0.0001" />
 *   </PositionScales>
 * A unit's value is AD value * Factor + Offset (Offset is optional, 0 by default); an inverted
 * scale takes the negative factor.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Conversion between raw AD values and one unit.
	/// </summary>
	public class MTBScale
	{
		private string m_Unit;
		private double m_ScaleFac;
		private double m_Offset;
		private int m_MinADValue;
		private int m_MaxADValue;

		public MTBScale(string unit, double scaleFac, double offset, int minADValue, int maxADValue)
		{
			m_Unit = unit;
			m_ScaleFac = scaleFac;
			m_Offset = offset;
			m_MinADValue = minADValue;
			m_MaxADValue = maxADValue;
		}

		/// <summary>
		/// Name of the unit.
		/// </summary>
		public string Unit
		{
			get {return m_Unit;}
		}

		/// <summary>
		/// Unit value of one AD step (negative when the scale is inverted).
		/// </summary>
		public double ScaleFac
		{
			get {return m_ScaleFac;}
		}

		public int MinADValue
		{
			get {return m_MinADValue;}
		}

		public int MaxADValue
		{
			get {return m_MaxADValue;}
		}

		/// <summary>
		/// Lower end of the AD range in the unit (the upper AD end when inverted).
		/// </summary>
		public double MinScaledValue
		{
			get {return Math.Min(GetScaledValue(m_MinADValue), GetScaledValue(m_MaxADValue));}
		}

		/// <summary>
		/// Upper end of the AD range in the unit (the lower AD end when inverted).
		/// </summary>
		public double MaxScaledValue
		{
			get {return Math.Max(GetScaledValue(m_MinADValue), GetScaledValue(m_MaxADValue));}
		}

		/// <summary>
		/// Converts a raw AD value into the unit.
		/// </summary>
		public double GetScaledValue(int adValue)
		{
			return adValue * m_ScaleFac + m_Offset;
		}

		/// <summary>
		/// Converts a value in the unit into the nearest raw AD value.
		/// </summary>
		public int GetADValue(double value)
		{
			return (int) Math.Round((value - m_Offset) / m_ScaleFac);
		}

		/// <summary>
		/// object.Equals is used for the null checks so they do not call this operator again; two
		/// nulls are equal, one null is not.
		/// </summary>
		public static bool operator ==(MTBScale left, MTBScale right)
		{
			if (object.Equals(left, null))
			{
				return object.Equals(right, null);
			}
			return left.Equals(right);
		}

		public static bool operator !=(MTBScale left, MTBScale right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Two scales are equal when unit, factor, offset and AD range match.
		/// </summary>
		public override bool Equals(object obj)
		{
			MTBScale other = obj as MTBScale;
			if (object.Equals(other, null))
			{
				return false;
			}
			return m_Unit == other.m_Unit && m_ScaleFac == other.m_ScaleFac && m_Offset == other.m_Offset &&
				m_MinADValue == other.m_MinADValue && m_MaxADValue == other.m_MaxADValue;
		}

		public override int GetHashCode()
		{
			return (m_Unit == null ? 0 : m_Unit.GetHashCode()) ^ m_ScaleFac.GetHashCode() ^ m_Offset.GetHashCode() ^ m_MinADValue ^ m_MaxADValue;
		}
	}

	/// <summary>
	/// The scales of one value, one per unit, keyed and sorted by unit name.
	/// </summary>
	public class MTBScales
	{
		private SortedList m_Scales = new SortedList();

		public MTBScales()
		{
		}

		public static bool operator ==(MTBScales left, MTBScales right)
		{
			if (object.Equals(left, null))
			{
				return object.Equals(right, null);
			}
			return left.Equals(right);
		}

		public static bool operator !=(MTBScales left, MTBScales right)
		{
			return !(left == right);
		}

		/// <summary>
		/// Two scale sets are equal when they hold the same units with equal scales, so two reads
		/// of the same configuration compare as equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			MTBScales other = obj as MTBScales;
			if (object.Equals(other, null) || m_Scales.Count != other.m_Scales.Count)
			{
				return false;
			}
			for (int index = 0; index < m_Scales.Count; index++)
			{
				if (GetByIndex(index) != other.GetByIndex(index))
				{
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode()
		{
			int hash = 0;
			foreach (MTBScale scale in m_Scales.Values)
			{
				hash ^= scale.GetHashCode();
			}
			return hash;
		}

		/// <summary>
		/// Number of units.
		/// </summary>
		public int Count
		{
			get {return m_Scales.Count;}
		}

		public MTBScale GetByIndex(int index)
		{
			return (MTBScale) m_Scales.GetByIndex(index);
		}

		/// <summary>
		/// Unit name at index.
		/// </summary>
		public object GetKey(int index)
		{
			return m_Scales.GetKey(index);
		}

		/// <summary>
		/// Scale of a unit; an unknown unit is refused.
		/// </summary>
		public MTBScale this[string unit]
		{
			get
			{
				MTBScale scale = (unit == null) ? null : (MTBScale) m_Scales[unit];
				if (scale == null)
				{
					throw new MTBException(MTBResource.Instance.GetResString("errUnknownUnit"), MTBExceptionCode.E_INVALIDARG, unit);
				}
				return scale;
			}
		}

		/// <summary>
		/// Reads the scales below node (none when node is null) and returns the default unit.
		/// </summary>
		public void InitFromXML(XmlNode node, ref string defaultUnit)
		{
			InitFromXML(node, ref defaultUnit, false);
		}

		/// <summary>
		/// Reads the scales below node (none when node is null) and returns the default unit;
		/// invert negates every scale factor. A default unit without a scale is refused.
		/// </summary>
		public void InitFromXML(XmlNode node, ref string defaultUnit, bool invert)
		{
			m_Scales.Clear();
			if (node == null)
			{
				return;
			}

			XmlNode range = node["ADRange"];
			int minAD = Int32.Parse(range.Attributes["Min"].InnerXml);
			int maxAD = Int32.Parse(range.Attributes["Max"].InnerXml);

			foreach (XmlNode scaleNode in node.SelectNodes("Scale"))
			{
				string unit = scaleNode.Attributes["Unit"].InnerXml;
				double factor = Double.Parse(scaleNode.Attributes["Factor"].InnerXml, CultureInfo.InvariantCulture);
				double offset = 0;
				if (scaleNode.Attributes["Offset"] != null)
				{
					offset = Double.Parse(scaleNode.Attributes["Offset"].InnerXml, CultureInfo.InvariantCulture);
				}
				m_Scales.Add(unit, new MTBScale(unit, invert ? -factor : factor, offset, minAD, maxAD));
			}

			if (m_Scales.Count == 0)
			{
				return;
			}

			XmlAttribute defaultAttr = node.Attributes["DefaultUnit"];
			if (defaultAttr == null || !m_Scales.ContainsKey(defaultAttr.InnerXml))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errDefaultScale"), MTBExceptionCode.kDefaultScaleNotDefined, node.Name);
			}
			defaultUnit = defaultAttr.InnerXml;
		}
	}
}
