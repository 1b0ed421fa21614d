/*
 * Polls registered monitor callbacks on two background threads, a normal-priority one and a
 * high-priority one. Each callback is registered on both threads, active on the normal thread and
 * inactive on the high thread, and ChangePriority moves it between them by flipping the active
 * flags and adjusting both thread priorities. A thread starts when its first callback is added and
 * then loops over its sorted callbacks under a lock, sleeping after each active call and after
 * each full pass. Stop clears the lists and aborts the threads.
 */
using System;
using System.Collections;
using System.Threading;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;


namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Summary description for MTBMonitoring.
	/// </summary>
	public class MTBMonitoring
	{
		#region private members

		private MonitorThread m_NormalPrioMonitor;
		private MonitorThread m_HighPrioMonitor;

		/// <summary>
		/// Defaults in milliseconds: the normal thread waits 5 ms after each active callback and
		/// 100 ms after each pass; the high thread waits 1 ms and 1 ms.
		/// </summary>
		private int m_CommandSleepNormal = 5;
		private int m_IntervalSleepNormal = 100;
		private int m_CommandSleepHigh = 1;
		private int m_IntervalSleepHigh = 1;
		#endregion

		public MTBMonitoring()
		{
			m_NormalPrioMonitor = new MonitorThread(m_CommandSleepNormal, m_IntervalSleepNormal,false);
			m_HighPrioMonitor = new MonitorThread(m_CommandSleepHigh, m_IntervalSleepHigh,true);
		}
		/// <summary>
		/// A null argument keeps the matching default, so only the values that are given replace
		/// it.
		/// </summary>
		public MTBMonitoring(int? commandSleepNormal, int? intervalSleepNormal, int? commandSleepHigh, int? intervalSleepHigh)
		{
			if (commandSleepNormal != null)
				m_CommandSleepNormal = (int)commandSleepNormal;
			if (intervalSleepNormal != null)
				m_IntervalSleepNormal = (int)intervalSleepNormal;
			if (commandSleepHigh != null)
				m_CommandSleepHigh = (int)commandSleepHigh;
			if (intervalSleepHigh != null)
				m_IntervalSleepHigh = (int)intervalSleepHigh;

			m_NormalPrioMonitor = new MonitorThread(m_CommandSleepNormal, m_IntervalSleepNormal,false);
			m_HighPrioMonitor = new MonitorThread(m_CommandSleepHigh, m_IntervalSleepHigh,true);
		}

		public void AddComponent(string monitorID, MTBMonitoringDelegate monitor)
		{
			m_NormalPrioMonitor.AddComponent(new MonitorInfo(monitorID, monitor, true));
			m_HighPrioMonitor.AddComponent(new MonitorInfo(monitorID, monitor, false));
		}
		public void RemoveComponent(string monitorID)
		{
			m_NormalPrioMonitor.RemoveComponent(monitorID);
			m_HighPrioMonitor.RemoveComponent(monitorID);
		}
		/// <summary>
		/// Both thread priorities are set on every call, so the last call decides them for all
		/// monitors. The callback is switched off on one thread before it is switched on on the
		/// other.
		/// </summary>
		public void ChangePriority(string monitorID, bool toHigh)
		{
			if (toHigh)
			{
				m_NormalPrioMonitor.Priority = ThreadPriority.BelowNormal;
				m_HighPrioMonitor.Priority = ThreadPriority.AboveNormal;
				m_NormalPrioMonitor.Activate(monitorID, false);
				m_HighPrioMonitor.Activate(monitorID, true);
			}
			else
			{
				m_NormalPrioMonitor.Priority = ThreadPriority.Normal;
				m_HighPrioMonitor.Priority = ThreadPriority.BelowNormal;
				m_HighPrioMonitor.Activate(monitorID, false);
				m_NormalPrioMonitor.Activate(monitorID, true);
			}
		}

		public void Stop()
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("Stop", "MTBCtrlDevice.MTBMonitoring");
			}
			m_NormalPrioMonitor.Stop();
			m_HighPrioMonitor.Stop();
		}

		#region class MonitorThread
		public class MonitorThread
		{
			#region private members

			/// <summary>
			/// Keyed by monitor ID, so callbacks run in ID sort order and a repeated ID is ignored.
			/// </summary>
			private System.Collections.SortedList m_Monitors;
			private Thread m_MonitorThread;
			private int m_CommandSleep;
			private int m_IntervalSleep;

			// special for low speed monitoring
			private bool m_IsHighSpeedMonitor;
			private enum ThreadSyncState
			{
				Run,
				Pause,
				/// <summary>
				/// Set when a normal-speed callback is deactivated; the loop then waits 100 ms once
				/// before its next callback and goes back to Run.
				/// </summary>
				PauseAutoRun,
				End
			};
			private ThreadSyncState m_SyncState;
			#endregion

			public MonitorThread(int commandSleep, int intervalSleep, bool isHighSpeed)
			{
				m_Monitors = new SortedList();
				m_MonitorThread = new System.Threading.Thread(new System.Threading.ThreadStart(MonitorFunc));
				m_MonitorThread.Name = "Monitoring_" + commandSleep + "_" + intervalSleep;
				m_CommandSleep = commandSleep;
				m_IntervalSleep = intervalSleep;
				m_IsHighSpeedMonitor = isHighSpeed;
				m_SyncState = ThreadSyncState.Pause;
			}

			private void MonitorFunc()
			{
				try
				{
					while (true)
					{
						// The lock is held for the whole pass, including the sleep after each
						// callback, so AddComponent, RemoveComponent and Stop wait until the pass
						// ends; the sleep between passes happens outside the lock.
						lock (m_Monitors.SyncRoot)
						{
							foreach (DictionaryEntry entry in m_Monitors)
							{
								if (m_SyncState == ThreadSyncState.PauseAutoRun)
								{
									Thread.Sleep(100);
									m_SyncState = ThreadSyncState.Run;
								}
								MonitorInfo monInfo = (MonitorInfo)entry.Value;
								if (monInfo.Active)
								{
									// A monitor that throws does not end the polling of the others.
									try
									{
										monInfo.Monitor();
									}
									catch (Exception)
									{
									}
									Thread.Sleep(m_CommandSleep);
								}
							}
						}
						// Example with the defaults on the normal thread: three active callbacks
						// take their own run time plus 3 x 5 ms, and then 100 ms pass before the
						// next pass.
						Thread.Sleep(m_IntervalSleep);
					}
				}
				catch (Exception)
				{
				}
			}

			/// <summary>
			/// The first component added starts the thread; a later entry with an ID already
			/// present leaves the existing entry in place.
			/// </summary>
			public void AddComponent(MonitorInfo monitorInfo)
			{
				lock (m_Monitors.SyncRoot)
				{
					if (m_Monitors.Contains(monitorInfo.ID))
						return; // nothing to do
					m_Monitors.Add(monitorInfo.ID, monitorInfo);
					if ((m_MonitorThread.ThreadState & System.Threading.ThreadState.Unstarted) == System.Threading.ThreadState.Unstarted)
					{
						m_MonitorThread.Start();
						Thread.Sleep(100);	// Simulation ist sonst schneller und überholt den zugehörigen Device start ...
					}
				} // of locked area
			}
			public void RemoveComponent(string monitorID)
			{
				lock (m_Monitors.SyncRoot)
				{
					m_Monitors.Remove(monitorID);
				} // of locked area
			}
			public void Stop()
			{
				lock (m_Monitors.SyncRoot)
				{
					m_Monitors.Clear();
				} // of locked area
				// A thread that never started is left alone; a started one is aborted and given
				// 5000 ms to end before a monitoring-timeout error is thrown.
				if ((m_MonitorThread.ThreadState & System.Threading.ThreadState.Unstarted) == 0)	// for Stop without Start
				{
					m_MonitorThread.Abort();
					// wait for thread ending
					if (!m_MonitorThread.Join(5000))
						throw new MTBException(MTBResource.Instance.GetResString("errMonitoringFinish"), MTBErrorApi.ErrorToHRESULT(MTBErrorApi.ErrMonitoringTimeout));
				}
			}

			public void Activate(string monitorID, bool activate)
			{
				// An unknown ID gives null and changes nothing.
				MonitorInfo monInfo = (MonitorInfo)m_Monitors[monitorID];
				if (monInfo != null)
				{
					monInfo.Active = activate;
					// Only the normal-speed thread gets the one-time pause when one of its
					// callbacks is switched off.
					if ((activate == false) && (m_IsHighSpeedMonitor == false))
						m_SyncState = ThreadSyncState.PauseAutoRun;
				}
			}

			public ThreadPriority Priority
			{
				get { return  m_MonitorThread.Priority; }
				set { m_MonitorThread.Priority = value; }
			}

		}
		#endregion
	}

	/// <summary>
	/// Carries one polled callback. The first constructor fills the status-bit fields and leaves ID
	/// empty; the second sets the ID and callback and sets SleepIfStatusByteChanged to -1.
	/// </summary>
	public class MonitorInfo
	{
		public short ByteNumber;
		public short BitNumber;
		public MTBStatusMonitoringDelegate StatusMonitor;
		
		public bool Active;

		public MTBMonitoringDelegate Monitor;
		public string ID;

		public int SleepIfStatusByteChanged;

		// for standard monitor functions
		public MonitorInfo(short byteNumber, short bitNumber, MTBStatusMonitoringDelegate monitor, int sleepIfStatusByteChanged)
		{
			ByteNumber = byteNumber;
			BitNumber = bitNumber;
			StatusMonitor = monitor;
			Active = true;
			ID = string.Empty;
			SleepIfStatusByteChanged = sleepIfStatusByteChanged;
		}

		// for Monitoring support 
		public MonitorInfo(string monitorID, MTBMonitoringDelegate monitor, bool active)
		{
			ID = monitorID;
			Monitor = monitor;
			Active = active;
			SleepIfStatusByteChanged = -1;
		}

	}
}
