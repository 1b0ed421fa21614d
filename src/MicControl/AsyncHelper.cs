/*
 * Raises the events of the hardware model without blocking the raiser. A fire-and-forget call
 * starts the subscriber on a pool thread through BeginInvoke; the completion callback ends it with
 * EndInvoke, which cleans up after the call and surfaces a failure of the subscriber, which is
 * then traced. A failure to start the call is thrown to the raiser, which unsubscribes the
 * delegate and traces it through TraceEventException.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Asynchronous invocation of event subscribers.
	/// </summary>
	public static class AsyncHelper
	{
		private delegate void DelegateWrapper(Delegate d, object[] args);

		private static readonly DelegateWrapper m_Wrapper = new DelegateWrapper(InvokeWrappedDelegate);

		private static void InvokeWrappedDelegate(Delegate d, object[] args)
		{
			d.DynamicInvoke(args);
		}

		/// <summary>
		/// Calls d with args on a pool thread and returns at once; caller names the raiser in the
		/// trace of a failed call.
		/// </summary>
		public static void FireAndForget(string caller, Delegate d, params object[] args)
		{
			m_Wrapper.BeginInvoke(d, args, delegate(IAsyncResult ar)
			{
				try
				{
					m_Wrapper.EndInvoke(ar);
				}
				catch (Exception ex)
				{
					if (MTBConnectionCenter.MTBTraceSwitch.TraceError)
						Trace.WriteLine(caller + ": event subscriber failed: " + ex.Message, "AsyncHelper");
				}
			}, null);
		}

		/// <summary>
		/// Fire and forget without a raiser name.
		/// </summary>
		public static void FireAndForgetRaw(Delegate d, params object[] args)
		{
			FireAndForget(string.Empty, d, args);
		}

		/// <summary>
		/// Calls d with args on a pool thread and sets ack when the call has returned or failed.
		/// </summary>
		public static void FireAcknowledge(Delegate d, ManualResetEvent ack, object[] args)
		{
			m_Wrapper.BeginInvoke(d, args, delegate(IAsyncResult ar)
			{
				try
				{
					m_Wrapper.EndInvoke(ar);
				}
				catch (Exception ex)
				{
					if (MTBConnectionCenter.MTBTraceSwitch.TraceError)
						Trace.WriteLine("event subscriber failed: " + ex.Message, "AsyncHelper");
				}
				try
				{
					ack.Set();
				}
				catch (ObjectDisposedException)
				{
					// the raiser stopped waiting and closed the handle
				}
			}, null);
		}

		/// <summary>
		/// Traces a subscriber that could not be called; remaining holds the subscribers left.
		/// </summary>
		public static void TraceEventException(Exception ex, Delegate remaining)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceError)
				Trace.WriteLine(string.Format("event subscriber removed ({0} left): {1}",
					remaining == null ? 0 : remaining.GetInvocationList().Length, ex.Message), "AsyncHelper");
		}

		/// <summary>
		/// Called when a client logs out. Calls in flight hold no per-client state, so there is
		/// nothing to release.
		/// </summary>
		public static void DisposeClient(string clientID)
		{
		}
	}
}
