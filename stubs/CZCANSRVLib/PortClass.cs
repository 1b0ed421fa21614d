/*
 * STAND-IN for the CAN server's port object (the CAN server is a driver program for the
 * microscope bus; it is not rebuilt here). There is no bus behind this stand-in: no node ever
 * answers and nothing is ever received. What it does:
 *  - Connect checks and records the settings and marks the port connected. It refuses port type
 *    None or a value that is no port type (ArgumentException), a negative port number
 *    (ArgumentOutOfRangeException) and, for RS232, a baud rate <= 0 (ArgumentOutOfRangeException).
 *    Data bits, parity and stop bits of -1 mean "the port's default". Connecting a connected port
 *    replaces its settings. Disconnect marks it disconnected (callers pass 0; the value is not
 *    used); disconnecting a disconnected port does nothing.
 *  - GetProcID hands out the process IDs 1..255 of this port, each at most once until it is taken
 *    back with ReleaseProcID; it returns 0 when none is left. It works whether or not the port is
 *    connected, and Disconnect does not take the IDs back. ReleaseProcID of an ID that is not
 *    handed out does nothing.
 *  - Send, SendMessage and SendMessageSubbus return false when the port is not connected. On a
 *    connected port the message must carry a process ID handed out by this port: if it does, the
 *    message counts as sent (true) and is shown to every Monitor; if it does not, the call returns
 *    false and raises Error, ErrorNumber and ErrorDescription with eCZCom_Error_InvalidProcID (and
 *    shows the error to every Monitor).
 *  - SendRead* send their request the same way, then return false with no answer (null for CAN29,
 *    string.Empty for CAN11) at once, since no node answers; timeout is not waited for.
 *  - The Received* events exist for subscribers but are never raised (nothing is received).
 * Event handlers run on the calling thread; an exception thrown by a handler is traced and does
 * not reach the caller. The class is a MarshalByRefObject so that it can be handed out by
 * reference, as the real server object would be.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace CZCANSRVLib
{
    public class PortClass : MarshalByRefObject, Port
    {
        /// <summary>Highest process ID a port hands out (IDs are 1..MaxProcID; 0 means none).</summary>
        internal const short MaxProcID = 255;

        private readonly object m_Lock = new object();
        private readonly HashSet<short> m_HandedOut = new HashSet<short>();

        private bool m_Connected;
        private CZCom_PortType m_PortType = CZCom_PortType.eCZCom_PortType_None;
        private int m_PortNo;
        private int m_Baud;
        private bool m_RtsCts;
        private string m_Addr = string.Empty;
        private int m_DataBits = -1;
        private CZCom_Parity m_Parity = (CZCom_Parity)(-1);
        private CZCom_Stopbits m_StopBits = (CZCom_Stopbits)(-1);

        public event PortErrorEventHandler Error;
        public event PortErrorDescriptionEventHandler ErrorDescription;
        public event PortErrorNumberEventHandler ErrorNumber;
        public event PortReceivedCANMessageEventHandler ReceivedCANMessage;
        public event PortReceivedCANMessageEventHandler ReceivedCANMessageSync;
        public event PortReceivedSyncEventHandler ReceivedSync;
        public event PortReceivedEventHandler Received;
        public event PortReceivedCharEventHandler ReceivedChar;

        public void Connect(CZCom_PortType portType, int portNo, int baud, bool rtsCts, string addr,
            int dataBits, CZCom_Parity parity, CZCom_Stopbits stopBits)
        {
            if (portType == CZCom_PortType.eCZCom_PortType_None || !Enum.IsDefined(typeof(CZCom_PortType), portType))
                throw new ArgumentException("No port to connect to: port type " + portType + ".", "portType");
            if (portNo < 0)
                throw new ArgumentOutOfRangeException("portNo", portNo, "The port number must not be negative.");
            if (portType == CZCom_PortType.eCZCom_PortType_RS232 && baud <= 0)
                throw new ArgumentOutOfRangeException("baud", baud, "A serial port needs a baud rate above 0.");

            lock (m_Lock)
            {
                m_PortType = portType;
                m_PortNo = portNo;
                m_Baud = baud;
                m_RtsCts = rtsCts;
                m_Addr = addr ?? string.Empty;
                m_DataBits = dataBits;
                m_Parity = parity;
                m_StopBits = stopBits;
                m_Connected = true;
            }
        }

        public void Disconnect(int reserved)
        {
            lock (m_Lock)
            {
                m_Connected = false;
            }
        }

        public short GetProcID()
        {
            short id = 0;
            lock (m_Lock)
            {
                for (short candidate = 1; candidate <= MaxProcID; candidate++)
                {
                    if (!m_HandedOut.Contains(candidate))
                    {
                        m_HandedOut.Add(candidate);
                        id = candidate;
                        break;
                    }
                }
            }
            if (id != 0)
                MonitorHub.ReportPID(id);
            return id;
        }

        public void ReleaseProcID(short procID)
        {
            lock (m_Lock)
            {
                m_HandedOut.Remove(procID);
            }
        }

        public bool Send(string message, short procID)
        {
            if (!Accept(procID))
                return false;
            MonitorHub.ReportASCII(PortNbr, CZCom_Error.eCZCom_Error_None, message);
            return true;
        }

        public bool SendMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, short procID, object data)
        {
            if (!Accept(procID))
                return false;
            MonitorHub.ReportMessage(PortNbr, msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, procID, data);
            return true;
        }

        public bool SendMessageSubbus(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short subbusAddr, short cmdClass, short cmdNr, short cmdSubNr, short procID, object data)
        {
            if (!Accept(procID))
                return false;
            MonitorHub.ReportMessage(PortNbr, msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, procID, data);
            return true;
        }

        public bool SendReadCan29Msg(short destAddr, short sourceAddr, short cmdClass, short cmdNr,
            short cmdSubNr, object data, out object answer, short procID, int timeout)
        {
            answer = null;
            if (Accept(procID))
                MonitorHub.ReportMessage(PortNbr, CZCom_MessageType.MsgStdCan29Command, destAddr, sourceAddr,
                    cmdClass, cmdNr, cmdSubNr, procID, data);
            // No node answers.
            return false;
        }

        public bool SendReadCan29MsgSubbus(short subbusAddr, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, object data, out object answer,
            short procID, int timeout)
        {
            answer = null;
            if (Accept(procID))
                MonitorHub.ReportMessage(PortNbr, CZCom_MessageType.MsgStdCan29Command, destAddr, sourceAddr,
                    cmdClass, cmdNr, cmdSubNr, procID, data);
            // No node answers.
            return false;
        }

        public bool SendReadCan11Msg(short destAddr, short sourceAddr, string query, out string answer,
            short procID)
        {
            answer = string.Empty;
            if (Accept(procID))
                MonitorHub.ReportASCII(PortNbr, CZCom_Error.eCZCom_Error_None, query);
            // No node answers.
            return false;
        }

        public bool SendReadCan11MsgSubbus(short destAddr, short sourceAddr, short subbusAddr,
            string query, out string answer, short procID)
        {
            answer = string.Empty;
            if (Accept(procID))
                MonitorHub.ReportASCII(PortNbr, CZCom_Error.eCZCom_Error_None, query);
            // No node answers.
            return false;
        }

        /// <summary>The port number shown to monitors.</summary>
        private short PortNbr
        {
            get { lock (m_Lock) { return unchecked((short)m_PortNo); } }
        }

        /// <summary>
        /// True when a message with this process ID may go out: the port is connected and handed the
        /// ID out. A connected port reports a foreign ID as an error.
        /// </summary>
        private bool Accept(short procID)
        {
            bool connected, known;
            lock (m_Lock)
            {
                connected = m_Connected;
                known = m_HandedOut.Contains(procID);
            }
            if (!connected)
                return false;
            if (!known)
            {
                RaiseError(CZCom_Error.eCZCom_Error_InvalidProcID, procID,
                    "Process ID " + procID + " was not handed out by this port.");
                return false;
            }
            return true;
        }

        private void RaiseError(CZCom_Error errorNbr, short procID, string description)
        {
            PortErrorEventHandler error = Error;
            if (error != null)
                foreach (PortErrorEventHandler d in error.GetInvocationList())
                    Invoke(d, errorNbr, procID, description);

            PortErrorNumberEventHandler number = ErrorNumber;
            if (number != null)
                foreach (PortErrorNumberEventHandler d in number.GetInvocationList())
                    Invoke(d, errorNbr, procID);

            PortErrorDescriptionEventHandler text = ErrorDescription;
            if (text != null)
                foreach (PortErrorDescriptionEventHandler d in text.GetInvocationList())
                    Invoke(d, procID, description);

            MonitorHub.ReportASCII(PortNbr, errorNbr, description);
        }

        /// <summary>Calls one handler; what it throws is traced and goes no further.</summary>
        internal static void Invoke(Delegate handler, params object[] args)
        {
            try
            {
                handler.DynamicInvoke(args);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Event handler failed: " + e, "CZCANSRVLib");
            }
        }
    }
}
