/*
 * The CAN server ports and monitors that clients borrow from the configuration, keyed by client
 * ID + instance ID; the shared port 0 (m_CanPort0ID) is counted, not closed.
 */
using System.Collections;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.ConfigControl
{
	public partial class MTBConfiguration
	{
		/// <summary>
		/// Lends the client a CAN server port (a Port, not yet connected) under clientID +
		/// instanceID; the same key gets the same port again. The port's events reach the
		/// subscribers of the CanSrv* events. The first port lent is port 0: it stays open until
		/// the server ends, and every loan counts as a reference to it.
		/// </summary>
		public object GetCanServer(string clientID, string instanceID)
		{
			if (!m_MTBClientMgr.Contains(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errClientNotExists"), MTBExceptionCode.E_INVALIDARG, 
					new object[] {clientID});
			}

			string key = clientID + instanceID;
			Port port = (Port)m_CanPorts[key];
			if (port == null)
			{
				port = new PortClass();
				port.Error += new PortErrorEventHandler(CanPortError);
				port.ErrorDescription += new PortErrorDescriptionEventHandler(CanPortErrorDescription);
				port.ErrorNumber += new PortErrorNumberEventHandler(CanPortErrorNumber);
				port.ReceivedCANMessage += new PortReceivedCANMessageEventHandler(CanPortReceivedCANMessage);
				port.ReceivedCANMessageSync += new PortReceivedCANMessageEventHandler(CanPortReceivedCANMessageSync);
				port.ReceivedSync += new PortReceivedSyncEventHandler(CanPortReceivedSync);
				port.Received += new PortReceivedEventHandler(CanPortReceived);
				port.ReceivedChar += new PortReceivedCharEventHandler(CanPortReceivedChar);
				m_CanPorts[key] = port;
				if (m_CanPort0ID.Length == 0)
					m_CanPort0ID = key;
			}
			m_CanPort0References++;
			return port;
		}

		/// <summary>
		/// Lends the client a CAN server monitor under clientID + instanceID, as GetCanServer lends
		/// a port; its reports reach the subscribers of the Monitor* events.
		/// </summary>
		public object GetCanServerMonitor(string clientID, string instanceID)
		{
			if (!m_MTBClientMgr.Contains(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errClientNotExists"), MTBExceptionCode.E_INVALIDARG, 
					new object[] {clientID});
			}

			string key = clientID + instanceID;
			CZCANSRVLib.Monitor monitor = (CZCANSRVLib.Monitor)m_CanPortMonitors[key];
			if (monitor == null)
			{
				monitor = new MonitorClass();
				monitor.ASCII += new MonitorASCIIEventHandler(MonitorASCII);
				monitor.Message += new MonitorMessageEventHandler(MonitorMessage);
				monitor.PID += new MonitorPIDEventHandler(MonitorPID);
				monitor.RawData += new MonitorRawDataEventHandler(MonitorRawData);
				m_CanPortMonitors[key] = monitor;
				if (m_CanPortMonitor0ID.Length == 0)
					m_CanPortMonitor0ID = key;
			}
			m_CanPortMonitor0References++;
			return monitor;
		}

		/// <summary>
		/// Releases every port and monitor lent to the client.
		/// </summary>
		private void DisposeCanPorts(string clientID)
		{
			foreach (string key in KeysOfClient(m_CanPorts, clientID))
			{
				m_CanPort0References--;
				if (key == m_CanPort0ID)
					continue;
				((Port)m_CanPorts[key]).Disconnect(0);
				m_CanPorts.Remove(key);
			}
			foreach (string key in KeysOfClient(m_CanPortMonitors, clientID))
			{
				m_CanPortMonitor0References--;
				if (key == m_CanPortMonitor0ID)
					continue;
				((MonitorClass)m_CanPortMonitors[key]).Dispose();
				m_CanPortMonitors.Remove(key);
			}
		}

		private static ArrayList KeysOfClient(Hashtable table, string clientID)
		{
			ArrayList keys = new ArrayList();
			if (table != null)
				foreach (string key in table.Keys)
					if (key.StartsWith(clientID))
						keys.Add(key);
			return keys;
		}
	}
}
