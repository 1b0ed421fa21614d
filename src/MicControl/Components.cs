using System;
using System.Xml;
using System.Xml.XPath;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    ///		MTBCtrlObjective.
    ///		<para>This class inherits from:
    ///		<list type="">
    ///		<item>MTBCtrlChangerElement</item>
    ///		</list>
    ///		This class implements the COM-interface:
    ///		<list type="">
    ///		<item>IMTBObjective</item>
    ///		</list>
    ///		</para>
    ///		<para>See also: <see cref="MTBCtrlChanger"/>, <see cref="MTBCtrlChangerElement"/>
    ///		</para>
    ///	</summary>
    ////****************************************************************************
    public class MTBCtrlObjective : MTBCtrlChangerElement, IMTBObjective
    {
        /// <summary>
        /// Defines the member variables
        /// </summary>
        protected double m_Magnification;
        protected double m_Aperture;
        protected MTBObjectiveImmersionTypes m_ImmersionType;
        protected MTBContrastTypes m_ContrastMethod;
        protected double m_WorkingDistance;
        protected MTBObjectiveFeatures m_Features;

        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="changer">The changer holding this objective.
        /// </param>
        /// <param name="position">The position of the objective in the changer.
        /// </param>
        //##ModelId=404CDC7E0273
        public MTBCtrlObjective(MTBCtrlChanger changer,
            int position)
            : base(changer, position)
        {
            m_ElementType = "MTBObjective";
            m_ImmersionType = MTBObjectiveImmersionTypes.Unknown;
            m_ContrastMethod = MTBContrastTypes.TransmittedUnknown;
            m_Features = MTBObjectiveFeatures.Nothing;
        }

        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="source">The objective to copy from.</param>
        /// <param name="changer">The changer holding this objective.
        /// </param>
        /// <param name="position">The position of the objective in the changer.
        /// </param>
        //##ModelId=404CDC8200AA
        public MTBCtrlObjective(MTBCtrlChanger changer,
            int position,
            MTBCtrlObjective source)
            : base(changer, position, source)
        {
            // The copy takes every objective field from source, so a field added to this class
            // must also be copied here or a copied objective loses it.
            m_Magnification = source.m_Magnification;
            m_Aperture = source.m_Aperture;
            m_ImmersionType = source.m_ImmersionType;
            m_ContrastMethod = source.m_ContrastMethod;
            m_WorkingDistance = source.m_WorkingDistance;
            m_Features = source.m_Features;
        }

        /// <summary>
        /// Initialize from the XML source.
        /// </summary>
        /// <param name="node">The XML node with the objective parameters.</param>
        //##ModelId=404CDC820290
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
                return;
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("InitFromXML", "MTBCtrlObjective");
                Trace.Indent();
            }

            base.InitFromXML(node, toCompare);

            try
            {
                // Each element is required; a missing one makes the indexer return null, and the
                // resulting NullReferenceException is wrapped as invalid configuration data like a
                // parse error.
                string str = node["Magnification"].InnerXml;
                m_Magnification = double.Parse(str, CultureInfo.InvariantCulture);

                str = node["Aperture"].InnerXml;
                m_Aperture = double.Parse(str, CultureInfo.InvariantCulture);

                str = node["Immersion"].InnerXml;
                // Trailing spaces and commas are trimmed before Enum.Parse, and an empty value
                // keeps the default Unknown instead of failing.
                str = str.TrimEnd(' ', ',');
                if (str.Length != 0)
                    m_ImmersionType = (MTBObjectiveImmersionTypes)Enum.Parse(typeof(MTBObjectiveImmersionTypes), str, true);

                str = node["Contrast"].InnerXml;
                str = str.TrimEnd(' ', ',');
                // An empty Contrast element keeps the TransmittedUnknown default set in the
                // constructor.
                if (str.Length != 0)
                    m_ContrastMethod = (MTBContrastTypes)Enum.Parse(typeof(MTBContrastTypes), str, true);

                str = node["WorkingDistance"].InnerXml;
                // An empty WorkingDistance element is stored as -1.0.
                if (str.Length == 0)
                    str = "-1.0";
                m_WorkingDistance = double.Parse(str, CultureInfo.InvariantCulture);

                str = node["Features"].InnerXml;
                str = str.TrimEnd(' ', ',');
                // An empty Features value parses as Nothing; a comma-separated list parses as
                // combined flags when the enum is a flags type.
                if (str.Length == 0)
                    str = "Nothing";
                m_Features = (MTBObjectiveFeatures)Enum.Parse(typeof(MTBObjectiveFeatures), str, true);
            }
            catch (Exception e)
            {
                // All parse failures surface as one configuration error naming the objective, with
                // the original exception attached as the inner exception.
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.CTRL_InvalidConfigFileData,
                    e, "Objective \"" + Name + "\"");
            }
            // The comparison runs only when an earlier instance is given and no base class or
            // earlier step has already flagged a change; once set, the flag is never cleared here.
            if ((toCompare != null) && !m_ConfigurationHasChanged)
            {
                MTBCtrlObjective Objective = (MTBCtrlObjective)toCompare;
                if (m_Magnification != Objective.m_Magnification ||
                    m_Aperture != Objective.m_Aperture ||
                    m_ImmersionType != Objective.m_ImmersionType ||
                    m_ContrastMethod != Objective.m_ContrastMethod ||
                    m_WorkingDistance != Objective.m_WorkingDistance ||
                    m_Features != Objective.m_Features)
                    m_ConfigurationHasChanged = true;
            }

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
        }

        /// <summary>
        /// Gets imersion type.
        /// </summary>
        /// <value><para>type: <see cref="MTBObjectiveImmersionTypes"/>
        /// </para></value>
        //##ModelId=417B1CAC0312
        public MTBObjectiveImmersionTypes ImmersionType
        {
            get
            {
                return m_ImmersionType;
            }
        }

        /// <summary>
        /// Gets objective aperture.
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417B1CE70196
        public double Aperture
        {
            get
            {
                return m_Aperture;
            }
        }

        /// <summary>
        /// Gets the contrast method.
        /// </summary>
        /// <value><para>type: <see cref="MTBContrastTypes"/>
        /// </para></value>
        //##ModelId=417B1D090060
        public MTBContrastTypes ContrastMethod
        {
            get
            {
                return m_ContrastMethod;
            }
        }

        /// <summary>
        /// Gets the magnification of the objective.
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417B1D420213
        public double Magnification
        {
            get
            {
                return m_Magnification;
            }
        }

        /// <summary>
        /// Gets the working distance.
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417B1D7802FF
        public double WorkingDistance
        {
            get
            {
                return m_WorkingDistance;
            }
        }

        /// <summary>
        /// Gets the features.
        /// </summary>
        /// <value><para>type: <see cref="MTBObjectiveFeatures"/>
        /// </para></value>
        //##ModelId=417B1DC60352
        public MTBObjectiveFeatures Features
        {
            get
            {
                return m_Features;
            }
        }

        /// <summary>
        /// Gets full objective information.
        /// </summary>
        /// <param name="magnification">Magnification</param>
        /// <param name="aperture">Aperture</param>
        /// <param name="immersionType">Immersion type</param>
        /// <param name="contrastMethod">Contrast method</param>
        /// <param name="workingDistance">Working distance</param>
        /// <param name="features">Objective features</param>
        //##ModelId=404CDF24032A
        public void GetInformations(out double magnification,
            out double aperture,
            out MTBObjectiveImmersionTypes immersionType,
            out MTBContrastTypes contrastMethod,
            out double workingDistance,
            out MTBObjectiveFeatures features)
        {
            magnification = m_Magnification;
            aperture = m_Aperture;
            immersionType = m_ImmersionType;
            contrastMethod = m_ContrastMethod;
            workingDistance = m_WorkingDistance;
            features = m_Features;
        }
    }

    /// <summary>
    /// Class for status byte handling according to the MTB CAN specification.
    /// </summary>
    /// <remarks>
    /// This class provides functionality to:
    /// - interpret status bytes
    /// - propagate status node messages
    /// - map chipstream indexying to status byte indexying (MTB CAN to Asic ))
    /// - keep track of status bits that should be published
    /// </remarks>
    public class MTBStatusBytes
    {

        short m_nBytes;
        byte[] m_Bytes;
        bool m_IsCan11;		//distinguishes between Can1 and Can2(CanS1)/3(CanS2) follower nodes
        Monitors[] m_Monitors;

        /// <summary>
        /// One entry per status bit; IsSet keeps the last value reported by IsToMonitor, and
        /// SleepIfStatusByteChanged is -1 while the bit is not enabled.
        /// </summary>
        private struct Monitors
        {
            public bool ToMonitor;
            public int NumOfClients;
            public MTBStatusMonitoringDelegate Monitor;
            public bool IsSet;
            public int SleepIfStatusByteChanged;
            public Monitors(bool toMonitor, MTBStatusMonitoringDelegate theMonitor)
            {
                ToMonitor = toMonitor;
                Monitor = theMonitor;
                NumOfClients = 0;
                IsSet = false;
                SleepIfStatusByteChanged = -1;
            }
        }

        /// <summary>
        /// Defaults to the CAN1 follower layout: 12 status bytes and one monitor slot per bit, so a
        /// slot index is byteNr * 8 + bitNr after mapping and must stay below 96.
        /// </summary>
        public MTBStatusBytes()
        {
            m_IsCan11 = true;
            m_nBytes = 12;
            m_Bytes = new byte[m_nBytes];
            m_Monitors = new Monitors[m_nBytes * 8];
        }

        /// <summary>
        /// Returns the number of status bytes.
        /// </summary>
        public short NumOfBytes { get { return m_nBytes; } }

        /// <summary>
        /// Sets/returns whether the status bytes are associated with a MTB CAN1 Follower Node.
        /// </summary>
        public bool IsCan11
        {
            get { return m_IsCan11; }
            set { m_IsCan11 = value; }
        }

        //converts indexing according to CAN spec into indexing of chipstream byte array 	
        /// <summary>
        /// Converts bit indexing according to the MTB status byte indexing (as specified in the CAN specification, referring to the MTB CAN1 Follower Node) into the indexing of the status byte array.
        /// </summary>
        /// <param name="byteNr">The row in the status byte array that corresponds to the appropriate byte in the status byte indexing.</param>
        /// <param name="bitNr">The column in the status byte array that corresponds to the appropriate byte in the status byte indexing.</param>
        void MapIx(ref short byteNr, ref short bitNr)
        {
            // For non-CAN1 nodes the indices are used unchanged, so bitNr must already be in 0..7
            // or the monitor index spills into the next byte's slots.
            if (!m_IsCan11)    //nothing to do
                return;
            // Bits 8..15 of a CAN-spec byte select a second row of the array and are folded back
            // to 0..7 below, so a caller may pass a 16-bit position within one spec byte.
            bool bHighHalf = (bitNr >= 8);
            // Only spec bytes 5..8 move to another row; every other byte number keeps its row and
            // only has bit 8..15 reduced to 0..7. Example: byte 7 bit 9 becomes row 3 bit 1, while
            // byte 7 bit 1 becomes row 1 bit 1.
            switch (byteNr)
            {
                case 5:
                    byteNr = (short)(1 + (bHighHalf ? 1 : 0));
                    break;
                case 6:
                    byteNr = (short)(3 + (bHighHalf ? 1 : 0));
                    break;
                case 7:
                    byteNr = (short)(1 + (bHighHalf ? 2 : 0));
                    break;
                case 8:
                    byteNr = (short)(2 + (bHighHalf ? 2 : 0));
                    break;
            }
            bitNr -= (short)(bHighHalf ? 8 : 0);
        }

        /// <summary>
        /// Sets status bytes from a byte array extracted form a status node message.
        /// </summary>
        /// <param name="firstByteIx">Indexing of the status byte array of leftmost byte of newBytes.</param>
        /// <param name="newBytes">Byte array extracted from a status node message.</param>
        public void SetBytes(short firstByteIx, byte[] newBytes)
        {
            short lIx;
            short lbIx;
            // With CAN1 and at least two bytes, newBytes[1] holds the high half (bits 8..15) of
            // the same spec byte and goes to its own mapped row, which is computed from the
            // unmapped firstByteIx kept in lIx.
            if (m_IsCan11 && (newBytes.Length > 1))
            {
                lIx = firstByteIx;
                lbIx = 0x0;
                // firstByteIx is remapped in place here, so the low byte written below lands on
                // the row for bits 0..7; for a single byte or a non-CAN1 node, only newBytes[0] is
                // stored at the index as given, and an empty array throws.
                MapIx(ref firstByteIx, ref lbIx);
                lbIx = 0x8;
                MapIx(ref lIx, ref lbIx);
                m_Bytes[lIx] = newBytes[1];
            }
            m_Bytes[firstByteIx] = newBytes[0];
        }

        /// <summary>
        /// Returns true if a bit (if CAN1 taking into account the mapping) in the status byte array is set.
        /// </summary>
        /// <param name="byteNumber">MTB status byte indexing according to the CAN specification taking into account the mapping for MTB CAN1 (5 => 0x1,0x2 ; 6 => 0x4,0x8; 7 => 0x2,0x16 ; 8 => 0x4,0x32)</param>
        /// <param name="bitNumber">MTB status bit indexing according to the CAN specification taking into account the mapping for MTB CAN1 (5 => 0x1,0x2 ; 6 => 0x4,0x8; 7 => 0x2,0x16 ; 8 => 0x4,0x32)</param>
        /// <returns>true if the bit is set</returns>
        private bool BitIsSet(short byteNumber, short bitNumber)
        {
            // Callers pass spec indices; if they were already mapped, mapping them again changes
            // the row for CAN1 byte numbers 5..8.
            MapIx(ref byteNumber, ref bitNumber);
            // Shifts the stored byte right and tests bit 0, so bitNumber must be 0..7 after
            // mapping.
            return ((m_Bytes[byteNumber] >> bitNumber) & 1) == 1;
        }

        /// <summary>
        /// Sets the monitoring flag and assignes a monitoring delegate to a status index
        /// </summary>
        /// <param name="monitorInfo">The information that is needed to monitor a status node message.</param>
        public void EnableMonitoring(MonitorInfo monitorInfo)
        {
            // monitorInfo is mapped through ref fields, which alters the caller's copy only if
            // MonitorInfo is a class; the same spec indices must be passed to Enable, Disable and
            // the client counters so they all reach one slot.
            MapIx(ref monitorInfo.ByteNumber, ref monitorInfo.BitNumber);
            m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].ToMonitor = true;
            m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].Monitor = monitorInfo.StatusMonitor;
            m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].SleepIfStatusByteChanged = monitorInfo.SleepIfStatusByteChanged;
        }

        public void DisableMonitoring(MonitorInfo monitorInfo)
        {
            MapIx(ref monitorInfo.ByteNumber, ref monitorInfo.BitNumber);
            // Disabling clears the slot regardless of NumOfClients, so the client count is the
            // caller's to check before calling this.
            m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].ToMonitor = false;
            m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].Monitor = null;
            m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].SleepIfStatusByteChanged = -1;
        }

        public int IncreaseNumOfClients(MonitorInfo monitorInfo)
        {
            MapIx(ref monitorInfo.ByteNumber, ref monitorInfo.BitNumber);
            // The counter is kept per mapped bit slot and is returned after the change, so a
            // caller can act on the first client (1) or the last one leaving (0).
            return ++m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].NumOfClients;
        }

        public int DecreaseNumOfClients(MonitorInfo monitorInfo)
        {
            MapIx(ref monitorInfo.ByteNumber, ref monitorInfo.BitNumber);
            // Nothing stops the count going below zero if decrements outnumber increments.
            return --m_Monitors[monitorInfo.ByteNumber * 8 + monitorInfo.BitNumber].NumOfClients;
        }

        /// <summary>
        /// Return whether at least one status byte bit that refers to a certain byte number is set.
        /// </summary>
        /// <param name="byteNumber">The byte number within the status byte array that is check to determine whether it is set.</param>
        /// <returns>If byteNumber lays within [5,8], true is returned is at least one of the bits corresponding to the status byte index (e.g., 5 => 0x1 and 0x2 ; 6 => 0x4 and 0x8;  7 => 0x2 and 0x16 ; 8 => 0x4 and 0x32) is set. If byteNumber lays outside [5,8], true is returned is at least one of the bits of bits corresponding to byteNumber is set.</returns>
        public bool ByteIsRequested(short byteNumber)
        {

            short bNum = byteNumber;
            short bIx = 0;
            // A CAN1 spec byte 5..8 spans two rows, one for bits 0..7 and one for bits 8..15; both
            // rows are scanned and true is returned if any bit in either is monitored.
            if (m_IsCan11 && (byteNumber >= 5) && (byteNumber <= 8))
            {
                for (int i = 0; i < 2; i++)
                {
                    MapIx(ref bNum, ref bIx);
                    for (int j = bNum * 8; j < bNum * 8 + 8; j++)
                        if (m_Monitors[j].ToMonitor) return true;
                    // bNum was mapped in place, so it is reset to the spec byte number before
                    // mapping it again with bIx = 8 for the high half.
                    bNum = byteNumber;
                    bIx += 8;
                }
            }
            else
            {
                // Outside 5..8 on CAN1, or for any byte on other nodes, the number maps to one row
                // and its eight bits are checked.
                MapIx(ref bNum, ref bIx);
                for (int j = bNum * 8; j < bNum * 8 + 8; j++)
                    if (m_Monitors[j].ToMonitor) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns whether a status index is monitored and if so the associated delegate and the current and last status bit, i.e., value.
        /// </summary>
        /// <param name="byteNumber">The status byte index (MTB CAN indexing 0..7) that results form the status message/DLL status notification.</param>
        /// <param name="bitNumber">The status bit index (MTB CAN indexing 0..7) that results form the status message/DLL status notification.</param>
        /// <param name="isSet">The current status bit that is retrieved from an MTB Follower Node.</param>
        /// <param name="wasSet">The previous status bit that was retrieved from an MTB Follower Node.</param>
        /// <param name="monitor">The deledate that should be asynchronously called if ready and after sleeptIfStatusByteChanged  milliseconds.</param>
        /// <param name="sleepIfStatusByteChanged">See <paramref name="monitor" />.</param>
        /// <returns>true if the given status index is announced to be monitored</returns>
        public bool IsToMonitor(short byteNumber, short bitNumber, out bool isSet, out bool wasSet, out MTBStatusMonitoringDelegate monitor, out int sleepIfStatusByteChanged)
        {
            // The mapped indices are then passed to BitIsSet, which maps them a second time.
            MapIx(ref byteNumber, ref bitNumber);
            if (m_Monitors[byteNumber * 8 + bitNumber].ToMonitor)
            {
                monitor = m_Monitors[byteNumber * 8 + bitNumber].Monitor;
                isSet = BitIsSet(byteNumber, bitNumber);
                // The previous value is read before it is replaced by the current one, so a caller
                // can detect an edge by comparing isSet with wasSet; each call moves the stored
                // state forward.
                wasSet = m_Monitors[byteNumber * 8 + bitNumber].IsSet;
                m_Monitors[byteNumber * 8 + bitNumber].IsSet = isSet;
                sleepIfStatusByteChanged = m_Monitors[byteNumber * 8 + bitNumber].SleepIfStatusByteChanged;
                return true;
            }
            else
            {
                // Unmonitored slots report -1 for the sleep time, the same value a Monitors slot
                // holds before EnableMonitoring.
                monitor = null;
                isSet = false;
                wasSet = false;
                sleepIfStatusByteChanged = -1;
                return false;
            }
        }
    }

    /// <summary>
    ///		MTBCtrlObject.
    ///		<para>This class inherits from:
    ///		<list type="">
    ///		<item>MTBCtrlComponent</item>
    ///		</list>
    ///		This class implements the COM-interface:
    ///		<list type="">
    ///		<item>IMTBObject</item>
    ///		</list>
    ///		</para>
    ///		<para></para>
    ///	</summary>
    ////****************************************************************************
    public class MTBCtrlObject : MTBCtrlComponent, IMTBObject
    {
        /// <summary>
        /// Constructor with parameters.
        /// </summary>
        /// <param name="device">The device holding this component.</param>
        //##ModelId=404CDDD400AA
        public MTBCtrlObject(MTBCtrlDevice device)
            : base(device)
        {
        }


        /// <summary>
        /// Finish initialization after configuration is loaded.
        /// </summary>
        /// <returns>true if the initialization succeeded
        /// </returns>
        //##ModelId=404CDDE10232
        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
                return false;

            // initial object magnification must be 1
            UpdateTotalMagnification(new MagnificationParameters(1.0, -1.0, 1.0, 1.0, null));
            return true;
        }
    }

    /// <summary>
    ///		MTBCtrlPort.
    ///		<para>This class inherits from:
    ///		<list type="">
    ///		<item>MTBCtrlComponent</item>
    ///		</list>
    ///		This class implements the COM-interface:
    ///		<list type="">
    ///		<item>IMTBPort</item>
    ///		</list>
    ///		</para>
    ///		<para></para>
    ///	</summary>
    ////****************************************************************************
    //##ModelId=404CDDFD01F5
    public class MTBCtrlPort : MTBCtrlComponent, IMTBPort
    {
        //##ModelId=404CDDFD038D
        public MTBCtrlPort(MTBCtrlDevice device)
            : base(device)
        {
        }
    }

    /// <summary>
    ///		MTBCtrlMagnificationPort.
    ///		<para>This class inherits from:
    ///		<list type="">
    ///		<item>MTBCtrlPort</item>
    ///		</list>
    ///		This class implements the COM-interface:
    ///		<list type="">
    ///		<item>IMTBMagnificationPort</item>
    ///		</list>
    ///		</para>
    ///		<para></para>
    ///	</summary>
    ////****************************************************************************
    //##ModelId=404CDDFE0396
    public class MTBCtrlMagnificationPort : MTBCtrlPort, IMTBMagnificationPort
    {
        /// <summary>
        /// Defines a member variable for Magnification
        /// </summary>
        protected double m_Magnification;

        private MTBPortTotalMagnificationChangedHandler m_TotalMagnificationChangedHandler;

        //##ModelId=417BD15C0128
        public MTBCtrlMagnificationPort(MTBCtrlDevice device)
            : base(device)
        {
            m_Magnification = 1.0;
        }

        /// <summary>
        /// Raises the MTBTotalMagnificationChangedEvent event.
        /// </summary>
        /// <param name="magnification">
        /// The current magnification.
        /// </param>
        //##ModelId=417A27AA0092	
        protected void OnMTBTotalMagnificationChanged(double magnification)
        {
            // Nothing is raised when the value has not changed; this relies on TotalMagnification
            // not yet being updated, so UpdateTotalMagnification must call this before storing the
            // new value.
            if (magnification == m_MagnificationParameters.TotalMagnification)
                return;

            if (m_TotalMagnificationChangedHandler != null)
            {
                // Each subscriber is invoked on its own so that one failing delegate is removed
                // without stopping delivery to the others.
                foreach (MTBPortTotalMagnificationChangedHandler h in m_TotalMagnificationChangedHandler.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, h, magnification);
                    }
                    catch (Exception e)
                    {
                        // Removal inside the loop is possible because GetInvocationList returned a
                        // snapshot.
                        m_TotalMagnificationChangedHandler -= h;
                        AsyncHelper.TraceEventException(e, m_TotalMagnificationChangedHandler);
                    }
                }
            }	//	if (m_TotalMagnificationChangedHandler != null)
        }

        /// <summary>
        /// Initialize from the XML source.
        /// </summary>
        /// <param name="node">The XML file content with all the parameters.</param>
        //##ModelId=404CDE5202A4
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
                return;
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("InitFromXML", "MTBCtrlMagnificationPort");
                Trace.Indent();
            }

            base.InitFromXML(node, toCompare);

            try
            {
                XmlNode magnificationNode = node["Magnification"];
                // workaround: new devices without Magification
                if (magnificationNode != null)
                {
                    m_Magnification = double.Parse(magnificationNode.InnerXml, CultureInfo.InvariantCulture);
                }
            }
            catch (Exception e)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.CTRL_InvalidConfigFileData,
                    e,
                    "MagnificationPort \"" + Name + "\"");
            }
            if ((toCompare != null) && !m_ConfigurationHasChanged)
            {
                MTBCtrlMagnificationPort magnPort = (MTBCtrlMagnificationPort)toCompare;
                if (m_Magnification != magnPort.m_Magnification)
                    m_ConfigurationHasChanged = true;
            }

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
        }

        /// <summary>
        /// Update the total magnification if it has changed within the DLL and its magnification depends from our value
        /// </summary>
        /// <param name="magnParams">Magnification parameters</param>
        //##ModelId=417CFEC902AA
        public override void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            // The incoming total is multiplied by this port's own factor, e.g. 20.0 * 1.25 = 25.0,
            // and that product is passed on to the base as the new total.
            double newTotalMagnification = magnParams.TotalMagnification * m_Magnification;
            // Raised before the stored total is overwritten, because the handler compares against
            // the old value to suppress repeats.
            OnMTBTotalMagnificationChanged(newTotalMagnification);
            m_MagnificationParameters.TotalMagnification = newTotalMagnification;
            // magnParams is changed in place, so after this call the caller's object holds the
            // total including this port's factor.
            magnParams.TotalMagnification = newTotalMagnification;
            base.UpdateTotalMagnification(magnParams);
        }

        /// <summary>
        /// Returns the current configured magnification.
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417BE2050380
        public double Magnification
        {
            get
            {
                return m_Magnification;
            }
        }

        /// <summary>
        /// Returns the current total magnification.
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417BE2220286
        public double TotalMagnification
        {
            get
            {
                return m_MagnificationParameters.TotalMagnification;
            }
        }

        /// <summary>
        /// "Registers" for the MTBTotalMagnificationChangedEvent.
        /// </summary>
        //##ModelId=417A2B3102C8
        public event MTBPortTotalMagnificationChangedHandler MTBTotalMagnificationChangedEvent
        {
            // Synchronized locks on the instance so that concurrent subscribe and unsubscribe
            // calls do not lose a delegate in the combine step.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_TotalMagnificationChangedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_TotalMagnificationChangedHandler -= value;
            }
        }
    }

    /// <summary>
    ///		MTBCtrlCameraAdapter.
    ///		<para>This class inherits from:
    ///		<list type="">
    ///		<item>MTBCtrlMagnificationPort</item>
    ///		</list>
    ///		This class implements the COM-interface:
    ///		<list type="">
    ///		<item>IMTBCameraAdapter</item>
    ///		</list>
    ///		</para>
    ///		<para></para>
    ///	</summary>
    ////****************************************************************************
    //##ModelId=404CDDFE03BB
    public class MTBCtrlCameraAdapter : MTBCtrlMagnificationPort, IMTBCameraAdapter
    {
        /// <summary>
        /// Defines a member variable for Camera ID
        /// </summary>
        private string m_CameraID;

        private MTBCameraAdapterCameraIDChangedHandler m_CameraIDChangedHandler;

        //##ModelId=417BD15A035F
        public MTBCtrlCameraAdapter(MTBCtrlDevice device)
            : base(device)
        {
            m_CameraID = string.Empty;
        }

        /// <summary>
        /// Raises the MTBCameraIDChangedEvent event.
        /// </summary>
        /// <param name="cameraID">The new camera ID.</param>
        //##ModelId=417D20DA03A6
        protected void OnMTBCameraIDChanged(string cameraID)
        {
            // Compared against the currently stored ID; InitFromXML calls this on the earlier
            // instance before assigning the new ID to it.
            if (cameraID == m_CameraID)
                return;
            if (m_CameraIDChangedHandler != null)
            {
                foreach (MTBCameraAdapterCameraIDChangedHandler h in m_CameraIDChangedHandler.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, h, cameraID);
                    }
                    catch (Exception e)
                    {
                        m_CameraIDChangedHandler -= h;
                        AsyncHelper.TraceEventException(e, m_CameraIDChangedHandler);
                    }
                }	//	foreach (MTBCameraIDChangedHandler h in handlers.GetInvocationList())
            }	//	if (m_CameraIDChangedHandler != null)
        }

        /// <summary>
        /// Initialize from the XML source.
        /// </summary>
        /// <param name="node">The XML node with the camera adapter parameters.</param>
        //##ModelId=404CE5D3007D
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
                return;
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("InitFromXML", "MTBCtrlCameraAdapter");
                Trace.Indent();
            }

            base.InitFromXML(node, toCompare);

            try
            {
                XmlNode cameraIdNode = node.SelectSingleNode("Camera/CameraId");
                // workaround: new devices without Camera-ID
                if (cameraIdNode != null)
                {
                    m_CameraID = cameraIdNode.InnerXml;
                }
            }
            catch (Exception e)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.CTRL_InvalidConfigFileData,
                    e, "CameraAdapter \"" + Name + "\"");
            }
            // A changed camera ID does not mark the configuration as changed; it is pushed into
            // the earlier instance and announced to that instance's subscribers instead.
            if (toCompare != null && !m_ConfigurationHasChanged)
            {
                MTBCtrlCameraAdapter CamAdapter = (MTBCtrlCameraAdapter)toCompare;
                if (m_CameraID != CamAdapter.m_CameraID)
                {
                    // The event is raised before the assignment so that the equality check in
                    // OnMTBCameraIDChanged sees the old ID.
                    CamAdapter.OnMTBCameraIDChanged(m_CameraID);
                    CamAdapter.m_CameraID = m_CameraID;
                }
            }

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
        }

        /// <summary>
        /// Returns the current camera ID.
        /// </summary>
        /// <value><para>type: string
        /// </para></value>
        //##ModelId=417D20F5036D
        public string CameraID
        {
            get
            {
                return m_CameraID;
            }
        }

        /// <summary>
        /// Defines the API event and its entry methods.  Allows that objects can "subscribe" MTBCameraIDChangedEvents
        /// </summary>
        //##ModelId=417D20F903BE
        public event MTBCameraAdapterCameraIDChangedHandler MTBCameraIDChangedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_CameraIDChangedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_CameraIDChangedHandler -= value;
            }
        }
    }

    /// <summary>
    ///		MTBCtrlEyepiece.
    ///		<para>This class inherits from:
    ///		<list type="">
    ///		<item>MTBCtrlMagnificationPort</item>
    ///		</list>
    ///		This class implements the COM-interface:
    ///		<list type="">
    ///		<item>IMTBEyepiece</item>
    ///		</list>
    ///		</para>
    ///		<para></para>
    ///	</summary>
    ////****************************************************************************
    //##ModelId=404CDDFE0242
    public class MTBCtrlEyepiece : MTBCtrlMagnificationPort, IMTBEyepiece
    {
        /// <summary>
        /// Defines member variables for Field Of View etc...
        /// </summary>
        protected double m_FieldOfView;
        protected double m_TotalFieldOfView;
        protected double m_DepthOfField;

        private MTBPortTotalFieldOfViewChangedHandler m_TotalFieldOfViewChangedHandler;
        private MTBPortDepthOfFieldChangedHandler m_DepthOfFieldChangedHandler;

        //##ModelId=417BD15700C7
        public MTBCtrlEyepiece(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// fires MTBTotalFieldOfView to all clients
        /// </summary>
        /// <param name="fieldOfView">The current field of view</param>
        //##ModelId=417A1C990194
        protected void OnMTBTotalFieldOfViewChanged(double fieldOfView)
        {
            if (fieldOfView == m_TotalFieldOfView)
                return;
            if (m_TotalFieldOfViewChangedHandler != null)
            {
                foreach (MTBPortTotalFieldOfViewChangedHandler h in m_TotalFieldOfViewChangedHandler.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, h, fieldOfView);
                    }
                    catch (Exception e)
                    {
                        m_TotalFieldOfViewChangedHandler -= h;
                        AsyncHelper.TraceEventException(e, m_TotalFieldOfViewChangedHandler);
                    }
                }	//	foreach (MTBTotalFieldOfViewChangedHandler h in handlers.GetInvocationList())
            }	//	if (m_TotalFieldOfViewChangedHandler != null)
        }
        //##ModelId=417A1CC90120
        protected void OnMTBDepthOfFieldChanged(double depthOfField)
        {
            if (depthOfField == m_DepthOfField)
                return;
            if (m_DepthOfFieldChangedHandler != null)
            {
                foreach (MTBPortDepthOfFieldChangedHandler h in m_DepthOfFieldChangedHandler.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, h, depthOfField);
                    }
                    catch (Exception e)
                    {
                        m_DepthOfFieldChangedHandler -= h;
                        AsyncHelper.TraceEventException(e, m_DepthOfFieldChangedHandler);
                    }
                }	//	foreach (MTBDepthOfFieldChangedHandler h in handlers.GetInvocationList())
            }	//	if (m_DepthOfFieldChangedHandler != null)
        }

        /// <summary>
        /// Initialize from the XML source.
        /// </summary>
        /// <param name="node">The XML node with the eyepiece parameters.</param>
        //##ModelId=404CE0C30344
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
                return;
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("InitFromXML", "MTBCtrlEyepiece");
                Trace.Indent();
            }

            base.InitFromXML(node, toCompare);

            try
            {
                // FieldOfView is required, unlike Magnification in the base; a missing element
                // fails as invalid configuration data.
                string str = node["FieldOfView"].InnerXml;
                m_FieldOfView = double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.CTRL_InvalidConfigFileData,
                    e, "Eyepiece \"" + Name + "\"");
            }
            if ((toCompare != null) && !m_ConfigurationHasChanged)
            {
                MTBCtrlEyepiece Eyepiece = (MTBCtrlEyepiece)toCompare;
                if (m_FieldOfView != Eyepiece.m_FieldOfView)
                    m_ConfigurationHasChanged = true;
            }

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
        }

        /// <summary>
        /// Updates total magnification, total field of view and depth of field.
        /// </summary>
        /// <param name="magnParams">Magnification parameters</param>
        //##ModelId=417CFE880064
        public override void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            // The base multiplies in the eyepiece factor first, so the field of view and depth of
            // field below use the total that includes this eyepiece.
            base.UpdateTotalMagnification(magnParams);
            // The field of view is divided by the total magnification, e.g. 22 / 100 = 0.22; with
            // a total of 0 the division yields infinity instead of throwing.
            double newFieldOfView = m_FieldOfView / magnParams.TotalMagnification;
            // Each change event is raised before its field is assigned, because the handler
            // suppresses a value equal to the stored one.
            OnMTBTotalFieldOfViewChanged(newFieldOfView);
            m_TotalFieldOfView = newFieldOfView;
            double newDepthOfField = 0.0;
            // A non-positive aperture, such as the -1.0 passed in by MTBCtrlObject, gives a depth
            // of field of 0.
            if (magnParams.NumericalAperture > 0.0)
            {
                // Example: NA 0.5 and total 100 gives 1000/(7*0.5*100) + 0.546/(2*0.25) = 2.857 +
                // 1.092, about 3.95.
                newDepthOfField = 1000.0 / (7.0 * magnParams.NumericalAperture * m_MagnificationParameters.TotalMagnification) + 0.546 / (2.0 * magnParams.NumericalAperture * magnParams.NumericalAperture);
            }
            OnMTBDepthOfFieldChanged(newDepthOfField);
            m_DepthOfField = newDepthOfField;
        }

        /// <summary>
        /// gets the current field of view
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417A1BB80033
        public double FieldOfView
        {
            get
            {
                return m_FieldOfView;
            }
        }

        /// <summary>
        /// gets the current total field of view
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417A1BDB01C5
        public double TotalFieldOfView
        {
            get
            {
                return m_TotalFieldOfView;
            }
        }

        /// <summary>
        /// gets the current depth of field
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417A1CA00176
        public double DepthOfField
        {
            get
            {
                return m_DepthOfField;
            }
        }

        /// <summary>
        /// creates access methods for MTBTotalFieldOfViewChangedEvent
        /// </summary>
        //##ModelId=417A1C5A0343
        //##ModelId=417A1C5A030F
        public event MTBPortTotalFieldOfViewChangedHandler MTBTotalFieldOfViewChangedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_TotalFieldOfViewChangedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_TotalFieldOfViewChangedHandler -= value;
            }
        }

        /// <summary>
        /// creates access methods for MTBDepthOfFieldChangedEvent
        /// </summary>
        //##ModelId=417A1CBB013E
        //##ModelId=417A1CBB02DC
        public event MTBPortDepthOfFieldChangedHandler MTBDepthOfFieldChangedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                m_DepthOfFieldChangedHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                m_DepthOfFieldChangedHandler -= value;
            }
        }
    }

    /// <summary>
    ///		MTBCtrlDigiport.
    ///		<para>This class inherits from:
    ///		<list type="">
    ///		<item>MTBCtrlCameraAdapter</item>
    ///		</list>
    ///		This class implements the COM-interface:
    ///		<list type="">
    ///		<item>IMTBDigiport</item>
    ///		</list>
    ///		</para>
    ///		<para></para>
    ///	</summary>
    ////****************************************************************************
    //##ModelId=404CDDFE0061
    public class MTBCtrlDigiport : MTBCtrlCameraAdapter, IMTBDigiport
    {
        /// <summary>
        /// Defines a member variable for FocalLength
        /// </summary>
        private double m_FocalLength;

        //##ModelId=417BD15601DB
        public MTBCtrlDigiport(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Initialize from the XML source.
        /// </summary>
        /// <param name="node">The XML node with the digiport parameters.</param>
        //##ModelId=404CE2280119
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (node == null)
                return;
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("InitFromXML", "MTBCtrlDigiport");
                Trace.Indent();
            }

            // The base chain reads Magnification and the camera ID before the focal length is read
            // and compared.
            base.InitFromXML(node, toCompare);

            try
            {
                // FocalLength is required; a missing element makes the indexer return null and
                // fails as invalid configuration data.
                string str = node["FocalLength"].InnerXml;
                m_FocalLength = double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.CTRL_InvalidConfigFileData,
                    e, "Digiport \"" + Name + "\"");
            }
            if ((toCompare != null) && !m_ConfigurationHasChanged)
            {

                MTBCtrlDigiport Digiport = (MTBCtrlDigiport)toCompare;
                if (m_FocalLength != Digiport.m_FocalLength)
                    m_ConfigurationHasChanged = true;
            }

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
        }

        /// <summary>
        /// Returns the current configured focal length.
        /// </summary>
        /// <value><para>type: double
        /// </para></value>
        //##ModelId=417BE24E0119
        public double FocalLength
        {
            get
            {
                return m_FocalLength;
            }
        }


    }
}

namespace ThreadMessaging
{
    //##ModelId=404CE15A033C
    [Serializable]
    public class MemoryMappingFailedException : Exception
    {
        //##ModelId=404CE15A0349
        public MemoryMappingFailedException()
        {
        }
    }

    //##ModelId=404CE15A0353
    [Serializable]
    public class MemoryMappedArrayFailedException : Exception
    {
        //##ModelId=404CE15A035F
        public MemoryMappedArrayFailedException()
        {
        }
    }
}
