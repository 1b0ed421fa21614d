/*
 * Trigger of an axis: the trigger modes the axis offers. An axis driver creates it in
 * MTBCtrlAxis.CreateTrigger; the axis hands it the modes of its configuration before
 * InitFromHardware.
 */
using System;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Trigger settings of an axis.
	/// </summary>
	public class MTBAxisTrigger : MarshalByRefObject, IMTBAxisTrigger
	{
		protected MTBAxisTriggerMode m_AvailableTriggerModes = MTBAxisTriggerMode.NONE;

		public MTBAxisTrigger()
		{
		}

		/// <summary>
		/// Infinite lifetime, like the components that hand the trigger out.
		/// </summary>
		[System.Security.Permissions.SecurityPermissionAttribute
			(System.Security.Permissions.SecurityAction.LinkDemand, 
			Flags=System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
		public override Object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Trigger modes the axis offers (set by the axis from its configuration).
		/// </summary>
		public MTBAxisTriggerMode AvailableTriggerModes
		{
			get {return m_AvailableTriggerModes;}
			set {m_AvailableTriggerModes = value;}
		}

		/// <summary>
		/// Reads the trigger settings from the hardware; a driver overrides it. The base has
		/// nothing to read.
		/// </summary>
		public virtual bool InitFromHardware()
		{
			return true;
		}
	}
}
