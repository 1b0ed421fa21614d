/*
 * The client layer's own small types: the delegate through which Init starts the hardware model
 * asynchronously, and the util and monitor services handed to clients.
 */
using System;

namespace ZENLELIO.MTB.ClientLayer
{
	/// <summary>
	/// Starts the hardware model; BeginInvoke runs it on a pool thread.
	/// </summary>
	public delegate bool StartMTBAsyncDelegate();

	/// <summary>
	/// Utility service handed to clients through GetUtil.
	/// </summary>
	public class MTBUtil : MarshalByRefObject, ZENLELIO.MTB.Api.IMTBUtil
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>
	/// Monitor service handed to clients through GetMTBMonitor; one per server.
	/// </summary>
	public class MTBMonitor : MarshalByRefObject, ZENLELIO.MTB.Api.IMTBMonitor
	{
		private static readonly MTBMonitor m_Instance = new MTBMonitor();

		public static MTBMonitor Instance
		{
			get { return m_Instance; }
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
