using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Xml;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;

using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>Base Class for MTBKernel-components.
	/// </summary>
	public class MTBCtrlComponent : MTBCtrlBase, IMTBComponent
	{
		/// <summary>Constructor.
		/// </summary>
		public MTBCtrlComponent(MTBCtrlDevice device) : base()
		{
			m_Device = device;
			m_ID = "";
			m_CanID = -1;
			m_Position = -1;
			m_TargetPosition = int.MinValue;
			m_PositionStatusByte = -1;
			m_PositionStatusBit = -1;
			m_StatusByteInfo = new ArrayList();
			m_SyncTimeout = 2000;
			m_Motorization = MTBMotorization.None;
			m_SettledEvent = new AutoResetEvent(false);
			m_ObservationPathNode = new MTBLightPathNode(this);
			m_TransmittedLightPathNode = new MTBLightPathNode(this);
			m_ReflectedLightPathNode = new MTBLightPathNode(this);
			m_ObservationPredID = "";
			m_TransmLightPredID = "";
			m_ReflLightPredID = "";
			m_MagnificationParameters = new MagnificationParameters(1.0, -1.0, 1.0, 1.0, null);
			m_SleepIfStatusByteChanged = -1;
			m_AvailableCmdSetModes = new Dictionary<string, MTBCmdSetModes>();
		}

		#region Properties
        /// <summary>The ID of this component.</summary>
		public string ID
		{
			get {return m_ID;}
		}

        /// <summary>The CanId of this component. -1 if nto defined.</summary>
		public int CanID
		{
			get {return m_CanID;}
		}

        /// <summary>The Device this component is part of.</summary>
		public MTBCtrlDevice Device
		{
			get {return m_Device;}
		}

		/// <summary>The ID of the observation path predecessor.</summary>
		public string ObservationPredID
		{
			get {return m_ObservationPredID;}
			set {m_ObservationPredID = value;}
		}

		/// <summary>The ID of the reflected light predecessor.</summary>
		public string ReflLightPredID
		{
			get {return m_ReflLightPredID;}
			set {m_ReflLightPredID = value;}
		}

		/// <summary>The ID of the transmitted light predecessor.</summary>
		public string TransmLightPredID
		{
			get {return m_TransmLightPredID;}
			set {m_TransmLightPredID = value;}
		}
		#endregion

		#region	virtual Functions
		/// <summary>Implements the calling of synchromous functions.
		/// </summary>
		protected virtual bool DoSynchronous(MTBCmdSetModes mode, int timeout)
		{
			// A command set without the Synchron flag returns at once and counts as success;
			// nothing is waited for.
			if ((mode & MTBCmdSetModes.Synchron) == 0)
				return true;

			// Monitoring is started here only if no client was monitoring already, and it is
			// stopped again after the wait only in that case, so an existing client's monitoring
			// is left alone.
			bool monitor = false;
			if (!IsMonitoring)
			{
				// Position is set to int.MinValue before monitoring starts, so the first reported
				// position always counts as a change, even if it equals the old value.
				m_Position = int.MinValue;
				StartMonitoring("MTBServer");
				monitor = true;
			}
			// Waits for the settle signal; a negative timeout means "use the configured
			// m_SyncTimeout", so passing -1 waits 2000 ms unless CmdSetTimeout in the config set
			// another value.
			bool res = m_SettledEvent.WaitOne((timeout >= 0) ? timeout : m_SyncTimeout, false);

			if (monitor)
				StopMonitoring("MTBServer");
			if (!res)
			{
				// On a timeout, one normal-priority call is made. It lowers the high-priority
				// counter that a command raised before calling this method. Without it, monitoring
				// would stay at high priority.
				ChangePositionMonitoring(MTBMonitoringPriorities.Normal);
				return false;
			}

			return true;
		}
		#endregion

		/// <summary>CO1 070143: Can get lightpath problems when removing the LightPathNode and keep the Observationpath node of the 
		///						 remaining object id default instead of the retained magnification.
		/// </summary>
		/// <remarks>CO1 078165: The magnification was in some cases wrong after removing lightpath node, 
		///						 because "RemoveLightPathNode" was called without setting magnification after the last change of magnification.
		/// </remarks>
		public void RemoveLightPathNode()
		{
			// Neutral magnification is used when this node has no predecessor in the observation
			// path.
			MagnificationParameters currentMagnParams = new MagnificationParameters(1.0, -1.0, 1.0, 1.0, null); //default neutral values
			MTBCtrlComponent neighbourCtrl;
			//CO2 087215: If component had neighbor, update the totalMagnification with the value of the neighbor after removing the node.
			if ((neighbourCtrl = m_ObservationPathNode.GetPredecessor().CtrlComponent) != null)
			{
				// The predecessor's parameters are read before the nodes are removed, because the
				// link is gone after Remove. Successors then get the predecessor's magnification
				// instead of this component's.
				currentMagnParams = neighbourCtrl.m_MagnificationParameters;
			}
			m_ObservationPathNode.Remove();
			m_TransmittedLightPathNode.Remove();
			m_ReflectedLightPathNode.Remove();
			// The update runs after the removal and goes to the successors themselves, so they get
			// the predecessor's magnification without this component's own factor.
			foreach (MTBLightPathNode.NodeInfo successor in m_ObservationPathNode.GetSuccessors())
				successor.CtrlComponent.UpdateTotalMagnification(currentMagnParams);
		}

		#region Functions
		/// <summary>Update the internal magnification with the stored Observation Path Node.
		/// This needs to be overridden in classes that contain a magnification value!
		/// Base implementation just calls the same function for all successors.
		/// When overriding, make those calls before using the new value!
		/// </summary>
		public virtual void UpdateTotalMagnification(MagnificationParameters magnParams)
		{
			// The same parameter object is passed on to every successor. Overrides that apply
			// their own magnification must call the successors first, as the summary says.
			m_MagnificationParameters = magnParams;
			//Update all Successors:
			for (int i = 0; i < m_ObservationPathNode.GetSuccessors().Count; i++)
			{
				((MTBLightPathNode.NodeInfo)(m_ObservationPathNode.GetSuccessors()[i])).CtrlComponent.UpdateTotalMagnification(magnParams);
			}
		}

		/// <summary>Init the associated Simulation Object.
		/// </summary>
		protected void InitSimulationComponent(XmlNode node, params object[] arguments)
		{
			// Simulation objects are created only for simulated devices that have a
			// SimulationClass entry in their configuration; otherwise this method does nothing.
			if (!m_Device.Simulated)
			{
				return;
			}

			if (node == null)
				return;

			XmlNode n = node["SimulationClass"];
			if (n == null)
				return;

			string className = n.InnerXml;
			// The simulation type is resolved in the MTBSimulation assembly, which is expected to
			// carry the same version as the executing assembly. Type.GetType with throwOnError
			// true throws if the type cannot be loaded.
			string fullTypeName = String.Format("{0},MTBSimulation , Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488",
				className, Assembly.GetExecutingAssembly().GetName().Version.ToString());
			Type t = Type.GetType(fullTypeName, true);

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < arguments.Length; i++)
				{
					// Each argument is converted with ToString, so a null argument throws here,
					// but only when verbose tracing is on.
					sb.Append(arguments[i].ToString() + ", ");
				}
				Trace.WriteLine("Class: " + className + "Arguments: " + sb.ToString(), "InitSimulationComponent");
			}

			// The arguments must match a constructor of the simulation class exactly in count and
			// in order.
			object comp = Activator.CreateInstance(t, arguments);
			if (node["Simulation"] != null)
				((IMTBSimComponent)comp).InitFromXML(node["Simulation"]);
			m_Device.SimulationDevice.AddComponent(comp);
		}
		
		/// <summary>Virtual Notification callback, when position changed.  Position it value from scope
		/// </summary>
		public virtual void OnPositionChanged(int position) {}
		
		/// <summary>Save position to member value, called by driver.
		/// </summary>
		public virtual void UpdatePosition(int position)
		{
			// OnPositionChanged runs before m_Position is assigned, so an override can still read
			// the previous position from m_Position.
			OnPositionChanged(position);
			m_Position = position;
		}

		/// <summary>Virtual Notification callback, when position is settled.  Position it value from scope
		/// </summary>
		public virtual void OnPositionSettled(int position) {}
		
		/// <summary>Save position to member value, called by driver.
		/// </summary>
		public virtual void UpdateSettled(int position)
		{
			// A settled position is also reported as a position change first, and then as settled.
			UpdatePosition(position);
			OnPositionSettled(position);
			m_SettledPosition = position;
		}
		
		// Getter for the settled-event member.
		public AutoResetEvent SettledEvent
		{
			get { return m_SettledEvent; }
		}

        /// <summary>
        /// change monitoring: use high priority if you are a "new command" . non changing methods could have lower priority
        /// </summary>
        /// <param name="priority"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ChangePositionMonitoring(MTBMonitoringPriorities priority)
        {
            // is the component still monitored?
            if (IsMonitoring == false)
                return;

            // check high priority counter
            if (priority == MTBMonitoringPriorities.HighPriority)
            {
                // high priority. count monitoring commands
                m_PositionHighPriorityCounter++;
                // The counter works like a reference count. Only the first high-priority request
                // (counter goes 0 to 1) switches the device monitoring, and later ones only add to
                // the count. For example, two overlapping commands raise it to 2, and the switch
                // back to normal happens only when the second release brings it to 0.
                if (m_PositionHighPriorityCounter > 1)
                    return; // do not change to normal priority
            }
            else
            {
                // normal priority
                if (m_PositionHighPriorityCounter > 0)
                    m_PositionHighPriorityCounter--;
                else
                    return; // don't change if counter is 0

                // Normal priority is restored only by the release that brings the counter back to
                // 0. A release while the counter is already 0 is ignored, so the counter never
                // goes negative.
                if (m_PositionHighPriorityCounter > 0) // we can restart flushing if counter is 0   
                    return;  // do not change if still high priority commands are executed
            }

            // nonexclusive function, because getting heartbeat during monitoring is exceptional or historical
            // and heartbeats can appear in many places in the code.
            if (m_MonitorStatusByte && (m_StatusByteInfo.Count > 0))
            {
                // looking for position? The context decides whether it is poll from heartbeat irregularity (going back)
                m_Device.ChangeMonitoring(string.Empty, priority);
            }
            else
            {
                // The monitoring ID depends on the monitoring mode. In status-byte mode no
                // position monitor was registered, so an empty ID is passed; otherwise the ID
                // saved by StartMonitoring is used.
                m_Device.ChangeMonitoring(m_PositionChangedMonitoringID, priority);
            }
        }

        /// <summary>
        /// CO1: change monitoring: use high priority if you are a "new command" . non changing methods could have lower priority
        /// </summary>
        /// <param name="priority"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ChangeStatusMonitoring(MTBMonitoringPriorities priority)
        {
            // is the component still monitored?
            if (IsMonitoring == false)
                return;

            // check high priority counter
            if (priority == MTBMonitoringPriorities.HighPriority)
            {
                // high priority. count monitoring commands
                m_StatusHighPriorityCounter++;
                // Same reference-count rule as in ChangePositionMonitoring, but applied to the
                // status monitor and its own counter.
                if (m_StatusHighPriorityCounter > 1)
                    return; // do not change to normal priority
            }
            else
            {
                // normal priority
                if (m_StatusHighPriorityCounter > 0)
                    m_StatusHighPriorityCounter--;
                else
                    return; // don't change if counter is 0

                if (m_StatusHighPriorityCounter > 0) // we can restart flushing if counter is 0   
                    return;  // do not change if still high priority commands are executed
            }
            // m_StatusMonitoringID is empty when StartMonitoring never registered a status
            // monitor, for example on CAN29 or when base monitoring failed.
            m_Device.ChangeMonitoring(m_StatusMonitoringID, priority);
        }

		/// <summary>Method for sending messages.
		/// </summary>
		public bool SendMessage(Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, object data)
		{
			return SendMessage(cmdClass, cmdNr, cmdSubNr, null, data);
		}

		/// <summary>Method for sending messages.
		/// </summary>
		public bool SendMessage(Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, Int16? procID, object data)
		{
			bool ret = true;
			// With no CAN port open, nothing is sent and the method returns false.
			if (m_Device.CanPort == null)
				return false;

			// CAN29 or CAN11 framing is chosen from m_IsCan29. A SubBus component also needs its
			// own CAN-ID in the address field.
			CZCANSRVLib.CZCom_MessageType type = m_IsCan29 ? CZCANSRVLib.CZCom_MessageType.MsgStdCan29Command : CZCANSRVLib.CZCom_MessageType.MsgStdCan11Command;

			if (m_IsSubBus)
			{
				// 16 is the host address. When procID is null, the device's default process ID is
				// used.
				ret = m_Device.CanPort.SendMessageSubbus(type, (short)m_Device.CanNodeAddress, 
					(short)16,	/* HOST */ (short)m_CanID, 
					cmdClass, cmdNr, cmdSubNr, (!procID.HasValue)? m_Device.CanProcID : procID.Value, data);
			}
			else
			{
				ret = m_Device.CanPort.SendMessage(type, (short)m_Device.CanNodeAddress, 
					(short)16,	/* HOST */
					cmdClass, cmdNr, cmdSubNr, (!procID.HasValue)? m_Device.CanProcID : procID.Value, data);			
			}
			return ret;
		}

		/// <summary>Method for reading messages.
		/// </summary>
		public bool SendReadMessage(Int16 cmdClass, Int16 cmdNr, Int16 cmdSubNr, object data, out object answer)
		{
			bool ret = true;
			if (m_Device.CanPort == null)
			{
				// answer is always set, even on failure, because out parameters must be assigned.
				answer = null;
				return false;
			}

			if (m_IsCan29)
			{
				// unbufferd message, answer must be read
				if (m_IsSubBus)
				{
					ret = m_Device.CanPort.SendReadCan29MsgSubbus((short)m_CanID, 
						(short)m_Device.CanNodeAddress, (short)16, /* HOST */
						cmdClass, cmdNr, cmdSubNr, data, out answer, m_Device.CanProcID, 0);
				}
				else
				{
					ret = m_Device.CanPort.SendReadCan29Msg((short)m_Device.CanNodeAddress,
						(short)16, /* HOST */
						cmdClass, cmdNr, cmdSubNr, data, out answer, m_Device.CanProcID, 0);
				}
			}
			else
			{
				string ans;
				// On CAN11 the request must be a string query and the answer comes back as a
				// string; any other data type throws InvalidCastException here.
				string query = (string)data;
				if (m_IsSubBus)
				{
					ret = m_Device.CanPort.SendReadCan11MsgSubbus((short)m_Device.CanNodeAddress,
						(short)16,	/* HOST */
						(short)m_CanID, query, out ans, m_Device.CanProcID);
				}
				else
				{
					ret = m_Device.CanPort.SendReadCan11Msg((short)m_Device.CanNodeAddress,
						(short)16,	/* HOST */
						query, out ans, m_Device.CanProcID);
				}
				answer = ans;
			}

			return ret;
		}

		public override MTBClientManager MTBClientMgr
		{
			get 
			{
				return m_Device.MTBClientMgr;
			}
		}

		/// <summary>Initialize from XML Element.
		/// </summary>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null)
				return;

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("InitFromXML", "MTBCtrlComponent");
				Trace.Indent();
			}

			base.InitFromXML(node, toCompare);

			try
			{
				// get component-id
				m_ID = node.Attributes["MTBId"].InnerXml;

				// get CanId if defined
				XmlNode n = node.Attributes["CANId"];
				if (n != null)
					// note hexadezimal conversion
					m_CanID = Int32.Parse( (n.InnerXml.Length > 0)? n.InnerXml : "0" , System.Globalization.NumberStyles.AllowHexSpecifier );

				n = node["MonitorStatusByte"];
				if (n != null)
					m_MonitorStatusByte = Boolean.Parse(n.InnerXml);

				n = node["CmdSetTimeout"];
				if (n != null)
					m_SyncTimeout = Int32.Parse(n.InnerXml);

				n = node["Motorization"];
				if (n != null)
					m_Motorization = (MTBMotorization) Int16.Parse(n.InnerXml);

				// Sleep an Parameter, um CPU des Masters niedriger zu halten
				n = node["SleepIfStatusByteChanged"];
				if (n != null)
					m_SleepIfStatusByteChanged = Int32.Parse(n.InnerXml);

				// A status-byte monitor is registered only if a derived class has set
				// m_PositionStatusByte before this point; the constructor sets it to -1.
				if (m_PositionStatusByte >= 0)
				{
					MonitorInfo monitorInfo = new MonitorInfo(m_PositionStatusByte, m_PositionStatusBit,
						new MTBStatusMonitoringDelegate(DoStatusByteMonitoring), m_SleepIfStatusByteChanged);
					m_StatusByteInfo.Add(monitorInfo);
				}					

				// light path predecessor component
				n = node["ObsPredec"];
				if (n != null)
				{
					m_ObservationPredID = n.InnerXml;
				}

				n = node["TLPredec"];
				if (n != null)
				{
					m_TransmLightPredID = n.InnerXml;
				}

				n = node["RLPredec"];
				if (n != null)
				{
					m_ReflLightPredID = n.InnerXml;
				}
			}
			catch (Exception e)
			{
				// Any parse or missing-tag error in this block is rethrown as a configuration
				// error that names this component.
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),ZENLELIO.MTB.Api.MTBExceptionCode.TAG_NOT_FOUND,
					e, new object[] {String.Concat("Component \"", Name, "\"")});
			}

			// Save Config-Changes for next InitFromXML() call:
			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				// Only changes to MonitorStatusByte or Motorization mark the configuration as
				// changed. The timeout and sleep values are copied into the compared object
				// instead.
				MTBCtrlComponent compToCompare = toCompare as MTBCtrlComponent;
				if (m_MonitorStatusByte != compToCompare.m_MonitorStatusByte
					|| m_Motorization != compToCompare.m_Motorization
					)
				{
					m_ConfigurationHasChanged = true;
				}
				compToCompare.m_SyncTimeout = m_SyncTimeout;
				compToCompare.m_SleepIfStatusByteChanged = m_SleepIfStatusByteChanged;
			}

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.Unindent();
			}
		}

		/// <summary>Initialize after config file is read
		/// </summary>
		public override void Init()
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("Init", "MTBCtrlComponent");
				Trace.Indent();
			}
			base.Init();
			// initialise light path
			// every component should already be initialised
			MTBCtrlComponent predComp = m_Device.GetRootCtrl().GetComponentCtrl(m_ObservationPredID);
			// A predecessor ID that is unknown or points to this component itself leaves the path
			// unlinked, which avoids a self-loop. All components must already be created, because
			// the root controller looks them up by ID.
			if (predComp != null && predComp != this) 
			{
				// Links are made in both directions: this node learns its predecessor, and the
				// predecessor adds this node as a successor.
				m_ObservationPathNode.SetPredecessor(new MTBLightPathNode.NodeInfo(predComp, predComp.m_ObservationPathNode));
				predComp.m_ObservationPathNode.AddSuccessor(new MTBLightPathNode.NodeInfo(this, m_ObservationPathNode));
			}

			predComp = m_Device.GetRootCtrl().GetComponentCtrl(m_TransmLightPredID);
			if (predComp != null && predComp != this) 
			{
				m_TransmittedLightPathNode.SetPredecessor(new MTBLightPathNode.NodeInfo(predComp, predComp.m_TransmittedLightPathNode));
				predComp.m_TransmittedLightPathNode.AddSuccessor(new MTBLightPathNode.NodeInfo(this, m_TransmittedLightPathNode));
			}

			predComp = m_Device.GetRootCtrl().GetComponentCtrl(m_ReflLightPredID);
			if (predComp != null && predComp != this) 
			{
				m_ReflectedLightPathNode.SetPredecessor(new MTBLightPathNode.NodeInfo(predComp, predComp.m_ReflectedLightPathNode));
				predComp.m_ReflectedLightPathNode.AddSuccessor(new MTBLightPathNode.NodeInfo(this, m_ReflectedLightPathNode));
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.Unindent();
			}
		}

		/// <summary>Initialise data from hardware.
		/// </summary>
		public override bool InitFromHardware()
		{
			if (!(base.InitFromHardware()))
				return false;

			// A component without motorization has nothing more to read from the hardware.
			if (m_Motorization == MTBMotorization.None)
				return true;
			
			return true;
		}

		/// <summary>Start monitoring. if first client, init events.
		/// </summary>
		public override bool StartMonitoring(string clientID)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				Trace.WriteLine("StartMonitoring " + Name + " for client: " + clientID, "MTBCtrlComponent");

			// register for periodic events
			bool ret = base.StartMonitoring(clientID);
			// CAN29 components register no timer-driven monitors; only the base registration
			// applies to them.
			if (!m_IsCan29)
			{
				// no periodic events for CAN29
				if (ret)
				{
					// start monitoring for status either position or StatusByte
					m_StatusMonitoringID = m_Device.StartMonitoring(m_ID, 
						new MTBMonitoringDelegate(this.DoStatusMonitoring));
				}
				// start monitoring for position/StatusBits
				if (m_MonitorStatusByte && (m_StatusByteInfo.Count > 0))
				{
					// In status-byte mode the status-byte monitor is registered even when base
					// registration failed, and the key is clientID plus m_ID.
					m_Device.StartSBMonitoring(clientID + m_ID, 
						(MonitorInfo[]) m_StatusByteInfo.ToArray(typeof(MonitorInfo)));
				}
				else
				{
					// no statusbytes monitoring. go ahead
					if (!ret)
						return false;

					// start monitoring for position
					m_PositionChangedMonitoringID = m_Device.StartMonitoring(m_ID, 
						new MTBMonitoringDelegate(this.DoPositionChangedMonitoring));
					// start monitoring for movement if motorized
					m_MotorMoveMonitoringID = m_Device.StartMonitoring(m_ID, 
						new MTBMonitoringDelegate(this.DoMotorMoveMonitoring));
				}
			}
			return ret;
		}

		/// <summary>Stop monitoring.
		/// </summary>
		public override bool StopMonitoring(string clientID)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				Trace.WriteLine("StopMonitoring " + Name + " for client: " + clientID, "MTBCtrlComponent");

			bool ret = base.StopMonitoring(clientID);
			if (!m_IsCan29)
			{
				// Each monitor ID is cleared after it is stopped, so calling StopMonitoring again
				// does not stop it twice.
				if (ret && !string.IsNullOrEmpty(m_StatusMonitoringID))
				{
					// stop monitoring for status either position or StatusByte
					m_Device.StopMonitoringInternal(m_StatusMonitoringID);
					m_StatusMonitoringID = string.Empty;
				}
				// stop monitoring for position/StatusBits
				if (m_MonitorStatusByte && (m_StatusByteInfo.Count > 0))
				{
					// This must use the same clientID + m_ID key that StartMonitoring used.
					m_Device.StopSBMonitoring(clientID + m_ID, (MonitorInfo[]) 
						m_StatusByteInfo.ToArray(typeof(MonitorInfo)));
				}
				else
				{
					if (!ret)
						return false;
					if (!string.IsNullOrEmpty(m_PositionChangedMonitoringID))
					{
						// stop monitoring for position
						m_Device.StopMonitoringInternal(m_PositionChangedMonitoringID);
						m_PositionChangedMonitoringID = string.Empty;
					}
					if (!string.IsNullOrEmpty(m_MotorMoveMonitoringID))
					{
						// stop monitoring for movement
						m_Device.StopMonitoringInternal(m_MotorMoveMonitoringID);
						m_MotorMoveMonitoringID = string.Empty;
					}
				}
			}
			return ret;
		}

		/// <summary>from IMTBComponent. get the device
		/// </summary>
		public IMTBDevice GetDevice()
		{ 
			return m_Device;
		}

		/// <summary>Property for synchronous command set timeout
		/// </summary>
		public int SyncTimeout
		{
			get {return m_SyncTimeout;}
			set {m_SyncTimeout = value;}
		}

		/// <summary>from IMTBComponent. get the motorization 
		/// </summary>
		public MTBMotorization Motorization
		{
			get {return m_Motorization;}
		}
		#endregion

		#region From IMTBComponent
		/// <summary> From IMTBComponent, returns the first light path node for the observation light path
		/// </summary>
		public IMTBLightPathNode ObservationPathNode
		{
			get 
			{ 
				return m_ObservationPathNode; 
			}
		}

		/// <summary> From IMTBComponent, returns the first light path node for the reflected light path
		/// </summary>
		public IMTBLightPathNode ReflectedLightPathNode
		{
			get 
			{ 
				return m_ReflectedLightPathNode; 
			}
		}

		/// <summary> From IMTBComponent, returns the first light path node for the transmitted light path
		/// </summary>
		public IMTBLightPathNode TransmittedLightPathNode
		{
			get 
			{ 
				return m_TransmittedLightPathNode; 
			}
		}

        #endregion

        #region Command Sets mode

        /// <summary>
        /// Get available command mode for this component
        /// </summary>
        /// <param name="functionName">function name</param>
        /// <returns>available mode for this component</returns>
        public MTBCmdSetModes AvailableCmdSetModes(string functionName)
		{
			// Keys of m_AvailableCmdSetModes are expected in upper case, so the lookup ignores
			// case.
			functionName = functionName.ToUpperInvariant();
			MTBCmdSetModes cmdSetModes;
			if (!m_AvailableCmdSetModes.TryGetValue(functionName, out cmdSetModes))
			{
				// If the exact upper-case name is not found, trailing digits and underscores are
				// removed and the lookup is tried again. For example, "MOVE_2" falls back to
				// "MOVE". If neither is found, the result is the enum's default value.
				functionName = functionName.TrimEnd(new char[]{'_', '1', '2', '3', '4', '5', '6', '7', '8', '9', '0'});
				m_AvailableCmdSetModes.TryGetValue(functionName, out cmdSetModes);
			}
			return cmdSetModes;
		}

		#endregion	//Command Sets mode
		
        #region status byte monitoring
        /// <summary>General status monitoring, raised by timer. Asks for the statusbyte. Must be overridden.
		/// </summary>
		public virtual void DoStatusMonitoring()
		{}

		/// <summary>method for monitoring statusbyte
		/// </summary>
		public virtual void DoStatusByteMonitoring(int byteNr, int bitNr, bool isSet, bool wasSet)
		{}

		/// <summary>method for monitoring CAN-Events
		/// </summary>
		public virtual void DoPositionChangedMonitoring()
		{}

		/// <summary>method for monitoring CAN-Events
		/// </summary>
		public virtual void DoMotorMoveMonitoring()
		{}

	#endregion	// status byte monitoring

	#region IDisposable Members

	/// <summary>Dispose unmanaged members.
	/// </summary>
	/// <param name="disposing">If false, we are in the destructor and don't need to call other objects.</param>
    protected override void Dispose(bool disposing)
    {
        try
        {
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("Dispose", "MTBCtrlComponent");
                Trace.Indent();
            }
            if (disposing)
            {
                // The event is closed only on explicit disposal. After that, any wait on
                // SettledEvent throws ObjectDisposedException.
                m_SettledEvent.Close();
            }
        }
        finally
        {
            // The base Dispose runs in finally, so it is always called, even if tracing throws.
            base.Dispose(disposing);
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
        }
    }
	#endregion

	#region Member variables
		/// <summary>Reference to the Device.
		/// </summary>
        protected MTBCtrlDevice m_Device;

		/// <summary>The ID of this component.
		/// </summary>
        protected string m_ID;

		/// <summary>The CAN-ID of this component.
		/// </summary>
        protected int m_CanID;

		/// <summary>Posiiton.
		/// </summary>
		protected int m_Position;

		/// <summary>TargetPosition.
		/// </summary>
		protected int m_TargetPosition;

		/// <summary>latest position that was sent back as "settled" from the hardware.
		/// </summary>
		protected int m_SettledPosition;

		/// <summary>Monitor status byte or poll position and motormove
		/// </summary>
		protected bool m_MonitorStatusByte;

		/// <summary> poll position and motormove
		/// </summary>
		protected short m_PositionStatusByte;

		/// <summary> status monitoring: bit 1
		/// </summary>
		protected short m_PositionStatusBit;

		/// <summary> status monitoring: bit 2
		/// </summary>
		protected short m_MotorMoveStatusByte;

		/// <summary>Array of monitoring infos on status bytes
		/// </summary>
		protected ArrayList m_StatusByteInfo;

		/// <summary>Timeout for synchronous command sets
		/// </summary>
		protected int m_SyncTimeout;

		/// <summary>
		/// Motorization state (none, single axis or multi axis), read from config once
		/// </summary>
		protected MTBMotorization m_Motorization;

		/// <summary> event after position is settled.
		/// </summary>
		protected AutoResetEvent m_SettledEvent;

		// components count monitoring for prioritizing. To avoid major changes in nearly all classes this property is stored in the component

		/// <summary>counter component specific high priority monitoring for position.
		/// </summary>
		protected int m_PositionHighPriorityCounter;
		
		/// <summary>counter component specific high priority monitoring for status.
		/// </summary>
		protected int m_StatusHighPriorityCounter;

		/// <summary>Id for position changed monitoring
		/// </summary>
		protected string m_PositionChangedMonitoringID;

		/// <summary>Id for motor move monitoring
		/// </summary>
		protected string m_MotorMoveMonitoringID;

		/// <summary>Id for status monitoring
		/// </summary>
		protected string m_StatusMonitoringID;

		/// <summary>The predecessor of this component.
		/// </summary>
		// during init this info is standing only in strings
		// these strings will never be overwritten
		protected MTBLightPathNode m_ObservationPathNode;
		private string m_ObservationPredID;

		/// <summary>The transmitted light predecessor of this component.
		/// </summary>
		protected MTBLightPathNode m_TransmittedLightPathNode;
		private string m_TransmLightPredID;

		/// <summary>The reflected light predecessor of this component.
		/// </summary>
		protected MTBLightPathNode m_ReflectedLightPathNode;
		private string m_ReflLightPredID;

		/// <summary>The MangnificationParameters of this component.
		/// </summary>
		/// <remarks>CO1 084087: Magnification value is changed too often by nosepiecemotor when nosepiece is changing position from:  *non-magnification position*(maxPos == minPos) to 
		///						  *magnification position* (maxPos != minPos) and vice versa. Removing of light path node is done whenever the nosepiece is changing position from:
		///						  *non-magnification position*(maxPos == minPos) to *magnification position* (maxPos != minPos). This causes a magnification change even if there is no magnification
		///						  in the previously used object position.
		/// </remarks>
		protected MagnificationParameters m_MagnificationParameters;
		
		/// <summary>Is this CtrlComponent connected via SubBus?
		/// </summary>
		/// <remarks>CO1 089402: CAN-messages are now send with a different address field, if the addressed component is connected via SubBus.
		/// </remarks>
		protected bool m_IsSubBus;

		protected int m_SleepIfStatusByteChanged;

		/// <summary>Available command modes for functions.
		/// </summary>
		protected Dictionary<string, MTBCmdSetModes> m_AvailableCmdSetModes;

		#endregion
	}
}
