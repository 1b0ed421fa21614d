/*
 * Describes each optical element of a changer position from its node in the XML configuration.
 * Each element class takes its changer and position, sets a type tag, and then InitFromXML runs in
 * a fixed order. The base class reads the shared settings first. The element then parses its own
 * child elements, and any parse failure becomes an MTBException that names the element. Last,
 * while m_ConfigurationHasChanged is still false, it compares its values with the toCompare
 * element, cast to the same class, and sets the flag on the first difference. When verbose tracing
 * is on, each load is wrapped in one Trace indent level, and the dichroic wavelength type is a
 * remotable object compared by value.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Permissions;
using System.Xml;
using ZENLELIO.MTB.Api;
using Tracer = ZENLELIO.MTB.ClientLayer.MTBConnectionCenter;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Changer element that carries a single transmission value read from its configuration node.
	/// </summary>
	public class MTBCtrlFilter : MTBCtrlChangerElement, IMTBFilter
	{
		/// <summary>
		/// Stays 0 until InitFromXML has parsed a Transmission element.
		/// </summary>
		protected double m_Transmission;
		
		public MTBCtrlFilter (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBFilter";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			// A null node leaves every field at its constructor default and skips base loading and
			// tracing.
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlFilter"); Trace.Indent(); }
			// The base settings are read before this class's own ones, and the comparison below
			// only runs while m_ConfigurationHasChanged is still false after this call.
			base.InitFromXML(node, toCompare);
			try
			{
				// XmlNode's string indexer returns null for a missing child, so a missing
				// Transmission element throws NullReferenceException here, which the catch turns
				// into MTBException.
				string value = node["Transmission"].InnerXml;
				
				// The invariant culture means "0.85" parses to 0.85 on any machine locale, while
				// "0,85" or an empty string throws and is wrapped below.
				m_Transmission = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch(Exception e)
			{
				// The element kind and its Name go in as the message argument, for example Filter
				// "Blue", so the error shows which position failed.
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"Filter \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				// The cast sits outside the try block, so a toCompare of another class raises
				// InvalidCastException directly rather than MTBException.
				MTBCtrlFilter compareElement = (MTBCtrlFilter)toCompare; //little speed enhanchement
				// Exact double comparison: "0.5" and "0.50" parse to the same value and count as
				// unchanged.
				if (m_Transmission != compareElement.m_Transmission) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBFilter Members

		public double Transmission
		{
			get
			{
				return m_Transmission;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that routes light to two successor IDs and holds a splitting ratio for the
	/// first successor.
	/// </summary>
	public class MTBCtrlBeamSplitter : MTBCtrlChangerElement, IMTBBeamSplitter
	{
		protected string m_Successor1ID;
		protected string m_Successor2ID;
		/// <summary>
		/// Unlike the successor IDs it gets no explicit default, so it is 0 until parsed.
		/// </summary>
		protected double m_SplittingRatioSuccessor1;
		
		public MTBCtrlBeamSplitter (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBBeamSplitter";
			m_Successor1ID = "";
			m_Successor2ID = "";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlBeamSplitter"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				string value = node["Successor1"].InnerXml;
				// The ID is stored exactly as it appears in the XML, including any surrounding
				// whitespace.
				m_Successor1ID = value; // no trim at ,
				value = node["Successor2"].InnerXml;
				m_Successor2ID = value; // no trim at ,
				value = node["SplittingRatioSuccessor1"].InnerXml;
				m_SplittingRatioSuccessor1 = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"BeamSplitter \"" + Name + "\""});
			}

			// The splitting ratio and both successor IDs take part in this comparison.
			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlBeamSplitter compareElement = (MTBCtrlBeamSplitter)toCompare; //little speed enhancement
				if (m_SplittingRatioSuccessor1 != compareElement.m_SplittingRatioSuccessor1
					|| m_Successor1ID != compareElement.m_Successor1ID || m_Successor2ID != compareElement.m_Successor2ID) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBBeamSplitter Members

		//*** properties ***//
		public string Successor2ID
		{
			get
			{
				return m_Successor2ID;
			}
		}

		public string Successor1ID
		{
			get
			{
				return m_Successor1ID;
			}
		}

		public double SplittingRatioSuccessor1
		{
			get
			{
				return m_SplittingRatioSuccessor1;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element with two successor IDs that, unlike MTBCtrlBeamSplitter, has no ratio.
	/// </summary>
	public class MTBCtrlColorBeamSplitter : MTBCtrlChangerElement, IMTBColorBeamSplitter
	{
		protected string m_Successor1ID;
		protected string m_Successor2ID;
		
		public MTBCtrlColorBeamSplitter (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBColorBeamSplitter";
			m_Successor1ID = "";
			m_Successor2ID = "";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlColorBeamSplitter"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				// A missing Successor1 or Successor2 element throws on InnerXml and is reported as
				// a ColorBeamSplitter config error.
				string value = node["Successor1"].InnerXml;
				m_Successor1ID = value; // no trim at ,
				value = node["Successor2"].InnerXml;
				m_Successor2ID = value; // no trim at ,
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"ColorBeamSplitter \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlColorBeamSplitter compareElement = (MTBCtrlColorBeamSplitter)toCompare; //little speed enhancement
				if (m_Successor1ID != compareElement.m_Successor1ID || m_Successor2ID != compareElement.m_Successor2ID) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBColorBeamSplitter Members

		//*** properties ***//
		public string Successor2ID
		{
			get
			{
				return m_Successor2ID;
			}
		}

		public string Successor1ID
		{
			get
			{
				return m_Successor1ID;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that forwards light to a single successor ID.
	/// </summary>
	public class MTBCtrlMirror : MTBCtrlChangerElement, IMTBMirror
	{
		protected string m_SuccessorID;
		
		public MTBCtrlMirror (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBMirror";
			m_SuccessorID = "";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlMirror"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				string value = node["Successor"].InnerXml;
				m_SuccessorID = value; // no trim at ,
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"Mirror \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlMirror compareElement = (MTBCtrlMirror)toCompare; //little speed enhancement
				// String inequality is ordinal and case-sensitive, so "Port1" against "port1"
				// marks the configuration as changed.
				if (m_SuccessorID != compareElement.m_SuccessorID) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBMirror Members

		//*** properties ***//
		public string SuccessorID
		{
			get
			{
				return m_SuccessorID;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that records whether its lens is swung into the light path.
	/// </summary>
	public class MTBCtrlFrontLens : MTBCtrlChangerElement, IMTBFrontLens
	{
		protected bool m_SwungIn;
		
		public MTBCtrlFrontLens (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBFrontLens";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlFrontLens"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				string value = node["SwungIn"].InnerXml;
				// bool.Parse accepts "True" or "false" in any case, but "1", "yes" or an empty
				// string throw and become MTBException.
				m_SwungIn = bool.Parse(value);
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"FrontLens \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlFrontLens compareElement = (MTBCtrlFrontLens)toCompare; //little speed enhancement
				if (m_SwungIn != compareElement.m_SwungIn) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBFrontLens Members

		//*** properties ***//
		public bool SwungIn
		{
			get
			{
				return m_SwungIn;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that maps a switch position to a light path location.
	/// </summary>
	public class MTBCtrlRLTLSwitchState : MTBCtrlChangerElement, IMTBRLTLSwitchState
	{
		protected MTBLightPathLocations m_State;
		
		public MTBCtrlRLTLSwitchState (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBRLTLSwitchState";
			// This default remains in effect whenever the State element is present but empty.
			m_State = MTBLightPathLocations.Eyepiece;
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlRLTLSwitchState"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				string value = node["State"].InnerXml;
				// An empty State keeps the default rather than failing, but a missing State
				// element still throws on InnerXml.
				if (value.Length != 0)
				{
					// Parsing ignores case, so "EYEPIECE, " becomes MTBLightPathLocations.Eyepiece
					// after the trailing space and comma are removed.
					m_State = (MTBLightPathLocations)Enum.Parse(typeof(MTBLightPathLocations), value.TrimEnd(new char []{' ', ','}), true); // trim at , because of C2S bug
				}
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"RLTLSwitch \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlRLTLSwitchState compareElement = (MTBCtrlRLTLSwitchState)toCompare; //little speed enhancement
				if (m_State != compareElement.m_State) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBRLTLSwitchState Members

		public MTBLightPathLocations State
		{
			get
			{
				return m_State;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that holds a free-text component ID string.
	/// </summary>
	public class MTBCtrlComponentID : MTBCtrlChangerElement, IMTBComponentID
	{
		protected string m_ComponentID;
		
		public MTBCtrlComponentID (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBComponentID";
			m_ComponentID = "";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBComponentID"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				// Stored untrimmed; an empty element gives an empty ID, while a missing element
				// raises the config error.
				string value = node["ComponentID"].InnerXml;
				m_ComponentID = value;
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"ComponentID \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlComponentID compareElement = (MTBCtrlComponentID)toCompare; //little speed enhancement
				// Ordinal comparison, so any difference in case or whitespace counts as a change.
				if (m_ComponentID != compareElement.m_ComponentID) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBComponentID Members

		//*** properties ***//
		public string ComponentID
		{
			get
			{
				return m_ComponentID;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that names the observation mode of its position.
	/// </summary>
	public class MTBCtrlObservationMode : MTBCtrlChangerElement, IMTBObservationMode
	{
		protected MTBObservationMode m_Mode;
		
		public MTBCtrlObservationMode (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBObservationMode";
			// Kept when the ObservationMode element is empty.
			m_Mode = MTBObservationMode.WideField;
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlObservationMode"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				string value = node["ObservationMode"].InnerXml;
				if (value.Length != 0)
				{
					// Enum names match case-insensitively once trailing spaces and commas are
					// trimmed.
					m_Mode = (MTBObservationMode)Enum.Parse(typeof(MTBObservationMode), value.TrimEnd(new char []{' ', ','}), true); // trim at , because of C2S bug
				}
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"ObservationMode \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlObservationMode compareElement = (MTBCtrlObservationMode)toCompare; //little speed enhancement
				// Reads the other element's value through its Mode property, which returns the
				// same field.
				if (m_Mode != compareElement.Mode) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IObservationMode Members

		public MTBObservationMode Mode
		{
			get
			{
				return m_Mode;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that holds an on or off switch state.
	/// </summary>
	public class MTBCtrlOnOffSwitchState : MTBCtrlChangerElement, IMTBOnOffSwitchState
	{
		protected MTBOnOff m_State;
		
		public MTBCtrlOnOffSwitchState (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBOnOffSwitchState";
			// When the State element is empty the element stays On.
			m_State = MTBOnOff.On;
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlOnOffSwitchState"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				string value = node["State"].InnerXml;
				if (value.Length != 0)
				{
					// Case-insensitive parse after trailing space and comma trimming, so "off,"
					// yields MTBOnOff.Off.
					m_State = (MTBOnOff)Enum.Parse(typeof(MTBOnOff), value.TrimEnd(new char []{' ', ','}), true); // trim at , because of C2S bug
				}
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"OnOffSwitch \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlOnOffSwitchState compareElement = (MTBCtrlOnOffSwitchState)toCompare; //little speed enhancement
				if (m_State != compareElement.m_State) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBOnOffSwitchState Members

		public MTBOnOff State
		{
			get
			{
				return m_State;
			}
		}

		#endregion
	}

	/// <summary>
	/// Changer element that lists the emission wavelength ranges given by its Area child nodes.
	/// </summary>
	public class MTBCtrlEmissionFilter : MTBCtrlChangerElement, IMTBEmissionFilter
	{
		/// <summary>
		/// Null while no Area node has been loaded; the getters below treat null as zero areas.
		/// </summary>
		protected MTBEmissionWavelengthArea [] m_WavelengthAreas;
		
		public MTBCtrlEmissionFilter (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBEmissionFilter";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlEmissionFilter"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				// Only direct Area children are selected, and they come back in document order,
				// which is the order the array keeps.
				XmlNodeList wavelengthAreaNodes = node.SelectNodes("Area");

				// With no Area nodes the array stays null, which the comparison below takes as
				// zero areas.
				if (wavelengthAreaNodes.Count > 0) m_WavelengthAreas = new MTBEmissionWavelengthArea [wavelengthAreaNodes.Count];
				int i = 0;
				string value;
				foreach (XmlNode wavelengthAreaNode in wavelengthAreaNodes)
				{
					value = wavelengthAreaNode["EmissionLow"].InnerXml;
					// An empty EmissionLow counts as 0, while a value outside the short range,
					// such as 40000, throws OverflowException and is wrapped as a config error.
					short emissionLow = short.Parse(value.Length == 0 ? "0" : value);

					value = wavelengthAreaNode["EmissionHigh"].InnerXml;
					short emissionHigh = short.Parse(value.Length == 0 ? "0" : value);

					MTBEmissionWavelengthArea wavelengthArea = new MTBEmissionWavelengthArea (emissionLow, emissionHigh);
					m_WavelengthAreas [i++] = wavelengthArea;
				}
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"EmissionFilter \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlEmissionFilter compareElement = (MTBCtrlEmissionFilter)toCompare; //little speed enhancement
				// Areas on one side only, or a different count (for example 2 against 3), is a
				// change without comparing the individual ranges.
				if (m_WavelengthAreas == null || compareElement.m_WavelengthAreas == null) m_ConfigurationHasChanged = m_WavelengthAreas != compareElement.m_WavelengthAreas;
				else if (m_WavelengthAreas.Length != compareElement.m_WavelengthAreas.Length) m_ConfigurationHasChanged = true;
				else
				{
					// Walks both arrays in step and stops at the first pair that compares unequal.
					for (int i = 0; i < m_WavelengthAreas.Length; i++)
					{
						if (m_WavelengthAreas [i] != compareElement.m_WavelengthAreas [i])
						{
							m_ConfigurationHasChanged = true;
							break;
						}
					}
				}
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBEmissionFilter Members

		/// <summary>
		/// Returns 0 when no Area nodes were loaded, so callers can loop on the count without a
		/// null check.
		/// </summary>
		public short GetWavelengthAreaCount()
		{
			if (m_WavelengthAreas == null) return 0;
			return (short)m_WavelengthAreas.Length;
		}

		public IMTBEmissionWavelengthArea GetWavelengthArea (short index)
		{
			if (m_WavelengthAreas == null) return null;
			// The index is not range-checked here: a value at or past the count throws
			// IndexOutOfRangeException, and a negative one does too.
			return m_WavelengthAreas [index];
		}

		#endregion
	}

	/// <summary>
	/// Remotable value holding one beam splitter wavelength, with equality and hashing based solely
	/// on that number.
	/// </summary>
	public class MTBDichroicBeamSplitterWavelength : MarshalByRefObject, IMTBDichroicBeamSplitterWavelength
	{
		private short m_BeamSplitter;

		public MTBDichroicBeamSplitterWavelength (short beamSplitter)
		{
			m_BeamSplitter = beamSplitter;
		}

		/// <summary>
		/// The finalizer passes false, so a future Dispose override can tell finalization apart
		/// from an explicit Dispose call.
		/// </summary>
		~MTBDichroicBeamSplitterWavelength()
		{
			Dispose(false);
		}

		/// <summary>
		/// Handles null on the left: two nulls are equal, and a null left with a non-null right is
		/// not; otherwise Equals decides.
		/// </summary>
		public static bool operator == (MTBDichroicBeamSplitterWavelength left, MTBDichroicBeamSplitterWavelength right)
		{
			if (Object.Equals (left, null))
			{
				if (Object.Equals (right, null))
					return true;
				else
					return false;
			}

			return left.Equals (right);
		}

		/// <summary>
		/// Mirror image of the == operator, so for any pair exactly one of == and != is true.
		/// </summary>
		public static bool operator != (MTBDichroicBeamSplitterWavelength left, MTBDichroicBeamSplitterWavelength right)
		{
			if (Object.Equals (left, null))
			{
				if (Object.Equals (right, null))
					return false;
				else
					return true;
			}

			return !left.Equals (right);
		}

		/// <summary>
		/// Overrides the lifetime service to ensure that the remote channel going along this remote object is lived forever
		/// </summary>
		[SecurityPermission(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// A null argument returns false; otherwise two instances are equal when their
		/// m_BeamSplitter values match, for example 500 and 500.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null) return false;

			// The direct cast expects the argument to be the same type.
			MTBDichroicBeamSplitterWavelength wavelength = (MTBDichroicBeamSplitterWavelength)obj;
			if (m_BeamSplitter == wavelength.m_BeamSplitter)
				return true;

			return false;
		}
		
		/// <summary>
		/// Returns the short value itself, so instances that are equal under Equals also get equal
		/// hash codes.
		/// </summary>
		public override int GetHashCode()
		{
			return m_BeamSplitter;
		}

		#region IMTBDichroicBeamSplitterWavelength Members

		public short BeamSplitter
		{
			get
			{
				return m_BeamSplitter;
			}
		}

		#endregion

		#region public function Dispose
		/// <summary>
		/// Wrapper methode for closing the class
		/// </summary>
		/// <remarks>
		/// Take a look at the link below. This is a sample for a "Dispose" implementation in C#.
		/// <seealso cref="http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconfinalizedispose.asp"/>
		/// </remarks>
		protected virtual void Dispose(
			bool disposing
			)
		{
		}
		#endregion

		#region IDisposable-Implementation
		/// <summary>
		/// Clean up resources used by instance.
		/// </summary>
		/// <remarks>
		/// Take a look at the link below. This is a sample for a "Dispose" implementation in C#.
		/// <seealso cref="http://msdn.microsoft.com/library/default.asp?url=/library/en-us/cpgenref/html/cpconfinalizedispose.asp"/>
		/// </remarks>
		public void Dispose
			(
			)
		{
			//Clean up the resources here
			Dispose(true);
			//Now suppress the finalization of the GC
			GC.SuppressFinalize(this);
		}
		#endregion
	}

	/// <summary>
	/// Changer element that lists the beam splitter wavelengths given by its Area child nodes.
	/// </summary>
	public class MTBCtrlDichroicBeamSplitter : MTBCtrlChangerElement, IMTBDichroicBeamSplitter
	{
		/// <summary>
		/// Null until at least one Area node is loaded.
		/// </summary>
		protected MTBDichroicBeamSplitterWavelength[] m_Wavelengths;
		
		public MTBCtrlDichroicBeamSplitter (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBDichroicBeamSplitter";
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlDichroicBeamSplitter"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				XmlNodeList wavelengthNodes = node.SelectNodes("Area");

				// With no Area nodes the array stays null, which the comparison below takes as
				// no wavelengths.
				if (wavelengthNodes.Count > 0) m_Wavelengths = new MTBDichroicBeamSplitterWavelength [wavelengthNodes.Count];
				int i = 0;
				string value;
				foreach (XmlNode wavelengthNode in wavelengthNodes)
				{
					value = wavelengthNode["Beamsplitter"].InnerXml;
					// The child element is read as "Beamsplitter" with a lowercase s; an empty
					// value gives 0, while a missing one throws and is wrapped.
					short beamSplitter = short.Parse(value.Length == 0 ? "0" : value);

					MTBDichroicBeamSplitterWavelength wavelength = new MTBDichroicBeamSplitterWavelength (beamSplitter);
					m_Wavelengths [i++] = wavelength;
				}
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"DichroicBeamSplitter \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlDichroicBeamSplitter compareElement = (MTBCtrlDichroicBeamSplitter)toCompare; //little speed enhancement
				// Wavelengths on one side only, or a different count, counts as a change.
				if (m_Wavelengths == null || compareElement.m_Wavelengths == null) m_ConfigurationHasChanged = m_Wavelengths != compareElement.m_Wavelengths;
				else if (m_Wavelengths.Length != compareElement.m_Wavelengths.Length) m_ConfigurationHasChanged = true;
				else
				{
					for (int i = 0; i < m_Wavelengths.Length; i++)
					{
						// Uses the value operator defined on MTBDichroicBeamSplitterWavelength, so
						// two separate objects that both hold 500 compare as equal.
						if (m_Wavelengths [i] != compareElement.m_Wavelengths [i])
						{
							m_ConfigurationHasChanged = true;
							break;
						}
					}
				}
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBDichroicBeamSplitter Members

		public short GetWavelengthCount()
		{
			// Returns 0 when nothing was loaded.
			if (m_Wavelengths == null) return 0;
			return (short)m_Wavelengths.Length;
		}

		public IMTBDichroicBeamSplitterWavelength GetWavelength (short index)
		{
			if (m_Wavelengths == null) return null;
			// The index is not checked, so an out-of-range value throws IndexOutOfRangeException.
			return m_Wavelengths [index];
		}

		#endregion
	}

	/// <summary>
	/// Changer element that carries an aperture diameter.
	/// </summary>
	public class MTBCtrlAperture : MTBCtrlChangerElement, IMTBAperture
	{
		protected double m_Diameter;
		public MTBCtrlAperture (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBAperture";
			// Kept when the Diameter element is empty.
			m_Diameter=0.0;
		}

		public override void InitFromXML (System.Xml.XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) return;
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.WriteLine("InitFromXML", "MTBCtrlAperture"); Trace.Indent(); }
			base.InitFromXML(node, toCompare);
			try
			{
				string value = node["Diameter"].InnerXml;
				if (value.Length != 0)
				{
					// Parsed with the invariant culture, so "2.5" means 2.5 on any machine locale.
					m_Diameter = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
				}
			}
			catch(Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileInitFailed, e, new object[]{"Aperture \"" + Name + "\""});
			}

			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				MTBCtrlAperture compareElement = (MTBCtrlAperture)toCompare; //little speed enhancement
				// Exact double comparison against the previously loaded diameter.
				if (m_Diameter != compareElement.m_Diameter) m_ConfigurationHasChanged = true;
			}
			if (Tracer.MTBTraceSwitch.TraceVerbose) { Trace.Unindent(); }
		}

		#region IMTBAperture Members

		public double Diameter
		{
			get
			{
				return m_Diameter;
			}
		}

		#endregion
	}

	/// <summary>
	/// Grid element that adds no XML loading of its own, so its line density comes only from the
	/// constructor default or the setter below.
	/// </summary>
	public class MTBCtrlApoTomeGrid : MTBCtrlChangerElement, IMTBApoTomeGrid
	{
		protected double m_LinesPerMM;

		public MTBCtrlApoTomeGrid (MTBCtrlChanger changer, int position): base (changer, position)
		{
			m_ElementType = "MTBApoTomeGrid";
			// Stays 0.0 until a caller assigns LinesPerMM.
			m_LinesPerMM=0.0;
		}

		#region IMTBApoTomeGrid Members

		public double LinesPerMM
		{
			get
			{
				return m_LinesPerMM;
			}
			set
			{
				m_LinesPerMM = value;
			}
		}

		#endregion
	}
}
