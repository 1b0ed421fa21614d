/*
 * STAND-IN for the components of the simulated microscope (a device that stands in for the
 * hardware; it is not rebuilt here). They drive no hardware and take no part in the CAN traffic;
 * each keeps its own state. A configuration names them by full type name in SimulationClass.
 *  - MTBSimChanger (a changer: nosepiece, filter wheel, ...): created by MTBCtrlChanger with its
 *    CAN ID and motorization as text and its number of positions. Positions run 1..MaxPosition
 *    (MaxPosition must be at least 1); it starts at 1. Its Simulation node may give another start
 *    position in the attribute Position.
 *  - MTBSimCoupledZoom (the zoom coupled to the illumination zoom): created by
 *    MTBCtrlCoupledZoom with the AD range of the zoom position. ADValue stays between MinAD and
 *    MaxAD (both included, whichever is larger); it starts at MinAD. Its Simulation node may give
 *    another start value in the attribute ADValue.
 * Setting a value outside its range throws ArgumentOutOfRangeException, and so does such a value
 * in the Simulation node.
 */
using System;
using System.Globalization;
using System.Xml;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>A simulated changer.</summary>
    public class MTBSimChanger : IMTBSimComponent
    {
        private readonly object m_Lock = new object();
        private short m_Position = 1;

        public MTBSimChanger(MTBSimBase device, string canId, string motorization, short maxPosition)
        {
            if (maxPosition < 1)
                throw new ArgumentOutOfRangeException("maxPosition", maxPosition, "A changer needs at least one position.");
            Device = device;
            CanId = canId;
            Motorization = motorization;
            MaxPosition = maxPosition;
        }

        public MTBSimBase Device { get; private set; }
        public string CanId { get; private set; }
        public string Motorization { get; private set; }
        public short MaxPosition { get; private set; }

        /// <summary>The current position, 1..MaxPosition.</summary>
        public short Position
        {
            get { lock (m_Lock) { return m_Position; } }
            set
            {
                if (value < 1 || value > MaxPosition)
                    throw new ArgumentOutOfRangeException("value", value, "Positions run from 1 to " + MaxPosition + ".");
                lock (m_Lock) { m_Position = value; }
            }
        }

        public void InitFromXML(XmlNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            XmlAttribute position = node.Attributes == null ? null : node.Attributes["Position"];
            if (position != null)
                Position = short.Parse(position.Value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A simulated coupled zoom.</summary>
    public class MTBSimCoupledZoom : IMTBSimComponent
    {
        private readonly object m_Lock = new object();
        private ushort m_ADValue;

        public MTBSimCoupledZoom(MTBSimBase device, ushort minAD, ushort maxAD)
        {
            Device = device;
            MinAD = minAD;
            MaxAD = maxAD;
            m_ADValue = minAD;
        }

        public MTBSimBase Device { get; private set; }
        public ushort MinAD { get; private set; }
        public ushort MaxAD { get; private set; }

        /// <summary>The current zoom position as an AD value between MinAD and MaxAD.</summary>
        public ushort ADValue
        {
            get { lock (m_Lock) { return m_ADValue; } }
            set
            {
                if (value < Math.Min(MinAD, MaxAD) || value > Math.Max(MinAD, MaxAD))
                    throw new ArgumentOutOfRangeException("value", value, "The AD value must lie between " + MinAD + " and " + MaxAD + ".");
                lock (m_Lock) { m_ADValue = value; }
            }
        }

        public void InitFromXML(XmlNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            XmlAttribute ad = node.Attributes == null ? null : node.Attributes["ADValue"];
            if (ad != null)
                ADValue = ushort.Parse(ad.Value, CultureInfo.InvariantCulture);
        }
    }
}
