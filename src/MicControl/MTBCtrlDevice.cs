/*
 * Holds one configured device of the move server: it reads its port, monitoring, simulation and
 * component settings from XML and builds each component by reflection into a list sorted by
 * component ID. Connect first claims the device's unique name in a list kept in shared memory
 * under a named system mutex, which stops two server processes from opening the same device, and
 * then opens the CAN port and takes a process ID. Lock, busy, monitoring and client state is kept
 * by the components, and the device combines or forwards it in sorted-key order. m_Monitor is
 * created only in InitFromXML and the busy array only in Init, so the monitoring methods, IsBusy
 * and UpdateComponentIsBusy depend on those calls having run. Dispose disposes the components,
 * disconnects, and only then drops the port and root, because Disconnect still needs both.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Collections;
using System.Globalization;
using System.Reflection;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Simulation;
using ZENLELIO.MTB.ClientLayer;
using ThreadMessaging;
using System.Collections.Generic;
using System.Threading;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlDevice : MTBCtrlBase,IMTBDevice
	{
		#region member variables for configuration
		//external Control?
		private bool m_bIsExternal = false;
		/// <summary>
		/// Set in the constructor to the full name of the assembly that defines the runtime type,
		/// and compared with the other configuration when changes are detected.
		/// </summary>
		private string m_sServerName = "";
		//port connection of device
		CZCom_PortType m_PortType = CZCom_PortType.eCZCom_PortType_None;
		/// <summary>
		/// The port fields below are filled by InitFromXML and passed unchanged to Connect and to
		/// the simulation constructor.
		/// </summary>
		private int m_PortNo;
		private int m_PortBaud;
		/// <summary>
		/// Address for USB, USBHID and Ethernet ports; for RS232 the same attribute is read as the
		/// baud rate instead.
		/// </summary>
		private string m_PortAddr = "";
		private bool m_RTSCTS;
		/// <summary>
		/// The data bits, parity and stop bits stay -1 unless an RS232Settings entry sets them, and
		/// -1 is still cast and handed to Connect.
		/// </summary>
		private int m_DataBits;
		private int m_Parity;
		private int m_StopBits;
		private bool m_bSim;
		private MTBCtrlRoot m_Root = null;
		//Simulation
		MTBSimBase m_SimulationDevice = null;

		#endregion

		#region member variables for components and communication
		/// <summary>
		/// Keyed by component ID, so every index-based loop and the busy array follow the sorted
		/// key order, not the order of the XML.
		/// </summary>
		protected SortedList m_Components;
		/// <summary>
		/// Filled by Connect from ProcessIDs.RequestID, set back to 0 by Disconnect; Send passes it
		/// with every message.
		/// </summary>
		protected short m_CanProcID;
		protected ProcessIDs m_ProcessIDs;
		protected CZCANSRVLib.Port m_CanPort;
		protected int m_CanNodeAddress;
		private MTBMonitoring m_Monitor;
		/// <summary>
		/// Key of the status-byte monitoring entry in m_Monitor; it is empty while that monitoring
		/// is not running.
		/// </summary>
		protected string m_MonitoringID;
		protected MTBStatusBytes m_StatusBytes;
		protected string m_ApplicationName;
		protected string m_ApplicationVersionString;
		/// <summary>
		/// Serves as a cache: 0 means not yet parsed, see the ApplicationVersion property.
		/// </summary>
		protected float m_ApplicationVersion;
		/// <summary>
		/// Prefix that InitFromHardware requires of the application name; because it defaults to
		/// empty and every string starts with the empty string, any name passes unless it is set.
		/// </summary>
		protected string m_ApplicationNameDefine;
		protected string m_ApplicationDateString;
		protected string m_BiosName;
		protected string m_BiosVersionString;
		protected float m_BiosVersion;
		protected string m_BiosDateString;
		/// <summary>
		/// One entry per component, indexed by the component's position in m_Components; created by
		/// Init.
		/// </summary>
		protected BusyState[] m_ComponentIsBusy;
		protected int m_SubbusDelay;
		protected string m_SerialNumber;
		/// <summary>
		/// Set only after AllocateDevice has added this device's name to the shared list;
		/// ReleaseDevice does nothing while it is false.
		/// </summary>
		private bool m_DeviceAllocated;
		#endregion

        public int CanNodeAddress
        {
            get { return m_CanNodeAddress; }
        }

		#region public properties
		public MTBSimBase SimulationDevice
		{
			get {return m_SimulationDevice;}
		}
		public bool Simulated
		{
            get { return m_bSim; }
		}

		#endregion
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="root">The MTBRoot instance</param>
		public MTBCtrlDevice(MTBCtrlRoot root):base()
		{
			// GetType gives the runtime type, so a subclass in another assembly gets that
			// assembly's name here.
			m_sServerName = Assembly.GetAssembly(this.GetType()).FullName;
			m_Root = root;

			//allocation for CAN Response
			m_Components = new SortedList();

			//initiate the can communication
			m_CanPort = new PortClass();
			// The -1 values mean not configured; the CAN node address stays -1 when the CanNode
			// attribute is empty.
			m_CanNodeAddress = -1;
			m_RTSCTS = true;
			m_DataBits = -1;
			m_Parity = -1;
			m_StopBits = -1;
			m_MonitoringID = string.Empty;
			m_StatusBytes = new MTBStatusBytes();
			m_ApplicationName = string.Empty;
			m_ApplicationVersionString = string.Empty;
			m_ApplicationDateString = string.Empty;
			m_ApplicationNameDefine = string.Empty;
			m_BiosName = string.Empty;
			m_BiosVersionString = string.Empty;
			m_BiosDateString = string.Empty;
			m_SubbusDelay = -1;
		}

		public MTBCtrlRoot Root
		{
			get{ return m_Root; }
		}

		//CAN
		public short CanProcID
		{
			get{ return m_CanProcID; }
		}

		public ProcessIDs CanProcIDs
		{
			get{ return m_ProcessIDs; }
		}

		public CZCANSRVLib.Port CanPort
		{
			get {return m_CanPort;}
		}

        #region Monitoring & busy states
        //MONITORING & busy states
        /// <summary>
		/// StartMonitoring -> callerID is the adding part of the unique monitor thread
		/// and has to be passed as string from the caller
		/// </summary>
		/// <param name="callerID"></param>
		/// <param name="monitor"></param>
		/// <returns></returns>
		public string StartMonitoring(string callerID, MTBMonitoringDelegate monitor)
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.WriteLine("StartMonitoring for component", "MTBCtrlDevice");

			// The ID is the caller string followed by the method name, e.g. "Stage1" and
			// DoMonitoring give "Stage1DoMonitoring", so the same caller and method always produce
			// the same key.
			string monitorID = callerID+monitor.Method.Name;
			m_Monitor.AddComponent(monitorID, monitor);
			return monitorID;
		}

        public void StopMonitoringInternal(string monitorID)
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.WriteLine("StopMonitoring for component", "MTBCtrlDevice");

			//null means stop the complete monitoring
			if (!string.IsNullOrEmpty(monitorID))
			{
				m_Monitor.RemoveComponent(monitorID);
			}
			else
			{
				m_Monitor.Stop();
			}
		}
		/// <summary>
		/// I case we use the milestone monitoring we only can change the priority for
		/// the complete monitoring
		/// </summary>
		/// <param name="monitorID"></param>
		/// <param name="priority"></param>
		public void ChangeMonitoring(string monitorID , MTBMonitoringPriorities priority)
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.WriteLine("ChangeMonitoring for component: " + priority.ToString(), "MTBCtrlDevice");

			// Without an ID, the status-byte monitoring entry is the one whose priority changes.
			if (string.IsNullOrEmpty(monitorID))
				monitorID = m_MonitoringID;

			// Only High maps to true; every other priority maps to false.
			if (priority == MTBMonitoringPriorities.High)
				m_Monitor.ChangePriority(monitorID, true);
			else
				m_Monitor.ChangePriority(monitorID, false);
		}
        public void StartSBMonitoring(string clientID, MonitorInfo[] monitorInfo)
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.WriteLine("StartMonitoring of status byte for component", "MTBCtrlDevice");

			// When the base registration declines this client, neither the status-byte counters
			// nor the monitor are touched.
			if (!base.StartMonitoring(clientID))
				return;

			// Each MonitorInfo gets its own client count, so StopSBMonitoring can disable a status
			// byte only when its own count reaches zero.
			for (int i = 0; i < monitorInfo.Length; i++)
			{
				m_StatusBytes.IncreaseNumOfClients(monitorInfo[i]);
				m_StatusBytes.EnableMonitoring(monitorInfo[i]);
			}

			MTBMonitoringDelegate monitor = new MTBMonitoringDelegate(this.DoMonitoring);
			// The key is the unique name plus "DoMonitoring", so repeated starts for further
			// clients use the same key.
			m_MonitoringID = m_UniqueName + monitor.Method.Name;
			m_Monitor.AddComponent(m_MonitoringID, monitor);
		}
        public void StopSBMonitoring(string clientID, MonitorInfo[] monitorInfo)
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.WriteLine("StopMonitoring of status byte for component", "MTBCtrlDevice");

			// Nothing to stop if the status-byte monitoring never started or was already removed.
			if (string.IsNullOrEmpty(m_MonitoringID))
				return;

			if (!IsMonitoringForClient(clientID))
				return;

			//decrease clients of last monitoring infos
			bool removeMonit = base.StopMonitoring(clientID);

			for (int i = 0; i < monitorInfo.Length; i++)
			{
				int clients = m_StatusBytes.DecreaseNumOfClients(monitorInfo[i]);
				// A count of zero or less disables that status byte, even while other status bytes
				// keep clients.
				if (clients <= 0)
					m_StatusBytes.DisableMonitoring(monitorInfo[i]);
			}

			//only remove monitoring if we removed the last client
			if (removeMonit)
			{
				m_Monitor.RemoveComponent(m_MonitoringID);
				m_MonitoringID = string.Empty;
			}
		}
		#endregion

		#region Public properties
		public virtual float ApplicationVersion
		{
			get
			{
				// GetApplicationVersion is virtual and may query the device, but the parse reads
				// m_ApplicationVersionString, so an override has to store its result in that
				// field; the invariant culture makes "1.25" parse to 1.25 whatever the local
				// decimal separator is. A version that parses to 0 is read again on every call.
				if (m_ApplicationVersion == 0)
				{
					if (GetApplicationVersion().Length == 0)
						return 0;
					m_ApplicationVersion = float.Parse(m_ApplicationVersionString, CultureInfo.InvariantCulture);
				}
				return m_ApplicationVersion;
			}
		}
		#endregion

        #region Component administration
        public MTBCtrlComponent GetComponentCtrl(int ix)
		{
			// The index counts in sorted key order; an index out of range throws from SortedList.
			return (MTBCtrlComponent)m_Components.GetByIndex(ix);
		}
		
		public MTBCtrlComponent GetComponentCtrl(string id)
		{
			// An unknown ID gives null from the SortedList indexer.
			return (MTBCtrlComponent)m_Components[id];
		}

		public void RemoveComponent(string compID)
		{
            // An unknown ID is ignored; the component is disposed before it is taken out of the
            // list under the lock.
            if (!m_Components.ContainsKey(compID))
                return;

            ((MTBCtrlComponent)m_Components[compID]).Dispose();
            lock (m_Components.SyncRoot)
                m_Components.Remove(compID);
		}
		#endregion
		
		public MTBCtrlRoot GetRootCtrl(){ return m_Root; }

		public override void Init()
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {    
                Trace.WriteLine("Init", "MTBCtrlDevice");
                Trace.Indent();
            }

			base.Init();

			// Components initialize in sorted key order, and one changed component marks the whole
			// device as changed.
			foreach (DictionaryEntry entry in m_Components)
			{
				((MTBCtrlComponent)entry.Value).Init();
				if (((MTBCtrlComponent)entry.Value).ConfigurationHasChanged)
					m_ConfigurationHasChanged = true;
			}
			// The busy array is sized once per component, in the sorted-list order, so
			// UpdateComponentIsBusy can use IndexOfKey as the array index; also when the
			// configuration has changed.
			m_ComponentIsBusy = new BusyState[m_Components.Count];
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
		}
		
		public void UpdateComponentIsBusy(string ID, BusyState isBusy)
		{
			// An ID that is not in the list is ignored, so nothing is raised for it.
			int index = m_Components.IndexOfKey(ID);
			if (index < 0)
				return;
			BusyState saveIsBusy;
			bool newBusy;
			// IsBusy locks the same SyncRoot; the lock is reentrant on one thread, so reading it
			// here does not block.
			lock (m_ComponentIsBusy.SyncRoot)
			{
				// The new state is stored only long enough to compute the combined busy state,
				// then the old state is put back, so handlers of OnMTBBusyChanged still see the
				// old entry. Example: A busy and B idle, B becomes busy: newBusy is true, the
				// event fires with B still idle in the array, and only then is B stored as busy.
				saveIsBusy = m_ComponentIsBusy[index];
				m_ComponentIsBusy[index] = isBusy;
				newBusy = IsBusy;
				m_ComponentIsBusy[index] = saveIsBusy;
				OnMTBBusyChanged(newBusy);
				// After the device-level event, the component gets its own event (true for any
				// state other than NotBusy) and its state.
				m_ComponentIsBusy[index] = isBusy;
				((MTBCtrlBase)m_Components[ID]).OnMTBBusyChanged((isBusy != BusyState.NotBusy));
				((MTBCtrlBase)m_Components[ID]).IsBusyState = isBusy;
			}
		}
		
		public void AddComponent(MTBCtrlComponent comp)
		{
			// SortedList.Add throws on a duplicate ID, and InitFromXML reports that as a
			// configuration error.
			lock (m_Components.SyncRoot)
				m_Components.Add(comp.ID, comp);
		}

        /// <summary>
        /// Claims this device across processes. The named mutex is shared by every process that
        /// uses this name, and the list of claimed device names is serialized from offset 1 of an
        /// 8192-byte view of the server's memory-mapped file. Returns false when the mutex is not
        /// obtained within 10 seconds, when the name is already in the list, or when the shared
        /// memory cannot be read or written.
        /// </summary>
        private bool AllocateDevice()
        {
            bool devError = false;

            //get a system mutex that allows threads in other applications to synchronize with this one
            Mutex sysMutex = new Mutex(false, "MTBServerDeviceAllocator");

            //wait on this mutex with a timeout
            bool mutexAcquired = sysMutex.WaitOne(10000, false);
            if (!mutexAcquired)
                devError = true;        //device could not be allocated

            if (!devError)
            {
                MemoryMappedFileView view = null;
                try
                {
                    view = m_Root.MTBServerMMF.CreateView(0, 8192, MemoryMappedFileView.ViewAccess.ReadWrite);
                    List<string> devicesLocked = null;
                    // A zero first byte counts as an area that holds no list yet, so nothing is
                    // deserialized and devicesLocked stays null.
                    if (view.ReadByte(0) == 0)     //first byte is initialized?
                        view.WriteByte(1, 0);
                    else
                    {
                        // A name already in the list means a device with this unique name is
                        // claimed, and Connect then fails.
                        devicesLocked = (List<string>)view.ReadDeserialize(1);
                        if (devicesLocked.Count > 0)   //devices are locked?
                            if (devicesLocked.Contains(m_UniqueName))
                                devError = true;        //our device is locked
                    }
                    if(!devError)
                    {
                        //allocate device
                        if (devicesLocked == null || devicesLocked.Count == 0)
                            devicesLocked = new List<string>();
                        devicesLocked.Add(m_UniqueName);
                        view.WriteSerialize(devicesLocked, 1);
                        m_DeviceAllocated = true;
                    }
                }
                catch
                {
                    devError = true;
                }
                finally
                {
                    if (view != null)
                        view.Dispose();
                }
            }
            // The mutex is released only when it was acquired, but the handle is closed in both
            // cases.
            if (mutexAcquired)
                sysMutex.ReleaseMutex();
            sysMutex.Close();
            return !devError;
        }

        /// <summary>
        /// Takes this device's name back out of the shared list under the same named mutex. When
        /// the mutex is not obtained within 10 seconds, or reading or writing fails, it returns
        /// silently and the name stays in the list.
        /// </summary>
        private void ReleaseDevice()
        {
            if (!m_DeviceAllocated)
                return;

            //get a system mutex that allows threads in other applications to synchronize with this one
            Mutex sysMutex = new Mutex(false, "MTBServerDeviceAllocator");

            //wait on this mutex with a timeout
            if (!sysMutex.WaitOne(10000, false))
            {
                sysMutex.Close();
                return;        //device could not be released
            }

            MemoryMappedFileView view = null;
            try
            {
                view = m_Root.MTBServerMMF.CreateView(0, 8192, MemoryMappedFileView.ViewAccess.ReadWrite);
                List<string> devicesLocked = null;
                if (view.ReadByte(0) == 0)     //first byte is initialized?
                    view.WriteByte(1, 0);
                else
                {
                    devicesLocked = (List<string>)view.ReadDeserialize(1);
                    if (devicesLocked.Count > 0)   //devices are locked?
                    {
                        //release device
                        devicesLocked.Remove(m_UniqueName);
                        view.WriteSerialize(devicesLocked, 1);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (view != null)
                    view.Dispose();
            }
            sysMutex.ReleaseMutex();
            sysMutex.Close();
        }

		/// <summary>
		/// Connects the device's port with the settings of its configuration and takes its process
		/// IDs. A dummy device (PortType None) has no port. A device that another server process
		/// holds, or whose port cannot be opened, is not connected.
		/// </summary>
		public bool Connect()
		{
			// A dummy device claims nothing and gets no handlers or process IDs, so m_ProcessIDs
			// stays null and Disconnect only stops the monitor.
			if (m_PortType == CZCom_PortType.eCZCom_PortType_None)
				return true;

			if (!AllocateDevice())
				return false;

			try
			{
				// Unconfigured parity and stop bits reach the port as -1 cast to their enum types.
				m_CanPort.Connect(m_PortType, m_PortNo, m_PortBaud, m_RTSCTS, m_PortAddr, m_DataBits,
					(CZCom_Parity)m_Parity, (CZCom_Stopbits)m_StopBits);
			}
			catch
			{
				// The claim is given back when the port does not open, so a later Connect or
				// another process can take the device.
				ReleaseDevice();
				return false;
			}
			// Handlers are attached only after the port opened; Disconnect detaches the same
			// three.
			m_CanPort.ReceivedCANMessage += OnCanMessageReceived;
			m_CanPort.ReceivedCANMessageSync += OnCanMessageReceivedSync;
			m_CanPort.Error += OnCanError;

			m_ProcessIDs = new ProcessIDs(m_CanPort);
			m_CanProcID = m_ProcessIDs.RequestID();
			return true;
		}

		/// <summary>
		/// Stops the monitoring and gives back what Connect took.
		/// </summary>
		public bool Disconnect()
		{
			// The monitor is stopped first, also for dummy devices; it is null if InitFromXML
			// never ran.
			if (m_Monitor != null)
				m_Monitor.Stop();

			// No process IDs means no real port was connected, or it is already disconnected, so a
			// second call returns right away.
			if (m_ProcessIDs == null)
				return true;

			m_CanPort.ReceivedCANMessage -= OnCanMessageReceived;
			m_CanPort.ReceivedCANMessageSync -= OnCanMessageReceivedSync;
			m_CanPort.Error -= OnCanError;
			// The process IDs are handed back while the port is still connected; then the port is
			// closed and the shared claim removed.
			m_ProcessIDs.ReleaseToServer();
			m_ProcessIDs = null;
			m_CanProcID = 0;
			m_CanPort.Disconnect(0);
			ReleaseDevice();
			return true;
		}

		public override MTBClientManager MTBClientMgr
		{
			get { return m_Root.MTBClientMgr; }
		}

		public override void DisposeClient(string clientID)
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("DisposeClient", "MTBCtrlDevice");
                Trace.Indent();
            }

			// Every component drops the client under the list lock before the base class does its
			// own part.
			lock (m_Components.SyncRoot)
			{
				foreach (DictionaryEntry entry in m_Components)
				{
					((MTBCtrlComponent)entry.Value).DisposeClient(clientID);
				}
			}

			base.DisposeClient (clientID);
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
		}

		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			// With no node nothing is read, and m_Monitor stays null.
			if (node == null)
				return;

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("InitFromXML", "MTBCtrlDevice");
                Trace.Indent();
            }

			base.InitFromXML(node, toCompare);

			//When comparing configuration ids must be set!!!!
			MTBCtrlDevice compareDevice = null;
			if (toCompare != null)
				compareDevice = (MTBCtrlDevice)toCompare;

			XmlNode subnode;

			try
			{
				// The External, CanNode, PortType, PortNo, PortBaudAddr and RTSCTS attributes and
				// the SimulationMode element must exist; a missing one throws inside the try and
				// is reported as a configuration error.
				m_bIsExternal	= Boolean.Parse(node.Attributes["External"].InnerXml);
				m_bSim			= Boolean.Parse(node["SimulationMode"].InnerXml);

				//get can node address
				string nodeAddr = node.Attributes["CanNode"].InnerXml;
				// An empty CanNode keeps the address at -1.
				if (!string.IsNullOrEmpty(nodeAddr))
					m_CanNodeAddress = int.Parse(nodeAddr);

				subnode = node["SubbusDelay"];
				if (subnode != null)
					m_SubbusDelay = int.Parse(subnode.InnerXml);

				subnode = node["MonitoringSleep"];
				if (subnode != null)
				{
					// Values are split on commas or semicolons, e.g. "50,200;1000" gives high 50,
					// normal 200, low 1000 and no full-milestone value; an empty part such as in
					// "50,,100" fails int.Parse.
					string [] monitoringSleep = subnode.InnerXml.Split(new char[] {',', ';'});
					int? prioHigh      = monitoringSleep.Length > 0 ? int.Parse(monitoringSleep[0]) : (int?)null;
					int? prioNormal    = monitoringSleep.Length > 1 ? int.Parse(monitoringSleep[1]) : (int?)null;
					int? prioLow       = monitoringSleep.Length > 2 ? int.Parse(monitoringSleep[2]) : (int?)null;
					int? prioFullMiles = monitoringSleep.Length > 3 ? int.Parse(monitoringSleep[3]) : (int?)null;
					m_Monitor = new MTBMonitoring(prioHigh, prioNormal, prioLow, prioFullMiles);
				}
				else
					m_Monitor = new MTBMonitoring();


				//Port
				string PortType	= node.Attributes["PortType"].InnerXml;
				string PortNo	= node.Attributes["PortNo"].InnerXml;
				string PortBaudAddr = node.Attributes["PortBaudAddr"].InnerXml;
				string RTSCTS	= node.Attributes["RTSCTS"].InnerXml;
				string RS232Sett = string.Empty;

				if (node.Attributes["RS232Settings"] != null)
					RS232Sett = node.Attributes["RS232Settings"].InnerXml;

				// PortNo is parsed for every port type, None included.
				m_PortNo = Int32.Parse(PortNo);

				switch (PortType)
				{
					case "RS232":
						//Serial port connection
						m_PortType = CZCom_PortType.eCZCom_PortType_RS232;
						// For RS232 the PortBaudAddr value is the baud rate. RS232Settings
						// "8,e,1.5" gives 8 data bits, even parity and one and a half stop bits;
						// only lowercase letters are matched, and unknown values keep -1.
						m_PortBaud = Int32.Parse(PortBaudAddr);
						//Parse RS232 settings
						if (RS232Sett.Length > 0)
						{
							string[] sett = RS232Sett.Split(new char[]{','});
							//Data bits
							if (sett.Length >= 1 && sett[0].Length > 0)
							{
								//data bits
								m_DataBits = Int32.Parse(sett[0]);
							}
							if (sett.Length >= 2 && sett[1].Length > 0)
							{
								//Parity
								switch (sett[1])
								{
									case "n":
										m_Parity = (int)CZCom_Parity.eCZCom_PARITY_NONE;
										break;
									case "o":
										m_Parity = (int)CZCom_Parity.eCZCom_PARITY_ODD;
										break;
									case "e":
										m_Parity = (int)CZCom_Parity.eCZCom_PARITY_EVEN;
										break;
									case "m":
										m_Parity = (int)CZCom_Parity.eCZCom_PARITY_MARK;
										break;
									case "s":
										m_Parity = (int)CZCom_Parity.eCZCom_PARITY_SPACE;
										break;
								}
							}
							if (sett.Length >= 3 && sett[2].Length > 0)
							{
								//stop bits
								switch (sett[2])
								{
									case "1":
										m_StopBits = (int)CZCom_Stopbits.eCZCom_ONE_STOPBIT;
										break;
									case "1.5":
										m_StopBits = (int)CZCom_Stopbits.eCZCom_ONEPOINTFIVE_STOPBIT;
										break;
									case "2":
										m_StopBits = (int)CZCom_Stopbits.eCZCom_TWO_STOPBIT;
										break;
								}

							}
						}
						m_RTSCTS = Boolean.Parse(RTSCTS);
						break;
					// For USB the baud rate is not read and keeps its current value, 0 for a new
					// device.
					case "USB":
						//USB connection
						m_PortType = CZCom_PortType.eCZCom_PortType_USB;
						m_RTSCTS = Boolean.Parse (RTSCTS);
						m_PortAddr = PortBaudAddr;
						break;
					case "USBHID":
						//USBHID connection
						m_PortType = CZCom_PortType.eCZCom_PortType_USB_HID;
						m_RTSCTS = Boolean.Parse (RTSCTS);
						m_PortAddr = PortBaudAddr;
						break;
					// Ethernet does not parse RTSCTS, so it keeps the constructor's true, although
					// the attribute must still be present.
					case "Ethernet":
						//network connection
						m_PortType = CZCom_PortType.eCZCom_PortType_Ethernet;
						m_PortAddr = PortBaudAddr;
						break;
					case "None":
						m_PortType = CZCom_PortType.eCZCom_PortType_None;
						break;
					// An unknown PortType returns without an error, before simulation, components
					// and the change check.
					default:
						return;
				}

				// The SimulationClass element is required here; the class is looked up in the
				// MTBSimulation assembly with this assembly's version, and its constructor takes
				// the eight port settings in this order.
				if(Simulated)
				{ 
					//Create simulation object
					string simClass = node["SimulationClass"].InnerXml;
					Type simType = Type.GetType(string.Format("{0},MTBSimulation , Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488", simClass, Assembly.GetExecutingAssembly().GetName().Version), true);
					object[] InArgs = {m_PortType, m_PortNo, m_PortBaud, m_RTSCTS, m_PortAddr, 
										  m_DataBits, m_Parity, m_StopBits};
					m_SimulationDevice = (MTBSimBase)Activator.CreateInstance(simType, InArgs);
					//Initialize simulation
					if (node["Simulation"] != null)
						m_SimulationDevice.InitFromXML(node["Simulation"]);
				}
			}
			catch (Exception e)
			{
				// Both flags are reset before the error is raised again as an MTBException.
				m_bIsExternal = false;
				m_bSim = false;
				throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errConfigFile") ,MTBKernelException.errInitialFailed,e, new object[]{"Device \"" + Name + "\""});
			}

			// External devices load no components.
			if (!IsExternal)
			{
				//Components
				XmlNode XmlComps = node["Components"];
				if(XmlComps != null)
				{
					object [] InArgs = {this}; 
					//Initialize components
					foreach(XmlNode XmlComp in XmlComps.SelectNodes("Component"))
					{
						try
						{
							// Active="false" skips the component; a missing Active attribute
							// counts as active.
							XmlNode active = XmlComp.Attributes.GetNamedItem("Active");
							if (active != null)
								if(!Boolean.Parse (active.InnerXml))
									continue;
							string Class  	= XmlComp.Attributes["Class"].InnerXml;
							// Component classes are looked up in the MicControl assembly with this
							// assembly's version, and each constructor receives this device.
							Type clType 	= Type.GetType(string.Format("ZENLELIO.MTB.MicControl.{0}, MicControl, Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488", Class, Assembly.GetExecutingAssembly().GetName().Version), true);
							MTBCtrlComponent MTBComp = (MTBCtrlComponent)Activator.CreateInstance(clType, InArgs);

							MTBCtrlComponent compareMicComp = null;
							if (toCompare != null)
							{
								// When comparing, MTBId is required; an ID that the other device
								// does not have marks the configuration as changed.
								string id = XmlComp.Attributes["MTBId"].InnerXml;
								if((compareMicComp = (MTBCtrlComponent)compareDevice.m_Components[id]) == null)
									m_ConfigurationHasChanged = true;
							}
							// compareMicComp is null when there is no comparison or the ID was not
							// found.
							MTBComp.InitFromXML(XmlComp, compareMicComp);
							AddComponent(MTBComp);
						}
						catch (Exception e)
						{
							// Any failure of one component, a duplicate ID included, stops loading
							// and is reported as a configuration error.
							throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errConfigFile") ,MTBKernelException.errInitialFailed,e, new object[]{"Components \"" + Name + "\""});
						}
					}
				}
			}

			//Figure out configuration has changed
			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				// Any difference in the device's own settings marks it as changed; the loop below
				// also takes over a change flag from any component.
				if (m_bIsExternal != compareDevice.m_bIsExternal					||
					m_bSim != compareDevice.m_bSim									||
					m_CanNodeAddress != compareDevice.m_CanNodeAddress				||
					m_sServerName != compareDevice.m_sServerName					||
					m_PortType != compareDevice.m_PortType							||
					m_PortNo != compareDevice.m_PortNo								||
					m_PortBaud != compareDevice.m_PortBaud							||
					m_DataBits != compareDevice.m_DataBits							||
					m_Parity != compareDevice.m_Parity								||
					m_StopBits != compareDevice.m_StopBits							||
					m_RTSCTS != compareDevice.m_RTSCTS								||
					m_PortAddr != compareDevice.m_PortAddr )
				{
					m_ConfigurationHasChanged = true;
				}
				for (int i=0; i<m_Components.Count; i++)
				{
					if (((MTBCtrlIdent)m_Components.GetByIndex(i)).ConfigurationHasChanged)
					{
						m_ConfigurationHasChanged = true;
						break;
					}
				}
			}

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
		}

		public override bool InitFromHardware()
		{
			if(!base.InitFromHardware())
				return false;
			
			// A dummy device is given version 1 ("1.0") and a fixed name without talking to
			// hardware.
			if(m_PortType == CZCom_PortType.eCZCom_PortType_None)
			{
				//DummyDevice
				m_ApplicationVersion = 1;
				m_ApplicationVersionString = "1.0";
				m_ApplicationName = "Dummy Device";
				return true;
			}

			//get application name and version
			if(ApplicationVersion == 0)
			{
				m_ConfigurationHasChanged = true;
				TraceConfigChanged("ApplicationVersion", m_ApplicationVersionString, "!=0.0");
				return false;
			}
			// An application name without the expected prefix also counts as a changed
			// configuration.
			if(!GetApplicationName().StartsWith(m_ApplicationNameDefine))
			{
				m_ConfigurationHasChanged = true;
				TraceConfigChanged("ApplicationName",  m_ApplicationName, m_ApplicationNameDefine);
				return false;
			}		

			//Init all components
			lock (m_Components.SyncRoot)
			{
				// Return values of the components are not checked; only their change flags reach
				// the device.
				foreach (DictionaryEntry entry in m_Components)
				{
					((MTBCtrlComponent)entry.Value).InitFromHardware();
					if (((MTBCtrlComponent)entry.Value).ConfigurationHasChanged)
						m_ConfigurationHasChanged = true;
				}
			}

			return true;
		}

		public override bool FinishInitialization()
		{
			//initialize base ident
			if(!base.FinishInitialization())
				return false;

			//Finish initialization of all components
			foreach (DictionaryEntry entry in m_Components)
			{
				((MTBCtrlComponent)entry.Value).FinishInitialization();
			}

			return true;
		}

		/// <summary>
		/// Forwards to every component and returns true; StartSBMonitoring calls the base
		/// implementation, not this one.
		/// </summary>
		public override bool StartMonitoring(string clientID)
		{
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.WriteLine("StartMonitoring " + this.Name, "MTBCtrlDevice");
			
			//Start monitoring
			for(int ix= 0; ix < m_Components.Count; ix++)
				((MTBCtrlComponent)m_Components.GetByIndex(ix)).StartMonitoring (clientID);
			return true;
		}

		public override bool StopMonitoring(string clientID)
		{
            if ( MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.WriteLine("StopMonitoring " + this.Name, "MTBCtrlDevice");

			//Stop monitoring
			for(int ix= 0; ix < m_Components.Count; ix++)
				((MTBCtrlComponent)m_Components.GetByIndex(ix)).StopMonitoring (clientID);
			return true;
		}

		/// <summary>
		/// Reading is true if any component is locked; setting applies the value to all.
		/// </summary>
		public override bool IsLocked
		{
			get
			{
				for(int ix= 0; ix < m_Components.Count; ix++)
					if(((MTBCtrlComponent)m_Components.GetByIndex(ix)).IsLocked)
						return true;
				return false;
			}
			set
			{
				for(int ix= 0; ix < m_Components.Count; ix++)
					((MTBCtrlComponent)m_Components.GetByIndex(ix)).IsLocked = value;
			}
		}

		public override bool IsLockedForClient(string clientID)
		{
			for(int ix= 0; ix < m_Components.Count; ix++)
				if(((MTBCtrlComponent)m_Components.GetByIndex(ix)).IsLockedForClient(clientID))
					return true;
			return false;
		}

		public override bool IsLockedForOtherClient(string clientID)
		{
			for(int ix= 0; ix < m_Components.Count; ix++)
				if(((MTBCtrlComponent)m_Components.GetByIndex(ix)).IsLockedForOtherClient(clientID))
					return true;
			return false;
		}

		/// <summary>
		/// Checks every component first, then locks in sorted order. If a component returns false
		/// or throws, those locked before it are unlocked in reverse order. Example with components
		/// 0, 1 and 2: when 2 returns false, 1 and then 0 are unlocked and false is returned.
		/// </summary>
		public override bool Lock(string clientID)
		{
			//Check if already locked by another client
			for(int ix = 0; ix < m_Components.Count; ix ++)
				if (((MTBCtrlComponent)m_Components.GetByIndex(ix)).IsLockedForOtherClient(clientID))  
					throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errAlreadyLocked") ,
						MTBKernelException.errNotAvailable);

			for(int ix= 0; ix < m_Components.Count; ix++)
			{
				//Lock components
				try
				{
					bool ret = ((MTBCtrlComponent)m_Components.GetByIndex(ix)).Lock (clientID);
					if(!ret)
					{
						for(int i = ix - 1; i >= 0 ; i--)				//Unlock all already locked components
							((MTBCtrlComponent)m_Components.GetByIndex(i)).Unlock (clientID);
						return false;
					}
				}
				catch
				{
					for(int i = ix - 1; i >= 0 ; i--)				//Unlock all already locked components
						((MTBCtrlComponent)m_Components.GetByIndex(i)).Unlock (clientID);
					throw;
				}
			}
			return true;
		}

		public override bool Unlock(string clientID)
		{
			// True if any component released a lock of this client.
			bool ret = false;
			//Unlock components
			for(int ix= 0; ix < m_Components.Count; ix++)
				ret |= ((MTBCtrlComponent)m_Components.GetByIndex(ix)).Unlock (clientID);
			return ret;
		}

		public override bool IsBusy
		{
			get
			{
				// Needs Init to have created the array, since the lock is taken on it.
				lock (m_ComponentIsBusy.SyncRoot)
				{
					for(int i = 0; i < m_ComponentIsBusy.Length; i++)
						if(m_ComponentIsBusy[i] != BusyState.NotBusy)
							return true;
				}
				return false;
			}
		}

		private void OnCanMessageReceived(CZCom_MessageType msgType,
			short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
		{
		}

        private void OnCanMessageReceivedSync(CZCom_MessageType msgType,
            short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
        }

		private void OnCanError(CZCom_Error errorNmbr, short procID, string errorStr)
		{
			// The enum is added through ToString, so the text shows the error's name when it is
			// defined, or else its number.
			string str = MTBResource.Instance.GetResString("errCan");
			str+=errorStr + " (" + errorNmbr + ")";
			OnMTBError((int)MTBKernelException.errInternal, str);
		}


		#region IMTBDevice members impl
		public IMTBComponent GetComponent(string ID)
		{
			// An unknown ID gives null.
			return (IMTBComponent)m_Components[ID];
		}

		public int GetComponentCount()
		{
			return m_Components.Count;
		}

		public IMTBComponent GetComponent(int index)
		{
			return (IMTBComponent)m_Components.GetByIndex(index);
		}

		public IMTBRoot GetRoot()
		{
			return m_Root;
		}

		public string ServerName
		{
			get{return m_sServerName;}
		}

		public bool IsExternal
		{
			get{return m_bIsExternal;}
		}
		#endregion

        #region Virtual methods

        /// <summary>
		/// Sends a message to the device and waits for an answer
		/// </summary>
		/// <param name="message">message to send</param>
		/// <param name="answer">Answer of the device</param>
		/// <returns>Success</returns>
		public virtual bool SendRead(string message, out string answer)
		{
			// The base device cannot answer, so it returns false with an empty answer.
			answer = string.Empty;
			return false;
		}

		/// <summary>
		/// Sends a message to the device 
		/// </summary>
		/// <param name="message">message to send</param>
		/// <returns>Success</returns>
		public virtual bool Send(string message)
		{
			// Before Connect the process ID is 0.
			return m_CanPort.Send(message, m_CanProcID);
		}

		/// <summary>
		/// Delegate that StartSBMonitoring registers with the monitor; the base device does nothing
		/// here.
		/// </summary>
		public virtual void DoMonitoring()
		{
		}
        #endregion

        #region public API interface for Unknow CAN Devices, Simulation and TwainServer
        public virtual string GetApplicationName()
		{
			return m_ApplicationName;
		}
		
		public virtual string GetApplicationVersion()
		{
			return m_ApplicationVersionString;
		}
		
		public virtual string GetApplicationDate()
		{
			return m_ApplicationDateString;
		}
		
		public virtual string GetBIOSName()
		{
			return m_BiosName;
		}

		public virtual string GetBIOSVersion()
		{
			return m_BiosVersionString;
		}

		public virtual string GetBIOSDate()
		{
			return m_BiosDateString;
		}

		public virtual string GetCPUType(bool subBus)
		{
			// The base device knows no CPU type or serial number and returns empty strings.
			return string.Empty;
		}
		
		public virtual string GetSerialNumber()
		{
			return string.Empty;
		}
        #endregion
		//Dispose
		protected override void Dispose (bool disposing)
		{
            // Components are disposed and cleared under the list lock. Disconnect needs the port
            // and, through ReleaseDevice, the root, so both are set to null only after it.
            // base.Dispose runs in finally even when one of these steps throws.
            try
            {
                if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                {
                    Trace.WriteLine("Dispose", "MTBCtrlDevice");
                    Trace.Indent();
                }

                //Dispose all components
                lock (m_Components.SyncRoot)
                {
                    foreach (DictionaryEntry entry in m_Components)
                    {
                        ((MTBCtrlComponent)entry.Value).Dispose();
                    }
                    m_Components.Clear();
                }

                //Disconnect communication to the device
                Disconnect();
                m_CanPort = null;

                m_Root = null;
                //Dispose the simulation
                if (Simulated)
                    SimulationDevice.Dispose();
            }
            finally
            {
                base.Dispose(disposing);
                if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                    Trace.Unindent();
            }
		}
	}
}
