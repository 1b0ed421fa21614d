/*
 * STAND-IN for the simulated microscope (a device that stands in for the hardware when a
 * device's SimulationMode is true; it is not rebuilt here). It drives no hardware and does not
 * take part in the CAN traffic: it keeps what the server hands it.
 *  - MTBSimBase: created by MTBCtrlDevice through reflection with the device's port settings
 *    (parity and stop bits as the device keeps them: an int value of CZCom_Parity /
 *    CZCom_Stopbits, -1 when not configured), which it keeps. InitFromXML takes the device's
 *    Simulation node; the stand-in needs no settings from it and accepts any content.
 *    AddComponent keeps the simulation components in the order added; Dispose disposes those that
 *    are IDisposable and lets them go, after which AddComponent throws ObjectDisposedException.
 *  - IMTBSimComponent: what every simulation component offers (InitFromXML of its Simulation node).
 * The component classes are in MTBSimComponents.cs.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CZCANSRVLib;

namespace ZENLELIO.MTB.Simulation
{
    /// <summary>A simulation component: created with its simulated device, then set up from XML.</summary>
    public interface IMTBSimComponent
    {
        /// <summary>Reads the component's Simulation node.</summary>
        void InitFromXML(XmlNode node);
    }

    /// <summary>The simulated device.</summary>
    public class MTBSimBase : IDisposable
    {
        private readonly object m_Lock = new object();
        private readonly List<object> m_Components = new List<object>();
        private bool m_Disposed;

        public MTBSimBase(CZCom_PortType portType, int portNo, int baud, bool rtsCts, string addr,
            int dataBits, int parity, int stopBits)
        {
            PortType = portType;
            PortNo = portNo;
            Baud = baud;
            RtsCts = rtsCts;
            Addr = addr ?? string.Empty;
            DataBits = dataBits;
            Parity = parity;
            StopBits = stopBits;
        }

        public CZCom_PortType PortType { get; private set; }
        public int PortNo { get; private set; }
        public int Baud { get; private set; }
        public bool RtsCts { get; private set; }
        public string Addr { get; private set; }
        public int DataBits { get; private set; }
        public int Parity { get; private set; }
        public int StopBits { get; private set; }

        /// <summary>Takes the device's Simulation node. The stand-in reads no settings from it.</summary>
        public virtual void InitFromXML(XmlNode node)
        {
            if (node == null)
                throw new ArgumentNullException("node");
        }

        /// <summary>Keeps a simulation component.</summary>
        public void AddComponent(object component)
        {
            if (component == null)
                throw new ArgumentNullException("component");
            lock (m_Lock)
            {
                if (m_Disposed)
                    throw new ObjectDisposedException(GetType().FullName);
                m_Components.Add(component);
            }
        }

        /// <summary>The components kept so far, in the order added.</summary>
        public object[] Components
        {
            get { lock (m_Lock) { return m_Components.ToArray(); } }
        }

        public void Dispose()
        {
            object[] components;
            lock (m_Lock)
            {
                if (m_Disposed)
                    return;
                m_Disposed = true;
                components = m_Components.ToArray();
                m_Components.Clear();
            }
            foreach (object c in components)
            {
                IDisposable d = c as IDisposable;
                if (d != null)
                    d.Dispose();
            }
        }
    }
}
