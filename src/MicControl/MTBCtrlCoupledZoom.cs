/*
 * Presents two servo zooms, one for observation and one for illumination, as a single coupled zoom
 * component and tracks whether they are coupled. InitFromXML must run first: it creates both
 * servos by reflection from their XML class names, registers them on the device and gives them
 * this component's pred IDs before replacing its own. Monitoring, locking and busy state are then
 * forwarded to both servos. Coupling is set through SetZoomCouplingCmd and read through
 * ReadZoomCoupling, and a change in the read state is passed to subscribers asynchronously.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Description of the IMTBControlCoupledZoom implementation.
    /// </summary>
    public class MTBCtrlCoupledZoom : MTBCtrlComponent, IMTBCoupledZoom
	{
		#region Attributes

		/// <summary>
		/// Both servos stay null until InitFromXML has run, and every forwarding member
		/// dereferences them, so calling those members earlier throws NullReferenceException.
		/// </summary>
		protected MTBCtrlServo m_ObservationZoom;
		protected MTBCtrlServo m_IlluminationZoom;
		/// <summary>
		/// Cached coupling state; within this class it is refreshed only by GetZoomCoupling when
		/// not monitoring.
		/// </summary>
		protected MTBOnOff m_Coupled;
		private MTBCoupledZoomCouplingChangedHandler m_MTBZoomCouplingChangedEvent;
		#endregion


		#region EventHandler

		/// <summary>
		/// Compares with the cached state without updating it, so the caller must store the new
		/// value afterwards; an unchanged state raises nothing.
		/// </summary>
		public void OnZoomCouplingChanged (MTBOnOff onOff)
		{
			if (onOff == m_Coupled) {
				return;
			}
			if (m_MTBZoomCouplingChangedEvent != null) {
				// Each subscriber is dispatched separately with the state as its only argument; if
				// dispatching one throws, that subscriber is unsubscribed and traced, and the loop
				// continues over the snapshot that GetInvocationList returned.
				foreach (MTBCoupledZoomCouplingChangedHandler del in m_MTBZoomCouplingChangedEvent.GetInvocationList ()) {
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, del, new object[] {onOff});
					}
					catch (Exception exc)
					{
						m_MTBZoomCouplingChangedEvent -= del;
						AsyncHelper.TraceEventException(exc, m_MTBZoomCouplingChangedEvent);
					}
				}
			}
		}
		#endregion

		#region other methods

		public MTBCtrlCoupledZoom (MTBCtrlDevice device) : base (device)
		{
			m_Coupled = MTBOnOff.Off;
		}

		/// <summary>
		/// Virtual hook for a coupling change; this version sends nothing and returns false, so
		/// every SetZoomCoupling overload reports failure unless it is overridden.
		/// </summary>
		protected virtual bool SetZoomCouplingCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			return false;
		}

		/// <summary>
		/// Virtual hook for reading the coupling state; this version always returns Off.
		/// </summary>
		protected virtual MTBOnOff ReadZoomCoupling()
		{
			return MTBOnOff.Off;
		}

		#endregion
	
		
		#region IMTBComponent implementation

		public override void InitFromXML (XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) {
				return;
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose) {
				Trace.WriteLine("InitFromXML", "MTBCtrlCoupledZoom");
				Trace.Indent();
			}

			// Base configuration runs outside the try below, so its errors are not rewrapped as
			// this component's config-file error.
			base.InitFromXML (node, toCompare);
			MTBCtrlCoupledZoom compareZoom = null;
			if (toCompare != null) {
				// The cast throws InvalidCastException, outside the try, when toCompare is not a
				// MTBCtrlCoupledZoom.
				compareZoom = (MTBCtrlCoupledZoom)toCompare;
			}

			try {
				// A missing ObservationZoom element or Class attribute fails here with
				// NullReferenceException, which the catch turns into a config-file error.
				XmlNode obsZoomNode = node["ObservationZoom"];
				string classname = obsZoomNode.Attributes["Class"].InnerXml;
				// The Class attribute must name a type in this namespace of the executing assembly
				// at its own version; throwOnError true makes an unknown name throw instead of
				// returning null, and the type needs a public constructor taking the device.
				Type ctrlType = 
					System.Type.GetType (
								String.Format ( 
										"ZENLELIO.MTB.MicControl.{0}, MicControl, Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488", 
										classname, 
										System.Reflection.Assembly.GetExecutingAssembly ().GetName ().Version
								               ), 
							  	true
							  );  
				object[] args = new object[] { m_Device };
				m_ObservationZoom = (MTBCtrlServo)Activator.CreateInstance (ctrlType, args);
				MTBCtrlComponent toComp = null;
				if (toCompare != null) {
					toComp = compareZoom.m_ObservationZoom;
				}
				// Each servo is compared with the matching servo of the old instance, so their
				// ConfigurationHasChanged flags can be combined after the try.
				m_ObservationZoom.InitFromXML (obsZoomNode, toComp);
				m_Device.AddComponent (m_ObservationZoom);


				XmlNode illZoomNode = node["IlluminationZoom"];
				classname = illZoomNode.Attributes["Class"].InnerXml;
				ctrlType = 
					System.Type.GetType (
								String.Format ( 
										"ZENLELIO.MTB.MicControl.{0}, MicControl, Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488", 
										classname, 
										System.Reflection.Assembly.GetExecutingAssembly ().GetName ().Version
								               ), 
							  	true
							  );  
				m_IlluminationZoom = (MTBCtrlServo)Activator.CreateInstance (ctrlType, args);
				if (toCompare != null) {
					toComp = compareZoom.m_IlluminationZoom;
				}
				m_IlluminationZoom.InitFromXML (illZoomNode, toComp);
				m_Device.AddComponent (m_IlluminationZoom);

				// Tweak transmitted light zoom pred ID by setting its own pred ID to avoid
				// confusing clients with 2 zoom devices having the same component type.
				m_IlluminationZoom.TransmLightPredID = TransmLightPredID;

				TransmLightPredID = "MTBLightZoom";

				// Tweak observation light zoom pred ID by setting its own pred ID to avoid
				// confusing clients with 2 zoom devices having the same component type.
				m_ObservationZoom.ObservationPredID = ObservationPredID;
				ObservationPredID = "MTBZoom";

				// The observation zoom's AD range is narrowed to ushort, so only values within
				// 0..65535 reach the simulation unchanged.
				InitSimulationComponent (node, new object[] { m_Device.SimulationDevice, (ushort)m_ObservationZoom.MinPositionADValue, (ushort)m_ObservationZoom.MaxPositionADValue });
			} catch (Exception exc) {
				// Any failure inside the try, including type lookup or child configuration,
				// becomes one kInvalidConfigFile exception naming this component, with the
				// original as inner exception.
				throw new MTBException (MTBResource.Instance.GetResString ("errConfigFile"), MTBExceptionCode.kInvalidConfigFile, exc, new object[] { "CoupledZoom \"" + this.Name + "\"" });
			}
			if (toCompare != null) {
				if (m_ObservationZoom.ConfigurationHasChanged || m_IlluminationZoom.ConfigurationHasChanged) {
					m_ConfigurationHasChanged = true;
				}
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose) {
				Trace.Unindent();
			}
        }


		#endregion
		
		
		#region IMTBMonitored implementation

		public override bool StartMonitoring(string clientID)
		{
			// The servos are started only after the base accepts the client, and their own results
			// are ignored, so true reflects the base alone.
			if (!(base.StartMonitoring (clientID))) {
				return false;
			}
			
			m_ObservationZoom.StartMonitoring (clientID);
			m_IlluminationZoom.StartMonitoring (clientID);
			return true;
		}

		public override bool StopMonitoring(string clientID)
		{
			if (!(base.StopMonitoring (clientID))) {
				return false;
			}
			
			m_ObservationZoom.StopMonitoring (clientID);
			m_IlluminationZoom.StopMonitoring (clientID);
			return true;
		}

		#endregion

		#region IMTBLocked implementation

		public override bool Lock(string clientID)
		{
			// Locks base, then observation, then illumination, and releases the locks already
			// taken when a later one fails.
			if (!(base.Lock(clientID)))
				return false;
			if (!(m_ObservationZoom.Lock(clientID))) {
				base.Unlock(clientID);
				return (false);
			}
			if (!(m_IlluminationZoom.Lock(clientID))) {
				base.Unlock(clientID);
				m_ObservationZoom.Unlock(clientID);
				return (false);
			} else
				return (true);
		}

		public override bool Unlock(string clientID)
		{
			// Each unlock runs in its own statement, so all three are attempted even if one fails;
			// the result is true when at least one succeeded.
			bool baseUnlocked = base.Unlock(clientID);
			bool observationUnlocked = m_ObservationZoom.Unlock(clientID);
			bool illuminationUnlocked = m_IlluminationZoom.Unlock(clientID);
			return (baseUnlocked | observationUnlocked | illuminationUnlocked);
		}

		#endregion

		#region IMTBCtrlBusyState implementation

		public override BusyState IsBusyState
		{
			get {
				// The busy states are combined bitwise, so any flag set in either servo is
				// reported.
				return (m_ObservationZoom.IsBusyState | m_IlluminationZoom.IsBusyState);
			}
		}

		#endregion


		#region IMTBCoupledZoom implementation

		public IMTBCoupledZoomZoom ObservationZoom
		{
			get {
				return m_ObservationZoom;
			}
		}

		public IMTBCoupledZoomZoom IlluminationZoom
		{
			get {
				return m_IlluminationZoom;
			}
		}

		public bool SetZoomCoupling (MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
   			// Rejects the call when any lock is held; the clientID overloads reject only a lock
   			// held by another client.
   			if (IsLocked) {
				throw new MTBException ( MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.kLocked );
			}
			return SetZoomCouplingCmd(onOff, mode, timeout);
		}

		public bool SetZoomCoupling (MTBOnOff onOff, MTBCmdSetModes mode)
		{
            if (IsLocked)
            {
				throw new MTBException ( MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.kLocked );
			}
			// Without a timeout argument, -1 is passed on as the timeout.
			return SetZoomCouplingCmd(onOff, mode, -1);
		}

		public bool SetZoomCoupling (string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
		{
			if (IsLockedForOtherClient(clientID)) {
				throw new MTBException ( MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.kWrongLockingID );
			}
			return SetZoomCouplingCmd(onOff, mode, timeout);
		}

		public bool SetZoomCoupling (string clientID, MTBOnOff onOff, MTBCmdSetModes mode)
		{
			if (IsLockedForOtherClient(clientID)) {
				throw new MTBException ( MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.kWrongLockingID );
			}
			return SetZoomCouplingCmd(onOff, mode, -1);
		}

		public MTBOnOff GetZoomCoupling()
		{
			if (!IsMonitoring) {
				// Hardware is read only when not monitoring; otherwise the cached value is
				// returned. The event is raised before caching because OnZoomCouplingChanged
				// compares with the old value, so swapping these lines would suppress every
				// notification.
				MTBOnOff onOff = ReadZoomCoupling ();
				OnZoomCouplingChanged (onOff);
				m_Coupled = onOff;
			}
			return m_Coupled;
		}
		#endregion

		#region Events

		public event MTBCoupledZoomCouplingChangedHandler MTBZoomCouplingChangedEvent
        {
            // Synchronized serialises add and remove on this instance, so concurrent subscriptions
            // cannot overwrite each other's delegate combine.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
				m_MTBZoomCouplingChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
				m_MTBZoomCouplingChangedEvent -= value;
            }
        }

        #endregion
    }
}
