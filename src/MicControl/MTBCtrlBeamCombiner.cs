/*
 * Reads a beam combiner's supported wavelength from its XML configuration element and exposes it
 * as a read-only value. InitFromXML first lets the base component read the common settings, then
 * parses the optional Wavelength child, and when a previous instance is given it marks the
 * configuration as changed if the wavelength differs. Trace output is indented around the work
 * when verbose tracing is on.
 */
using System;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using System.Diagnostics;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Class to control a MTB 2004 / MTBCtrlBeamCombiner
    /// </summary>
    public class MTBCtrlBeamCombiner : ZENLELIO.MTB.MicControl.MTBCtrlComponent, IMTBBeamCombiner
    {
        #region Construction / Destruction

        public MTBCtrlBeamCombiner(ZENLELIO.MTB.MicControl.MTBCtrlDevice device)
            : base(device)
        {

        }

        #endregion Construction / Destruction


        #region Data

        /// <summary>
        /// Wavelength read from XML; it is 0 until configured, a negative configured value is
        /// clamped to 0, and a missing element leaves the earlier value.
        /// </summary>
        protected short m_Wavelength;

        #endregion Data


        #region Methods

        /// <summary>
        /// Initialize  by reading XML attributes
        /// </summary>
        /// <param name="node">XML node to read from</param>
        /// <param name="toCompare">MTBCtrlIdent to compare with when needed (nothing is written (instanciated) to this MTBCtrlIdent! )</param>
        public override void InitFromXML(System.Xml.XmlNode node, MTBCtrlIdent toCompare)
        {
            // Returns before the trace indent, so a null node leaves nothing to unindent.
            if (node == null)
                return;

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                System.Diagnostics.Trace.WriteLine("InitFromXML", "MTBCtrlBeamCombiner");
                System.Diagnostics.Trace.Indent();
            }

            base.InitFromXML(node, toCompare);

            try
            {
                System.Xml.XmlNode wavelength = node["Wavelength"];
                if (wavelength != null)
                {
                    // Int16.Parse fails on text that is not a whole number or lies outside -32768
                    // to 32767, for example "40000", and that failure is rethrown below as a
                    // configuration file error.
                    m_Wavelength = Int16.Parse(wavelength.InnerXml);
                    // Example: "-5" is stored as 0, while "520" stays 520.
                    if (m_Wavelength < 0)
                        m_Wavelength = 0;
                }
            }
            catch (Exception ex)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBException.MTB_E_INVALIDINIFILE, ex, "BeamCombiner \"" + this.Name + "\"");
            }

            // The check is skipped once the base or an earlier step has already marked a change.
            if (toCompare != null && m_ConfigurationHasChanged == false)
            {

                // compare stuff. If it has changed, set ConfigurationHasChanged to true.
                MTBCtrlBeamCombiner comp = (MTBCtrlBeamCombiner)toCompare;

                if (m_Wavelength != comp.m_Wavelength)
                    m_ConfigurationHasChanged = true;


            }


            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                System.Diagnostics.Trace.Unindent();
            }
        }

        #endregion Methods


        #region Properties

        /// <summary>
        /// Indicates if the the beam combiner is present in the microsscope and which wavelength it supports.
        /// </summary>
        public short Wavelength
        {
            get { return m_Wavelength; }
        }

        #endregion Properties
    }
}
