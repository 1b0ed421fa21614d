/*
 * Holds reflector filter data read from the XML configuration. InitFromXML fills the names, a
 * feature byte and one wavelength area per Area element, then builds the display name. When an
 * earlier reflector object is passed in, its areas are compared position by position using the
 * value equality defined on the area class, and any difference sets the configuration-changed
 * flag. Clients read the areas remotely through GetWavelengthAreaCount and GetWavelengthArea.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Summary description for MTBReflectorWavelengthArea.
    /// </summary>
    public class MTBReflectorWavelengthArea : MarshalByRefObject,
        ZENLELIO.MTB.Api.IMTBReflectorWavelengthArea
    {
        /// <summary>
        /// The five values are fixed in the constructor and have no setters, so an area never
        /// changes after InitFromXML creates it, and its hash code stays stable.
        /// </summary>
        private short m_ExcitationLow = 0;
        private short m_ExcitationHigh = 0;
        private short m_BeamSplitter = 0;
        private short m_EmissionLow = 0;
        private short m_EmissionHigh = 0;

        public MTBReflectorWavelengthArea(short excitationLow, short excitationHigh, short beamSplitter, short emissionLow, short emissionHigh )
        {
			m_ExcitationLow     = excitationLow;
			m_ExcitationHigh	= excitationHigh;
			m_BeamSplitter		= beamSplitter;
			m_EmissionLow		= emissionLow;
			m_EmissionHigh		= emissionHigh;
        }

		~MTBReflectorWavelengthArea() 
		{
			Dispose(false);
		}

		/// <summary>
		/// Null tests go through Object.Equals rather than == so the operator does not call itself.
		/// Two nulls are equal, and null against an object is not; otherwise the field-wise Equals
		/// decides.
		/// </summary>
		public static bool operator == (MTBReflectorWavelengthArea left, MTBReflectorWavelengthArea right)
		{
            if (Object.Equals(left, null))
				if (Object.Equals(right, null))
					return true;
				else
					return false;
			else
                return left.Equals(right);
		}

		/// <summary>
		/// Mirrors operator == exactly. InitFromXML uses this operator to detect changed areas.
		/// </summary>
		public static bool operator != (MTBReflectorWavelengthArea left, MTBReflectorWavelengthArea right)
		{
			if (Object.Equals(left, null))
				if (Object.Equals(right, null))
					return false;
				else
					return true;
			else
                return !left.Equals(right);
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, 
			Flags=System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService() 
		{
			// Returning null gives the remoting lease no expiry, so a client proxy to an area
			// stays valid for as long as the server runs.
			return null;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			MTBReflectorWavelengthArea other = (MTBReflectorWavelengthArea) obj;
			// Two areas are equal only when all five values match. Identity is not compared, so
			// areas read from two separate XML loads compare as equal when their numbers agree.
			if (m_ExcitationLow == other.m_ExcitationLow &&
				m_ExcitationHigh == other.m_ExcitationHigh &&
				m_BeamSplitter == other.m_BeamSplitter &&
				m_EmissionLow == other.m_EmissionLow &&
				m_EmissionHigh == other.m_EmissionHigh)
				return true;
			else
				return false;
		}

		public override int GetHashCode()
		{
			// The XOR keeps equal areas on equal hashes; for example, the values 1, 2, 0, 0, 0
			// give 1 ^ 2 = 3.
			return m_ExcitationLow ^ m_ExcitationHigh ^ m_BeamSplitter ^ m_EmissionLow ^ m_EmissionHigh;
		}


        // member access methods
        //
        public short ExcitationLow
        {
            get { return m_ExcitationLow; }
        }

        public short ExcitationHigh
        {
            get { return m_ExcitationHigh; }
        }

        public short BeamSplitter
        {
            get { return m_BeamSplitter; }
        }

        public short EmissionLow
        {
            get { return m_EmissionLow; }
        }

        public short EmissionHigh
        {
            get { return m_EmissionHigh; }
        }

        protected virtual void Dispose(bool disposing)
		{
		}

		public void Dispose()
		{
			// Standard dispose pattern: after Dispose(true) has run, SuppressFinalize stops the
			// finalizer from calling Dispose(false) later.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
    }

    /// <summary>
    /// A changer position that holds a reflector. Its names, feature byte and wavelength areas come
    /// from the module XML.
    /// </summary>
    public class MTBCtrlReflector : MTBCtrlChangerElement,
        ZENLELIO.MTB.Api.IMTBReflector
    {
        #region Ctor & Init
        public MTBCtrlReflector(MTBCtrlChanger changer, int position)
          : base(changer, position)
        {
            // The names start empty rather than null, so BuildName can test m_ShortName1.Length
            // before any XML has been read.
            m_ElementType = "MTBReflector";
            m_ShortName1 = string.Empty;
            m_LongName = string.Empty;
        }

        /// <summary>
        /// Short name of the reflector
        /// </summary>
        protected string m_ShortName1;
        /// <summary>
        /// Long name (descriptive name) of the reflector
        /// </summary>
        protected string m_LongName;
        /// <summary>
        /// Miscellaneous main features of the reflector
        /// </summary>
        protected byte m_Features;
        /// <summary>
        /// Array of objectives reflector's wavelength areas
        /// </summary>
        protected MTBReflectorWavelengthArea[] m_WavelengthAreas;
        #endregion

        #region Access methods
        public string LongName
        {
            get { return m_LongName; }
            set { m_LongName = value; }
        }

        public string BuildName()
        {
		    // m_sName changes only when a short name exists; otherwise whatever name was set
		    // before is returned. The else belongs to the StartsWith test, so names starting with
		    // "User." take the long name alone.
		    if (m_ShortName1.Length > 0)
			    if (m_UniqueName.StartsWith("User."))
				    m_sName = m_LongName;
			    else
                    {
                        bool bHelicoid = (m_Features & 0x01) == 0x01;
                        // Bit 0 of the features byte inserts " HE ". For example, short name "A",
                        // long name "B" and Features 3 give "A HE B", while Features 2 gives "A
                        // B".
                        m_sName = m_ShortName1 + (bHelicoid ? " HE " : " ") + m_LongName;
                    }
            return m_sName;
        }
        #endregion

        #region Read XML configuration
        /// <summary>
        /// Process reflector details of the module xml file and
        /// add those detail to given reflector object.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // The early return comes before Trace.Indent, so a null node leaves the trace
            // indentation unchanged.
            if (node == null)
                return;

            if (ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                System.Diagnostics.Trace.WriteLine("InitFromXML", "MTBCtrlReflector");
                System.Diagnostics.Trace.Indent();
            }
            // The base settings are read before the reflector fields and outside the try, so
            // exceptions from the base call are not wrapped in the ConfigInvalid error below.
            base.InitFromXML(node, toCompare);
            try
            {
                XmlNode child = node["ShortName1"];
                if (child != null)
                    m_ShortName1 = child.InnerXml;

                child = node["LongName"];
                if (child != null)
                    m_LongName = child.InnerXml;

                child = node["Features"];
                // A value that is not a number from 0 to 255 makes byte.Parse throw, and that
                // error is rethrown below as ConfigInvalid.
                if (child != null)
                    m_Features = byte.Parse(child.InnerXml);

                // The name is built before the areas are parsed, so Name already holds the
                // reflector's own name when the catch below quotes it.
                BuildName();

                XmlNodeList children = node.SelectNodes("Area");
                // With no Area elements m_WavelengthAreas stays as it was, which is null on a new
                // object, and the comparison below takes it as no areas.
                short exlo, exhi, bs, emlo, emhi;
                if (children.Count > 0)
                    m_WavelengthAreas = new MTBReflectorWavelengthArea[children.Count];
                int i = 0;
                string sVal;
                foreach (XmlNode nodeArea in children)
                {
                    // Element lookup is case-sensitive, and the XML must spell "Beamsplitter" with
                    // a lower-case s. A missing element gives null and a NullReferenceException,
                    // and text that is not a valid short makes Parse throw; both end as
                    // ConfigInvalid. Empty text is read as 0 because short.Parse("") would throw.
                    sVal = nodeArea["ExcitationLow"].InnerXml;
                    exlo = short.Parse(sVal.Length == 0 ? "0" : sVal);

                    sVal = nodeArea["ExcitationHigh"].InnerXml;
                    exhi = short.Parse(sVal.Length == 0 ? "0" : sVal);

                    sVal = nodeArea["Beamsplitter"].InnerXml;
                    bs = short.Parse(sVal.Length == 0 ? "0" : sVal);

                    sVal = nodeArea["EmissionLow"].InnerXml;
                    emlo = short.Parse(sVal.Length == 0 ? "0" : sVal);

                    sVal = nodeArea["EmissionHigh"].InnerXml;
                    emhi = short.Parse(sVal.Length == 0 ? "0" : sVal);

                    m_WavelengthAreas[i++] = new MTBReflectorWavelengthArea(exlo, exhi, bs, emlo, emhi);
                }
            }
            catch (Exception exc)
            {
                // Every parse failure becomes one MTBException with code ConfigInvalid, which
                // names the reflector and keeps the original exception as the inner one.
                throw new Api.MTBException(MTBResource.Instance.GetResString("errConfigFile"), Api.MTBExceptionCode.ConfigInvalid, exc, "Reflector \"" + Name + "\"");
            }
            // This part runs only after a successful parse, because the catch always throws.
            // The comparison happens only when an earlier object is supplied and no change has
            // been flagged yet, and the cast requires that object to be a reflector.
            if (toCompare != null && !m_ConfigurationHasChanged)
            {
                MTBCtrlReflector reflectorCtrl = (MTBCtrlReflector)toCompare;
                // Areas on one side only, or for example 2 areas against 3, marks a change at
                // once. With equal counts, areas are compared pairwise by value, and the first
                // mismatch sets the flag and ends the loop.
                if (m_WavelengthAreas == null || reflectorCtrl.m_WavelengthAreas == null)
                    m_ConfigurationHasChanged = m_WavelengthAreas != reflectorCtrl.m_WavelengthAreas;
                else if (m_WavelengthAreas.Length != reflectorCtrl.m_WavelengthAreas.Length)
                    m_ConfigurationHasChanged = true;
                else
                {
                    for (int index = 0; index < m_WavelengthAreas.Length; index++)
                        if (m_WavelengthAreas[index] != reflectorCtrl.m_WavelengthAreas[index])
                        {
                            m_ConfigurationHasChanged = true;
                            break;
                        }
                }
            }
            if (ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                System.Diagnostics.Trace.Unindent();
            }
        }
        #endregion

        #region IMTBReflector Members

        public short GetWavelengthAreaCount()
        {
            // A reflector whose XML had no Area elements reports 0 rather than failing.
            if (m_WavelengthAreas == null)
                return 0;
            return (short)m_WavelengthAreas.Length;
        }

        public ZENLELIO.MTB.Api.IMTBReflectorWavelengthArea GetWavelengthArea(short index)
        {
            if (m_WavelengthAreas == null)
                return null;
            // The index is not range-checked here, so a value outside 0 to count-1 throws
            // IndexOutOfRangeException from the array.
            return m_WavelengthAreas[index];
        }

        #endregion
    }
}
