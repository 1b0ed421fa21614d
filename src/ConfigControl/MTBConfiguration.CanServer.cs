/*
 * The CAN server ports and monitors that clients borrow from the configuration, keyed by client
 * ID + instance ID; the shared port 0 (m_CanPort0ID) is counted, not closed.
 */
using System.Collections;
using CZCANSRVLib;

namespace ZENLELIO.MTB.ConfigControl
{
	public partial class MTBConfiguration
	{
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
