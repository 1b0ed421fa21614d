/*
 * Adds shared access control to a component: one client may hold an exclusive lock, any number of
 * clients may monitor, and busy, locking and monitoring changes are reported through events. Lock
 * checks the client against MTBClientMgr, which a derived class must supply because the base
 * returns null. DisposeClient calls Unlock and StopMonitoring when a client goes away. The busy
 * state is stored through IsBusyState, but it is only reported as busy while someone monitors, and
 * WaitReady polls that reported value. Locking, monitoring and busy notifications reach each
 * subscriber separately through AsyncHelper.FireAndForget, while error notifications are invoked
 * directly.
 */
using System;
using ZENLELIO.MTB.Api;
using System.Threading;
using System.Runtime.CompilerServices;

using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Summary description for MTBCtrlBase.
	/// </summary>
	public abstract class MTBCtrlBase : MTBCtrlIdent, ZENLELIO.MTB.Api.IMTBBase
	{
		// event handlers for remote components
		// typically called from the application layer (i.e. the subscribers which use the component)
		public event MTBBaseErrorHandler MTBErrorEvent;
		public event MTBBaseLockingChangedHandler MTBLockingChangedEvent;
		public event MTBBaseMonitoringChangedHandler MTBMonitoringChangedEvent;
		public event MTBBaseBusyChangedHandler MTBBusyChangedEvent;
		
		protected bool m_IsCan29;
		protected bool m_IsLocked; // may not be the same as (m_LockerClientID != "")
		protected string m_LockerClientID;

		// A number of clientIDs which monitor the object.
		// Those recieve error messages and no busy change events
		protected System.Collections.ArrayList m_MonitoringClientIDs;

		/// <summary>
		/// Raw busy state; IsBusy reports it only while at least one client monitors.
		/// </summary>
		protected BusyState m_BusyState;

		public MTBCtrlBase()
		{
			m_IsCan29 = true;
			m_LockerClientID = "";

			// Each client ID appears at most once, because RegisterClientMonitoring rejects
			// duplicates; an empty list means nobody monitors, and IsBusy then reads false.
			m_MonitoringClientIDs = new System.Collections.ArrayList();

			m_BusyState = BusyState.NotBusy;

		}

		/// <summary>
		/// The base returns null, so Lock throws NullReferenceException on an unlocked component
		/// unless a derived class returns a real manager here.
		/// </summary>
		public virtual MTBClientManager MTBClientMgr { get { return null; } }

		public string LockerClientID
		{
			get { return m_LockerClientID; }
			set { m_LockerClientID = value; }
		}

		/// <summary>
		/// Will be called when the specified ClientProxy
		/// will be disposed
		/// </summary>
		/// <param name="clientID"></param>
		public virtual void DisposeClient(string clientID)
		{
			if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("DisposeClient","MTBCtrlBase");
				System.Diagnostics.Trace.Indent();
			}

			try
			{
				// Unlock and StopMonitoring each return false when this client holds no lock or
				// does not monitor, so both can be called for any client. An exception from
				// either, including one from event dispatch, is swallowed, and it skips whatever
				// comes after it.
				this.Unlock(clientID);
				this.StopMonitoring(clientID);
			}
			catch
			{
				// so be it, we catch this exception to make sure nothing else is done
			}

			if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				System.Diagnostics.Trace.Unindent();
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="clientID"></param>
		/// <returns>false, when already registered (no change will be done)</returns>
		public virtual bool RegisterClientMonitoring(string clientID)
		{
			// ArrayList.Contains compares with Equals, so client IDs match by string value. The
			// check and the change are made under the list's lock, as clients call on their own
			// threads.
			lock (m_MonitoringClientIDs.SyncRoot)
			{
				if (m_MonitoringClientIDs.Contains(clientID))
					return false;

				m_MonitoringClientIDs.Add(clientID);
			}

			return true;
		}


		/// <summary>
		/// 
		/// </summary>
		/// <param name="clientID"></param>
		/// <returns>false, when already unregistered (no change will be done)</returns>
		public virtual bool UnregisterClientMonitoring(string clientID)
		{
			lock (m_MonitoringClientIDs.SyncRoot)
			{
				if (!m_MonitoringClientIDs.Contains(clientID))
					return false;

				m_MonitoringClientIDs.Remove(clientID);
			}

			return true;
		}

		public virtual BusyState IsBusyState 
		{
			get { return m_BusyState; }
			set { m_BusyState = value; }
		}
		/// <summary>
		/// Handlers run synchronously, in subscription order, on the calling thread; an exception
		/// from one stops the rest and reaches the caller, unlike the notifications below.
		/// </summary>
		public void OnMTBError(int code, string msg)
		{
			if (MTBErrorEvent != null)
			{
				// just "fire and forget" the events
				MTBErrorEvent(code, msg);
			}
		}

		protected void OnMTBMonitoringChanged(bool started, string clientID)
		{
			if (MTBMonitoringChangedEvent != null)
			{
				// Each subscriber is dispatched on its own so that one failing remote handler does
				// not hold back the others; a handler whose dispatch throws is unsubscribed and
				// the exception is traced.
				foreach(MTBBaseMonitoringChangedHandler handler in MTBMonitoringChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, handler, new object[]{started,clientID});
					}
					catch (Exception ex)
					{
						MTBMonitoringChangedEvent -= handler;
						AsyncHelper.TraceEventException(ex, this.MTBMonitoringChangedEvent);
					}
				}
			}
		}

		public void OnMTBLockingChanged( bool started)
		{
			if (MTBLockingChangedEvent != null)
			{
				foreach(MTBBaseLockingChangedHandler handler in MTBLockingChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, handler, new object[]{started});
					}
					catch(Exception ex)
					{
						MTBLockingChangedEvent -= handler;
						AsyncHelper.TraceEventException(ex, this.MTBLockingChangedEvent);
					}
				}
			}
		}
		public void OnMTBBusyChanged( bool busy) 
		{
			// Fires only when the new value differs from IsBusy, which reads false while nobody
			// monitors. The value itself is not stored here, so callers update IsBusyState
			// themselves. E.g. with no monitors, OnMTBBusyChanged(false) returns at once, while
			// true notifies the subscribers.
			if (busy == IsBusy)
				return;

			if (MTBBusyChangedEvent != null)
			{
				foreach(MTBBaseBusyChangedHandler handler in MTBBusyChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, handler, new object[]{busy});
					}
					catch(Exception ex)
					{
						MTBBusyChangedEvent -= handler;
						AsyncHelper.TraceEventException(ex, this.MTBBusyChangedEvent);
					}
				}
			}
		}


		/// <summary>
		/// Only returns true, when somebody is monitoring
		/// </summary>
		public bool IsMonitoring 
		{ 
			get 
			{ 
				return (m_MonitoringClientIDs.Count > 0); 
			} 
		}


		public bool IsMonitoringForClient(string clientID)
		{
			if (!IsMonitoring)
				return false;

			if (m_MonitoringClientIDs.Contains(clientID))
				return true;

			return false;
		}


		/// <summary>		  
		/// This message will start the automatic monitoring
		/// of the low level system by the middleware and will
		/// create events and messages if there is an error,
		/// a timeout or a safety problem.
		/// This message also enables clients to monitor
		/// without locking the mtbObject
		/// </summary>
    /// <returns>false, if clientID monitored already</returns>
		public virtual bool StartMonitoring(string clientID)
		{
			if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				System.Diagnostics.Trace.WriteLine("StartMonitoring ID " + clientID,"MTBCtrlBase");

			// A client that is already registered gets false and raises no event, so repeated
			// calls notify only once.
			if (!RegisterClientMonitoring(clientID))
				return false;

			OnMTBMonitoringChanged(true,clientID);

			return true;
		}

		/// <summary>
		/// This message will stop the automatic monitoring
		/// of the low level system by the middleware.
		/// Errors from the lower level system may or may
		/// not be transmitted.
		/// </summary>
    /// <returns>false, if clientID not monitored</returns>
		public virtual bool StopMonitoring(string clientID)
		{
			if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				System.Diagnostics.Trace.WriteLine("StopMonitoring ID " + clientID,"MTBCtrlBase");

			if (!UnregisterClientMonitoring(clientID))
				return false;

			OnMTBMonitoringChanged(false, clientID);

			// Returns true only when the last monitoring client leaves. E.g. with clients A and B
			// monitoring, StopMonitoring(A) removes A and raises the event but returns false;
			// StopMonitoring(B) then returns true.
			if (m_MonitoringClientIDs.Count > 0)
				return false;

			return true;
		}

		/// <summary>
		/// true, if the class is locked for any client
		/// </summary>
		public virtual bool IsLocked 
		{
			get
			{
				return m_IsLocked;
			}
			// The setter changes only the flag and leaves m_LockerClientID as it is; Lock and
			// Unlock keep the two in step.
			set
			{
				m_IsLocked=value;
			}
		}

		/// <summary>
		/// true, if the class is locked for the _clientID_
		/// </summary>
		/// <param name="clientID"></param>
		/// <returns></returns>
		public virtual bool IsLockedForClient(string clientID)
		{
			if (m_IsLocked)
			{
				if (clientID == m_LockerClientID)
					return true;
			}

			return false;
		}

		public virtual bool IsLockedForOtherClient(string clientID)
		{
			// only valid, when there is a lock
			if (m_IsLocked)
			{
				// Returns false while unlocked, so any client passes this check when no lock is
				// held.
				if (clientID != m_LockerClientID)
					return true;
			}

			return false;
		}

		/// <summary>
		/// This message will reserve the MTBObject for the clientID.
		/// </summary>
    /// <returns>false, if clientID was already locked</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public virtual bool Lock(string clientID)
		{
      // MethodImplOptions.Synchronized makes Lock and Unlock run one at a time per instance, so
      // two clients cannot both pass the lock check and set the owner.
      if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				System.Diagnostics.Trace.WriteLine("Lock ID " + clientID,"MTBCtrlBase");

			// The same client asking again gets false and raises no event; a different client gets
			// a NotPossibleBecauseLocked exception while the lock is held.
			if (m_LockerClientID == clientID)
				return false;

			if (m_IsLocked)
				throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.NotPossibleBecauseLocked);
			else
			{
				// there are cases where we are a pure monitoring component
				// but can be locked by a client (e.g. CS6EX)
				// because lock means monitor!! monitoring on signal
				if (!MTBClientMgr.Contains(clientID))
					throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), ZENLELIO.MTB.Api.MTBExceptionCode.ClientNotAvailable, clientID);
				
				// The owner is set before the flag and the event, so handlers already see the new
				// locker.
				m_LockerClientID = clientID;
				m_IsLocked= true;

				OnMTBLockingChanged(true);
			}
			return true;
		}

		/// <summary>
		/// This message will release a lock for the clientID.
		/// </summary>
    /// <returns>false, if clientID was not locked</returns>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public virtual bool Unlock(string clientID)
		{
      if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				System.Diagnostics.Trace.WriteLine("Unlock ID " + clientID,"MTBCtrlBase");

			// Only the current locker can release the lock; any other client, and any call while
			// nothing is locked, gets false and raises no event.
			if (!IsLockedForClient(clientID))
				return false;

			m_LockerClientID= "";
			m_IsLocked= false;

			OnMTBLockingChanged(false);
			return true;
		}

		/// <summary>
		/// Should make the calling thread sync with the hardware
		/// If the component does not support this, it should return with true
		/// Such components have to override this function
		/// </summary>
		/// <param name="timeout">in ms</param>
		/// <returns>true, if the hardware says it ready, false if there was a problem</returns>
		public virtual bool WaitReady(int timeout)
		{
			// The timeout in ms is converted to DateTime ticks of 100 ns each, so 500 ms gives
			// 5,000,000 ticks; TicksPerMillisecond is a long, so large timeouts do not overflow int.
			long timeoutTicks = timeout * TimeSpan.TicksPerMillisecond;

			DateTime start = DateTime.Now;

			// Polls every 10 ms; because IsBusy is false without monitors, an unmonitored
			// component returns true at once.
			while (IsBusy && ((DateTime.Now - start).Ticks < timeoutTicks))
				Thread.Sleep(10);

			// Checked once more after the loop, so a component that is still busy when the time
			// runs out returns false.
			if (IsBusy)
				return false;

			return true;
		}

		public virtual bool IsBusy 
		{ 
			get
			{ 
				if (!IsMonitoring)
					return false;

				return (m_BusyState != BusyState.NotBusy); 
			}
		}

    /// <summary>
    /// Disposes the components and un/locks the instance 
    /// </summary>
		protected override void Dispose(bool disposing)
		{
			// When disposing, the component unlocks on behalf of the current locker, which raises
			// a locking-changed event if a lock was held; the finally block makes sure the base
			// trace step still runs if that unlock throws.
			try
			{
				if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				{
					System.Diagnostics.Trace.WriteLine("Dispose","MTBCtrlBase");
					System.Diagnostics.Trace.Indent();
				}

				// Get rid of managed resources
				if (disposing)
				{
					// e.g. first unlock
					this.Unlock(m_LockerClientID);
				}
			}
			finally
			{
				base.Dispose(disposing);

				if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
					System.Diagnostics.Trace.Unindent();
			}
		}
	}
}
