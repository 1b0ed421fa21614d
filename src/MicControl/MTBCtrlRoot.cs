/*
 * Holds the root of the microscope control tree: it builds one device controller per active Device
 * element of the configuration XML and then passes every call for connection, initialization,
 * monitoring, locking and client disposal to those devices in list order. InitFromXML has to fill
 * the device list before any other call reaches a device. The constructor also tries to create an
 * 8 KB named shared-memory exchange file and leaves the field null if that fails. A configuration
 * change is detected by building a second root from the new XML against this one, collecting the
 * IDs of changed components and raising MTBConfigChanged asynchronously for each subscriber.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Xml;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ConfigControl;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// MTBSystem
	/// </summary>
	public class MTBCtrlRoot : MTBCtrlBase, IMTBRoot
	{
		#region private members
		/// <summary>
		/// Device controllers in configuration order; InitFromXML pairs each new device with the
		/// comparison root's device at the same index, so the order matters.
		/// </summary>
		private ArrayList m_Devices;
		private MTBClientManager m_MTBClientMgr;
		private MTBConfiguration m_MTBConfiguration;
		/// <summary>
		/// Null when creation failed, so Dispose checks for null and the MTBServerMMF property can
		/// return null.
		/// </summary>
		private ThreadMessaging.MemoryMappedFile m_MTBServerMMF;
		#endregion

		public MTBCtrlRoot(MTBConfiguration configuration)
		{
			m_MTBConfiguration = configuration;
			m_Devices = new ArrayList();
			// 8 * 1024 sizes the exchange region at 8192 bytes; any failure is swallowed so that
			// the root is still built.
			try
			{
				// Server do not write on Exchange file, only read
				// Client cannot read but can write on Exchange file
				m_MTBServerMMF = ThreadMessaging.MemoryMappedFile.CreateFile("MTBServerExchanger", ThreadMessaging.MemoryMappedFile.FileAccess.ReadWrite, 8 * 1024);
			}
			catch
			{
				// do not "see" the file if created by the photometer
			}
		}

		#region IMTBRoot IMS
		// all devices connect and adapt the simulation
		public bool Connect()
		{
			// Every device is asked even after one fails, because &= does not short-circuit; the
			// result is true only if all succeed, and true when the list is empty.
			bool result = true;
			foreach (MTBCtrlDevice device in m_Devices)
				result &= device.Connect();
			return result;
		}

		public bool Disconnect()
		{
			// As in Connect, every device is asked and a single false makes the result false.
			bool result = true;
			foreach (MTBCtrlDevice device in m_Devices)
				result &= device.Disconnect();

			return result;
		}

		/// <summary>
		/// Builds a temporary root from node with this root as the comparison, so each new device
		/// is compared with the current device at the same index; this root's own devices stay as
		/// they are, and only the changed flag and the event are affected.
		/// </summary>
		public void OnConfigChanged(XmlNode node)
		{
			// compare
			MTBCtrlRoot toCompare = new MTBCtrlRoot(Configuration);
			try
			{
				toCompare.InitFromXML(node, this); // already my object for comparing
				toCompare.Init();
			}
			catch
			{
				// A configuration that cannot be read releases the comparison root as well.
				toCompare.Dispose();
				throw;
			}

			// Example: with devices A (components X, Y) and B (component Z), where only Y and Z
			// changed, the handlers receive the string array {Y, Z} in device-then-component
			// order.
			if (toCompare.ConfigurationHasChanged)
			{
				m_ConfigurationHasChanged = true;
				ArrayList changedConfigComponents = new ArrayList();
				
				for (int n = 0; n < toCompare.m_Devices.Count; n++)
				{
					MTBCtrlDevice ctrlDevice = (MTBCtrlDevice)toCompare.m_Devices[n];

					for (int m = 0; m < ctrlDevice.GetComponentCount(); m++)
					{
						IMTBComponent component = ctrlDevice.GetComponent(m);
						if (component.ConfigurationHasChanged)
							changedConfigComponents.Add(component.ID);
					}
				}

				if (MTBConfigChanged != null)
				{
					// Each subscriber is started separately, so a subscriber that fails to start
					// is removed from the event and traced without stopping delivery to the
					// others.
					foreach (MTBRootConfigChangedHandler eventHandler in MTBConfigChanged.GetInvocationList())
					{
						try
						{
							AsyncHelper.FireAndForget(m_UniqueName, eventHandler, new object[] {changedConfigComponents.ToArray(typeof(string))});
						}
						catch (Exception ex)
						{
							MTBConfigChanged -= eventHandler;
							AsyncHelper.TraceEventException(ex, MTBConfigChanged);
						}
					}
				}
			}
			// The comparison root is disposed whether or not anything changed, which also disposes
			// its device controllers and its own exchange-file handle.
			toCompare.Dispose();
			toCompare = null;
		}

		public void SetClientManager(MTBClientManager clientMgr)
		{
			m_MTBClientMgr = clientMgr;
		}

		// can test for errors
		public MTBCtrlDevice GetDeviceCtrl(int ix)
		{
			// Has no bounds check, so an out-of-range ix throws from the ArrayList, unlike
			// RemoveDevice.
			return (MTBCtrlDevice)m_Devices[ix];
		}
		public void RemoveDevice(int ix)
		{
			// An out-of-range index is ignored; otherwise the device is disposed before it is
			// removed, and every later device moves down one index.
			if ((ix < 0) || (ix >= m_Devices.Count))
				return;

			((MTBCtrlDevice)m_Devices[ix]).Dispose();
			m_Devices.RemoveAt(ix);
		}

		public MTBCtrlComponent GetComponentCtrl(string ID)
		{
			MTBCtrlComponent resultComponent = null;
			// The first match in device order wins. The ID is checked again on the returned
			// controller, so a device that returns a component with another ID is skipped. Returns
			// null when nothing matches.
			for (int cnt = 0; cnt < m_Devices.Count; cnt++)
			{
				MTBCtrlComponent component = ((MTBCtrlDevice)m_Devices[cnt]).GetComponentCtrl(ID);
				if ((component != null) && (component.ID == ID))
				{
					resultComponent = component;
					break;
				}
			}
			return resultComponent;
		}

		public MTBConfiguration Configuration
		{
			get
			{
				return m_MTBConfiguration;
			}
		}

		// for Photometer support
		public ThreadMessaging.MemoryMappedFile MTBServerMMF
		{
			get
			{
				return m_MTBServerMMF;
			}
		}

		#endregion

		#region class MTBCtrlIdent

		/// <summary>
		/// The devices release the client first, then the base class does.
		/// </summary>
		public override void DisposeClient(string clientID)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("DisposeClient", "MTBCtrlRoot");
				System.Diagnostics.Trace.Indent();
			}
			foreach (MTBCtrlDevice device in m_Devices)
				device.DisposeClient(clientID);

			base.DisposeClient(clientID);

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.Unindent();
			}
		}

		public override ClientLayer.MTBClientManager MTBClientMgr
		{
			get
			{
				return m_MTBClientMgr;
			}
		}

		/// <summary>
		/// A null node leaves the root unchanged; a toCompare that is given must be an MTBCtrlRoot,
		/// because it is cast without a check.
		/// </summary>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null)
				return;
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("InitFromXML", "MTBCtrlRoot");
				System.Diagnostics.Trace.Indent();
			}
			base.InitFromXML(node, toCompare);

			MTBCtrlRoot toCompareRoot = null;
			if (toCompare != null)
				toCompareRoot = (MTBCtrlRoot)toCompare;

			XmlNode nodeDevices = node["Devices"];
			if (nodeDevices == null)
			{
				// A missing Devices element is a configuration error that names this root.
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBErrorApi.ErrConfigFile, null, new object[] {"Devices \"" + Name + "\""} );
			}

			foreach (XmlNode nodeDevice in nodeDevices.SelectNodes("Device") )
			{
				try
				{
					XmlNode nodeActive = nodeDevice.Attributes.GetNamedItem("Active");
					// Active="false" skips the device and a missing attribute counts as active; a
					// value bool.Parse cannot read fails the whole configuration through the catch
					// below.
					if (nodeActive != null && bool.Parse(nodeActive.InnerXml) == false)
						continue;
					// create device ctrl object dynamically
					string strClassName = nodeDevice.Attributes["Class"].InnerXml;
					Assembly assembly = Assembly.GetExecutingAssembly();
					// Class names resolve only inside ZENLELIO.MTB.MicControl with the executing
					// assembly's version, so device classes must live in that signed assembly.
					Type deviceType = Type.GetType(string.Format("ZENLELIO.MTB.MicControl.{0}, MicControl, Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488", strClassName, assembly.GetName().Version), true);
					// Each device class needs a constructor that takes this root as its only
					// argument.
					object[] constructorArgs = new object[] {this};
					MTBCtrlDevice deviceCtrl = (MTBCtrlDevice)Activator.CreateInstance(deviceType, constructorArgs);
					MTBCtrlDevice toCompareDevice = null;
					// The comparison device is the one at the position this device is about to
					// take, m_Devices.Count. Example: with two comparison devices, the third
					// active device gets null.
					if (toCompare != null && toCompareRoot.GetDeviceCount() > m_Devices.Count) 
						toCompareDevice = (MTBCtrlDevice)toCompareRoot.GetDevice(m_Devices.Count);
					deviceCtrl.InitFromXML(nodeDevice, toCompareDevice);
					m_Devices.Add(deviceCtrl);
				}
				catch(Exception ex)
				{
					// Any failure for a device, such as a missing Class attribute or a type that
					// cannot be found, becomes one configuration error and stops reading further
					// devices; devices added before it stay in the list.
					throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBErrorApi.ErrConfigFile, ex, new object[] {"Devices \"" + Name + "\""} );
				}

			}

			// The root counts as changed if the device count differs or any device reports a
			// change. Example: three new devices against two old ones set the flag even if the
			// first two match.
			if (toCompare != null && m_ConfigurationHasChanged == false)
			{
				if (m_Devices.Count != toCompareRoot.GetDeviceCount())
					m_ConfigurationHasChanged = true;
				for (int i = 0; i < m_Devices.Count; i++)
					if (((MTBCtrlIdent)m_Devices[i]).ConfigurationHasChanged)
					{
						m_ConfigurationHasChanged = true;
						break;
					}
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.Unindent();
			}
		}

		/// <summary>
		/// Initializes the devices in list order and raises the root's flag if any device reports a
		/// change after its own Init.
		/// </summary>
		public override void Init()
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("Init", "MTBCtrlRoot");
				System.Diagnostics.Trace.Indent();
			}
			base.Init();
			
			foreach (MTBCtrlDevice device in m_Devices)
			{
				device.Init();

				if (device.ConfigurationHasChanged)
					m_ConfigurationHasChanged = true;
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.Unindent();
			}
		}

		public override bool InitFromHardware()
		{
			if (!base.InitFromHardware())
				return false;

			// Devices already flagged as changed are not read from hardware, and a device that
			// becomes flagged during its read still marks the root. Device return values are
			// ignored, so only the base class can make this return false.
			foreach (MTBCtrlDevice device in m_Devices)
			{
				if (!device.ConfigurationHasChanged)
					device.InitFromHardware();

				if (device.ConfigurationHasChanged)
					m_ConfigurationHasChanged = true;
			}
			return true;
		}

		public override bool FinishInitialization()
		{
			if (!base.FinishInitialization())
				return false;
			
			// The devices' results are ignored here as well.
			foreach (MTBCtrlDevice device in m_Devices)
			{
				device.FinishInitialization();
			}

			return true;
		}

		public override bool StartMonitoring(string clientID)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("StartMonitoring " + Name, "MTBCtrlRoot");
			}
			// Returns true whatever the devices return.
			for (int i = 0; i < m_Devices.Count; i++)
			{
				((MTBCtrlDevice)m_Devices[i]).StartMonitoring(clientID);
			}
			return true;
		}

		public override bool StopMonitoring(string clientID)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("StopMonitoring " + Name, "MTBCtrlRoot");
			}
			for (int i = 0; i < m_Devices.Count; i++)
			{
				((MTBCtrlDevice)m_Devices[i]).StopMonitoring(clientID);
			}
			return true;
		}

		/// <summary>
		/// The getter is true if any device is locked; the setter writes the value to every device.
		/// </summary>
		public override bool IsLocked
		{
			get
			{
				for (int i = 0; i < m_Devices.Count; i++)
				{
					if (((MTBCtrlDevice)m_Devices[i]).IsLocked)
						return true;
				}
				return false;
			}
			set
			{
				for (int i = 0; i < m_Devices.Count; i++)
				{
					((MTBCtrlDevice)m_Devices[i]).IsLocked = value;
				}
			}
		}
		public override bool IsLockedForClient(string clientID)
		{
			for (int i = 0; i < m_Devices.Count; i++)
			{
				if (((MTBCtrlDevice)m_Devices[i]).IsLockedForClient(clientID))
					return true;
			}
			return false;
		}
		public override bool IsLockedForOtherClient(string clientID)
		{
			for (int i = 0; i < m_Devices.Count; i++)
			{
				if (((MTBCtrlDevice)m_Devices[i]).IsLockedForOtherClient(clientID))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Works in two passes: first it throws ErrAlreadyLocked if another client holds any
		/// device, before anything is locked; then it locks the devices in order and rolls back on
		/// failure.
		/// </summary>
		public override bool Lock(string clientID)
		{
			int i = 0;
			// check first if all devices are unlocked
			for (i = 0; i < m_Devices.Count; i++)
			{
				if (((MTBCtrlDevice)m_Devices[i]).IsLockedForOtherClient(clientID))
					throw new MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), MTBErrorApi.ErrAlreadyLocked);
			}

			// then lock them
			for (i = 0; i < m_Devices.Count; i++)
			{
				bool locked;
				try
				{
					locked = ((MTBCtrlDevice)m_Devices[i]).Lock(clientID);
					// Example: with three devices where the third returns false, devices 1 and 0
					// are unlocked in that order and false is returned.
					if (locked == false) // someone had locked it already
					{
						for (int k = i - 1; k >= 0; k--)	// unlock what was locked by now
							((MTBCtrlDevice)m_Devices[k]).Unlock(clientID);
						return false;
					}
				}
				catch
				{
					for (int k = i - 1; k >= 0; k--)	// unlock what was locked by now
						((MTBCtrlDevice)m_Devices[k]).Unlock(clientID);
					throw;
				}
			}
			return true;
		}

		public override bool Unlock(string clientID)
		{
			bool result = false;
			for (int i = 0; i < m_Devices.Count; i++)
			{
				// Every device is unlocked; the result is true if any device released a lock of
				// this client.
				result |= ((MTBCtrlDevice)m_Devices[i]).Unlock(clientID);
			}
			return result;
		}
		#endregion

		#region IMTBRoot IMS
		// all devices
		public int GetDeviceCount()
		{
			return m_Devices.Count;
		}

		public IMTBDevice GetDevice(int n)
		{
			return (IMTBDevice)m_Devices[n];
		}
		public IMTBComponent GetComponent(string ID)
		{
			IMTBComponent result = null;
			foreach (IMTBDevice device in m_Devices)
				if ((result = device.GetComponent(ID)) != null)
					break;
			return result;
		}

		public event MTBRootConfigChangedHandler MTBConfigChanged;
		#endregion

		#region IDisposible methods
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				{
					System.Diagnostics.Trace.WriteLine("Dispose", "MTBCtrlRoot");
					System.Diagnostics.Trace.Indent();
				}
				// The devices and the exchange file are released first; the finally block makes
				// sure the base disposal and the trace unindent still run if one of them throws.
				foreach (MTBCtrlDevice device in m_Devices)
				{
					device.Dispose();
				}

				if (m_MTBServerMMF != null)
					m_MTBServerMMF.Dispose();
			}
			finally
			{
				base.Dispose(disposing);
				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				{
					System.Diagnostics.Trace.Unindent();
				}
			}
		}
		#endregion
	} // of class MTBCtrlRoot
}
