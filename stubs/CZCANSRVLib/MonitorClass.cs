/*
 * STAND-IN for the CAN server's monitor object (the CAN server is a driver program for the
 * microscope bus; it is not rebuilt here). A monitor watches the whole server, not one port: the
 * server code keeps monitors apart from ports and every monitor event names the port number.
 * From its creation until Dispose (or until it is garbage collected, for the server holds it only
 * weakly) a MonitorClass reports what every PortClass of this process does:
 *  - Message: each message sent with SendMessage, SendMessageSubbus and the request of each
 *    SendReadCan29Msg(Subbus) (mode Send, the time as "HH:mm:ss.fff", the node address as
 *    destination; the subbus address is not shown).
 *  - ASCII: each text sent with Send and the query of each SendReadCan11Msg(Subbus), with error
 *    eCZCom_Error_None; and each error a port raises, with its error number and description.
 *  - PID: each process ID a port hands out.
 *  - RawData: never raised (the stand-in has no wire frames to show).
 * Only traffic of connected ports that passed the process ID check is shown. Handlers run on the
 * thread of the port call; what they throw is traced and goes no further.
 */
using System;
using System.Collections.Generic;

namespace CZCANSRVLib
{
    public class MonitorClass : MarshalByRefObject, Monitor, IDisposable
    {
        public event MonitorASCIIEventHandler ASCII;
        public event MonitorMessageEventHandler Message;
        public event MonitorPIDEventHandler PID;
        public event MonitorRawDataEventHandler RawData;

        public MonitorClass()
        {
            MonitorHub.Add(this);
        }

        /// <summary>Stops the reports to this monitor.</summary>
        public void Dispose()
        {
            MonitorHub.Remove(this);
        }

        internal void OnASCII(short portNbr, CZCom_Error error, string text)
        {
            MonitorASCIIEventHandler h = ASCII;
            if (h != null)
                foreach (MonitorASCIIEventHandler d in h.GetInvocationList())
                    PortClass.Invoke(d, CZCom_MonitorMode.eCZCom_MonitorMode_Send, portNbr, error, text);
        }

        internal void OnMessage(short portNbr, string time, CZCom_MessageType msgType, short destAddr,
            short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short procID, object data)
        {
            MonitorMessageEventHandler h = Message;
            if (h != null)
                foreach (MonitorMessageEventHandler d in h.GetInvocationList())
                    PortClass.Invoke(d, CZCom_MonitorMode.eCZCom_MonitorMode_Send, portNbr, time, msgType,
                        destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, procID, data);
        }

        internal void OnPID(short pid)
        {
            MonitorPIDEventHandler h = PID;
            if (h != null)
                foreach (MonitorPIDEventHandler d in h.GetInvocationList())
                    PortClass.Invoke(d, pid);
        }
    }

    /// <summary>The server's list of live monitors, which every port reports to.</summary>
    internal static class MonitorHub
    {
        private static readonly List<WeakReference> s_Monitors = new List<WeakReference>();

        internal static void Add(MonitorClass monitor)
        {
            lock (s_Monitors)
            {
                s_Monitors.Add(new WeakReference(monitor));
            }
        }

        internal static void Remove(MonitorClass monitor)
        {
            lock (s_Monitors)
            {
                s_Monitors.RemoveAll(w => !w.IsAlive || ReferenceEquals(w.Target, monitor));
            }
        }

        /// <summary>The live monitors; dead entries are dropped on the way.</summary>
        private static List<MonitorClass> Live()
        {
            List<MonitorClass> live = new List<MonitorClass>();
            lock (s_Monitors)
            {
                s_Monitors.RemoveAll(w =>
                {
                    MonitorClass m = w.Target as MonitorClass;
                    if (m == null)
                        return true;
                    live.Add(m);
                    return false;
                });
            }
            return live;
        }

        internal static void ReportASCII(short portNbr, CZCom_Error error, string text)
        {
            foreach (MonitorClass m in Live())
                m.OnASCII(portNbr, error, text);
        }

        internal static void ReportMessage(short portNbr, CZCom_MessageType msgType, short destAddr,
            short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short procID, object data)
        {
            List<MonitorClass> live = Live();
            if (live.Count == 0)
                return;
            string time = DateTime.Now.ToString("HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
            foreach (MonitorClass m in live)
                m.OnMessage(portNbr, time, msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, procID, data);
        }

        internal static void ReportPID(short pid)
        {
            foreach (MonitorClass m in Live())
                m.OnPID(pid);
        }
    }
}
