/*
 * Tests the device layer by writing a devices XML through TestConfiguration and then building the
 * model in one of two ways: directly with MTBConfiguration.InitMTB (Start), or through a client
 * login on MTBConnectionCenter (Login). Each test then checks ports, process IDs, simulation,
 * monitoring, status bytes, busy state or locks. The three fields hold what the last Start or
 * Login created, so that Dispose can tear it down after each test. Tests that dispose the model
 * themselves set m_Configuration to null so that it is not disposed a second time.
 */
using System;
using System.IO;
using System.Xml;
using System.Threading;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.ConfigControl;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.Simulation;

namespace MTB.Tests
{
	/// <summary>
	/// The device layer: ports of the CAN server, process IDs, the device lock between server
	/// processes, simulated devices, monitoring, busy state and locking.
	/// </summary>
	public class DeviceTests : IDisposable
	{
		/// <summary>
		/// Set by Start before InitMTB runs, so it refers to the new configuration even when
		/// InitMTB throws.
		/// </summary>
		private MTBConfiguration m_Configuration;
		/// <summary>
		/// Filled by InitMTB through its ref parameter.
		/// </summary>
		private MTBCtrlRoot m_Root;
		/// <summary>
		/// Set only by Login; tests that use Start leave it null.
		/// </summary>
		private MTBConnectionCenter m_Center;

		/// <summary>
		/// Either field can be null, because a test uses only one of the two start paths or has
		/// already disposed the model itself.
		/// </summary>
		public void Dispose()
		{
			if (m_Configuration != null)
				m_Configuration.DisposeMTB();
			if (m_Center != null)
				m_Center.Dispose();
		}

		/// <summary>A device on a port, holding one component; attributes and elements are added as given.</summary>
		private static string PortDevice(string name, string portType, string portNo, string baudAddr, string attributes, string elements)
		{
			// {0} names both the device and its single component, so "DevUSB" holds
			// "DevUSBObject". {4} and {5} are inserted raw, and {5} follows the fixed
			// SimulationMode element, so a caller that passes its own SimulationMode gets two of
			// them.
			return string.Format("<Device Name='{0}' Class='MTBCtrlDevice' External='false' CanNode='1' PortType='{1}' PortNo='{2}' PortBaudAddr='{3}' RTSCTS='false' {4}>" +
				"<SimulationMode>false</SimulationMode>{5}<Components><Component Name='{0}Object' Class='MTBCtrlObject' MTBId='{0}Object'/></Components></Device>",
				name, portType, portNo, baudAddr, attributes, elements);
		}

		/// <summary>Builds the model from the active configuration as the server's start does.</summary>
		private MTBCtrlRoot Start(string devicesXml)
		{
			// The devices must be on disk before InitMTB, which builds from the active
			// configuration file that the third test loads by hand.
			TestConfiguration.WriteDevices(devicesXml);
			m_Configuration = new MTBConfiguration(new MTBClientManager());
			m_Configuration.InitMTB(ref m_Root);
			return m_Root;
		}

		/// <summary>Logs a client in through the connection center and returns the root.</summary>
		private IMTBRoot Login(string devicesXml, out string id)
		{
			// Same file step as Start, but the model is built by the login that
			// TestConfiguration.Start performs, and id receives that client's ID.
			TestConfiguration.WriteDevices(devicesXml);
			m_Center = new MTBConnectionCenter();
			return TestConfiguration.Start(m_Center, out id);
		}

		[Fact]
		public void PortDevicesConnectTakeProcessIDsAndGiveThemBack()
		{
			MTBCtrlRoot root = Start(PortDevice("DevRS232", "RS232", "1", "9600", "RS232Settings='8,e,2'", "") +
				PortDevice("DevUSB", "USB", "0", "usb0", "", "") + PortDevice("DevUSBHID", "USBHID", "0", "hid0", "", "") +
				PortDevice("DevEthernet", "Ethernet", "0", "127.0.0.1", "", ""));
			Assert.Equal(4, root.GetDeviceCount());
			Port[] ports = new Port[4];
			for (int i = 0; i < 4; i++)
			{
				MTBCtrlDevice device = root.GetDeviceCtrl(i);
				// Each port is kept so it can still be checked after the model is disposed.
				ports[i] = device.CanPort;
				Assert.Equal(1, device.CanProcID);
				Assert.True(device.Send("?"));
				// The pool took five IDs of the port.
				Assert.Equal(6, ports[i].GetProcID());
				// The ID taken by the check above goes straight back to the port.
				ports[i].ReleaseProcID(6);

				// The device's error handler is subscribed to its port.
				string error = null;
				// Each pass subscribes a fresh handler, so error only ever holds the message of
				// the current device.
				device.MTBErrorEvent += delegate(int code, string msg) { error = msg; };
				// The failed send reports through the device's handler, and the message carries
				// the 200 passed as the second argument.
				Assert.False(ports[i].Send("?", 200));
				Assert.Contains("200", error);
			}
			// No node answers on the stand-in's bus, so the devices read as changed configurations.
			Assert.True(root.ConfigurationHasChanged);

			// Logout of the last client ends here: the ports are closed and every ID is given back.
			m_Configuration.DisposeMTB();
			// Cleared so that Dispose does not call DisposeMTB again.
			m_Configuration = null;
			foreach (Port port in ports)
			{
				// After disposal a port refuses to send, and its next ID starts from 1 again.
				Assert.False(port.Send("?", 1));
				Assert.Equal(1, port.GetProcID());
			}
		}

		[Fact]
		public void ProcessIDsExpireWithTheClientsCallbackAndRunDry()
		{
			MTBCtrlDevice device = Start(PortDevice("DevPIDs", "USB", "0", "usb0", "", "")).GetDeviceCtrl(0);
			ProcessIDs pids = device.CanProcIDs;

			ManualResetEvent expired = new ManualResetEvent(false);
			// The device holds ID 1, so the first request gets 2; the callback fires once the 100
			// ms lifetime runs out, and the test allows it 2 s.
			short id = pids.RequestID(100, delegate { expired.Set(); }, "client", "tag");
			Assert.Equal(2, id);
			Assert.True(pids.RequestedForClient("client"));
			Assert.Equal("tag", pids.GetTag(id));
			Assert.True(expired.WaitOne(2000));
			Assert.False(pids.RequestedForClient("client"));
			// The expired ID is free in the pool again, and so is a released one.
			Assert.Equal(id, pids.RequestID());
			pids.ReleaseID(id);
			// A request with lifetime 0, no callback and another client gets the same ID 2; it
			// stays held, so the loop below starts at 3.
			Assert.Equal(id, pids.RequestID(0, null, "other", null));

			// Pooled IDs first, then the port's until it has none left (255 per port).
			for (int n = 3; n <= 255; n++)
				Assert.Equal(n, pids.RequestID());
			// 0 is what RequestID returns once no ID is left.
			Assert.Equal(0, pids.RequestID());

			// After everything is given back to the port, its next ID is 1 again.
			pids.ReleaseToServer();
			Assert.Equal(1, device.CanPort.GetProcID());
		}

		[Fact]
		public void DeviceHeldByAnotherServerIsRefusedUntilReleased()
		{
			string devices = PortDevice("DevShared", "RS232", "3", "9600", "", "");
			MTBCtrlRoot holder = Start(devices);
			Assert.Equal(1, holder.GetDeviceCtrl(0).CanProcID);

			// A second model of the same device, as another server process builds it.
			MTBCtrlRoot other = new MTBCtrlRoot(m_Configuration);
			try
			{
				XmlDocument document = new XmlDocument();
				document.Load(Path.Combine(TestConfiguration.Directory, "Active Configuration.xml"));
				other.InitFromXML(document.SelectSingleNode("//MTBConfiguration"), null);
				other.Init();
				// While holder has the device, Connect fails and the second model gets no process
				// ID (0).
				Assert.False(other.Connect());
				Assert.Equal(0, other.GetDeviceCtrl(0).CanProcID);
				// Reading the hardware still succeeds without a connection, and the device then
				// reads as a changed configuration.
				Assert.True(other.InitFromHardware());
				Assert.True(other.GetDeviceCtrl(0).ConfigurationHasChanged);

				// Once holder disconnects, ID 1 is free and the second model takes it.
				Assert.True(holder.Disconnect());
				Assert.True(other.Connect());
				Assert.Equal(1, other.GetDeviceCtrl(0).CanProcID);
			}
			finally
			{
				// Only the second model is disposed here; holder goes with m_Configuration in
				// Dispose.
				other.Dispose();
			}
		}

		[Fact]
		public void SimulatedDeviceGetsThePortSettingsAndTheComponentsSimulation()
		{
			// RS232Settings "7,o,1.5" is traced in the assertion below to 7 data bits, odd parity
			// and 1.5 stop bits; the port number 2, baud 19200 and RTSCTS true are passed on as
			// well.
			MTBCtrlRoot root = Start("<Device Name='DevSim' Class='MTBCtrlDevice' External='false' CanNode='' PortType='RS232' PortNo='2' PortBaudAddr='19200' RTSCTS='true' RS232Settings='7,o,1.5'>" +
				"<SimulationMode>true</SimulationMode><SimulationClass>ZENLELIO.MTB.Simulation.MTBSimBase</SimulationClass><Simulation/><Components>" +
				"<Component Name='SimChanger' Class='MTBCtrlChanger' MTBId='SimChanger'><Motorization>1</Motorization><NumberOfPositions>2</NumberOfPositions>" +
				"<SimulationClass>ZENLELIO.MTB.Simulation.MTBSimChanger</SimulationClass><Simulation Position='2'/><ChangerElements>" +
				TestConfiguration.Objective(0, 10) + TestConfiguration.Objective(1, 40) + "</ChangerElements></Component></Components></Device>");
			MTBCtrlDevice device = root.GetDeviceCtrl(0);
			MTBSimBase sim = device.SimulationDevice;
			Assert.True(device.Simulated);
			Assert.Equal(CZCom_PortType.eCZCom_PortType_RS232, sim.PortType);
			Assert.Equal(new object[] { 2, 19200, true, 7, (int)CZCom_Parity.eCZCom_PARITY_ODD, (int)CZCom_Stopbits.eCZCom_ONEPOINTFIVE_STOPBIT },
				new object[] { sim.PortNo, sim.Baud, sim.RtsCts, sim.DataBits, sim.Parity, sim.StopBits });
			// The changer's own SimulationClass gives the simulated device exactly one component.
			MTBSimChanger changer = (MTBSimChanger)Assert.Single(sim.Components);
			Assert.Equal(2, changer.MaxPosition);
			// The start position comes from the Position attribute of the Simulation element.
			Assert.Equal(2, changer.Position);

			m_Configuration.DisposeMTB();
			m_Configuration = null;
			// Once the model is disposed, its simulated device rejects further components.
			Assert.Throws<ObjectDisposedException>(() => sim.AddComponent(changer));
		}

		[Fact]
		public void UnknownPortTypeAndMissingSimulationClass()
		{
			// An unknown port type ends the device's configuration: no components, no port.
			MTBCtrlDevice device = Start(PortDevice("DevCan", "CAN", "0", "", "", "")).GetDeviceCtrl(0);
			Assert.Equal(0, device.GetComponentCount());
			Assert.Equal(0, device.CanProcID);
			// The first model is disposed here, because the next Start replaces m_Configuration.
			m_Configuration.DisposeMTB();

			// Removing the default "false" leaves only the passed "true", so simulation is on for
			// a None port with no SimulationClass.
			MTBException e = Assert.Throws<MTBException>(() => Start(PortDevice("DevNoSim", "None", "0", "", "", "<SimulationMode>true</SimulationMode>")
				.Replace("<SimulationMode>false</SimulationMode>", "")));
			Assert.Equal((int)MTBExceptionCode.E_INITFAILED, e.ErrorCode);
			// The init error wraps its cause three levels deep.
			Assert.IsType<NullReferenceException>(e.InnerException.InnerException.InnerException);
		}

		[Fact]
		public void MonitoringRunsOnTheConfiguredThreadsAndStopsWithTheDevice()
		{
			// The thread names checked below show that "7;300" serves normal priority and "2;3"
			// serves high priority.
			MTBCtrlDevice device = Start(PortDevice("DevMon", "None", "0", "", "", "<MonitoringSleep>7;300;2;3</MonitoringSleep>")).GetDeviceCtrl(0);
			Thread thread = null;
			string threadName = null;
			AutoResetEvent called = new AutoResetEvent(false);
			MTBMonitoringDelegate monitor = delegate { thread = Thread.CurrentThread; threadName = thread.Name; called.Set(); };

			// The returned ID is what ChangeMonitoring and StopMonitoringInternal use.
			string monitorID = device.StartMonitoring("caller", monitor);
			Assert.True(called.WaitOne(2000));
			Assert.Equal("Monitoring_7_300", threadName);
			// A monitor that throws does not end the polling of the others.
			device.StartMonitoring("caller", (MTBMonitoringDelegate)delegate { throw new InvalidOperationException(); });
			// Each Sleep followed by Reset drops any signal from a call already under way, so the
			// next wait only sees a fresh call.
			Thread.Sleep(500);
			called.Reset();
			Assert.True(called.WaitOne(2000));
			// Moving the monitor to high priority hands it to the "2;3" thread; moving it back to
			// normal returns it to the "7;300" thread.
			device.ChangeMonitoring(monitorID, MTBMonitoringPriorities.HighPriority);
			Thread.Sleep(500);
			called.Reset();
			Assert.True(called.WaitOne(2000));
			Assert.Equal("Monitoring_2_3", threadName);
			device.ChangeMonitoring(monitorID, MTBMonitoringPriorities.Normal);
			Thread.Sleep(500);
			called.Reset();
			Assert.True(called.WaitOne(2000));
			Assert.Equal("Monitoring_7_300", threadName);

			device.StopMonitoringInternal(monitorID);
			Thread.Sleep(500);
			called.Reset();
			// With the monitor stopped, no call arrives within 700 ms, even though the throwing
			// monitor is still registered.
			Assert.False(called.WaitOne(700));

			// Restarted so that thread refers to a live polling thread, which must end once the
			// model is disposed.
			device.StartMonitoring("caller", monitor);
			Assert.True(called.WaitOne(2000));
			m_Configuration.DisposeMTB();
			m_Configuration = null;
			Assert.False(thread.IsAlive);
		}

		[Fact]
		public void StatusBytesCountClientsPerBitAndReportItsChanges()
		{
			MTBCtrlDevice device = Start(PortDevice("DevSB", "None", "0", "", "", "")).GetDeviceCtrl(0);
			MTBCtrlComponent component = device.GetComponentCtrl(0);
			// Byte 5, bit 9 and a sleep of 20, the last value being what IsToMonitor hands back.
			MonitorInfo bit = new MonitorInfo(5, 9, component.DoStatusByteMonitoring, 20);

			device.StartSBMonitoring("client1", new[] { bit });
			Assert.True(device.IsMonitoringForClient("client1"));
			device.StopSBMonitoring("client1", new[] { bit });
			Assert.False(device.IsMonitoringForClient("client1"));

			// The bit's clients are counted; it stays monitored until the last one leaves.
			MTBStatusBytes bytes = new MTBStatusBytes();
			MTBStatusMonitoringDelegate monitor;
			bool isSet, wasSet;
			int sleep;
			// Separate MonitorInfo objects with the same values count towards one bit, so the
			// count goes 1, 2 and then back to 1.
			Assert.Equal(1, bytes.IncreaseNumOfClients(new MonitorInfo(5, 9, component.DoStatusByteMonitoring, 20)));
			Assert.Equal(2, bytes.IncreaseNumOfClients(new MonitorInfo(5, 9, component.DoStatusByteMonitoring, 20)));
			bytes.EnableMonitoring(new MonitorInfo(5, 9, component.DoStatusByteMonitoring, 20));
			Assert.Equal(1, bytes.DecreaseNumOfClients(new MonitorInfo(5, 9, component.DoStatusByteMonitoring, 20)));
			Assert.True(bytes.ByteIsRequested(5));

			// Status byte 5 of a CAN1 node: bit 9 is bit 1 of its second row.
			bytes.SetBytes(5, new byte[] { 0, 2 });
			// Second row 2 sets bit 9; the first check reports it as newly set, with wasSet false.
			Assert.True(bytes.IsToMonitor(5, 9, out isSet, out wasSet, out monitor, out sleep));
			Assert.Equal(new object[] { true, false, 20 }, new object[] { isSet, wasSet, sleep });
			Assert.Equal((MTBStatusMonitoringDelegate)component.DoStatusByteMonitoring, monitor);
			// A second check with no new bytes finds the bit both set and previously set, so the
			// earlier state was kept.
			bytes.IsToMonitor(5, 9, out isSet, out wasSet, out monitor, out sleep);
			Assert.True(isSet && wasSet);

			bytes.DisableMonitoring(new MonitorInfo(5, 9, component.DoStatusByteMonitoring, 20));
			// Once monitoring of the bit is disabled, IsToMonitor declines it.
			Assert.False(bytes.IsToMonitor(5, 9, out isSet, out wasSet, out monitor, out sleep));
		}

		[Fact]
		public void MonitoringBusyStateAndLockingAcrossRootDeviceAndComponent()
		{
			string id, other;
			IMTBRoot root = Login(TestConfiguration.DummyDevice(
				"<Component Name='MTBObject' Class='MTBCtrlObject' MTBId='MTBObject'/>" +
				"<Component Name='MTBObjectiveChanger' Class='MTBCtrlChanger' MTBId='MTBObjectiveChanger'>" +
				"<Motorization>1</Motorization><NumberOfPositions>2</NumberOfPositions><ChangerElements>" +
				TestConfiguration.Objective(0, 10) + TestConfiguration.Objective(1, 40) + "</ChangerElements></Component>"), out id);
			// A second client whose ID goes to other.
			m_Center.Login("en-US", out other);
			MTBCtrlDevice device = (MTBCtrlDevice)root.GetDevice(0);
			IMTBComponent specimen = root.GetComponent("MTBObject");
			IMTBComponent changer = root.GetComponent("MTBObjectiveChanger");

			// Busy is reported only while someone monitors.
			device.UpdateComponentIsBusy("MTBObjectiveChanger", BusyState.BusyForced);
			Assert.False(changer.IsBusy);
			Assert.True(root.StartMonitoring(id));
			// Monitoring the root turns on the components' monitoring, not the device's own.
			Assert.True(changer.IsMonitoring && device.IsMonitoring == false);
			// The device reads as busy through its busy component.
			Assert.True(changer.IsBusy && device.IsBusy);
			Assert.False(changer.WaitReady(50));
			// After 100 ms a worker clears the busy state, which releases the WaitReady below.
			ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(100); device.UpdateComponentIsBusy("MTBObjectiveChanger", BusyState.NotBusy); });
			Assert.True(changer.WaitReady(2000));
			Assert.False(device.IsBusy);
			Assert.True(root.StopMonitoring(id));
			Assert.False(changer.IsMonitoring);

			// A component locked by one client refuses the other.
			Assert.True(changer.Lock(id));
			Assert.Throws<MTBException>(() => changer.Lock(other));
			Assert.Throws<MTBException>(() => root.Lock(other));
			// The lock of the whole root fails on the component the client holds already and rolls back.
			Assert.False(root.Lock(id));
			// The rollback leaves the component that the whole-root lock reached unlocked, while
			// the changer keeps id's earlier lock.
			Assert.False(specimen.IsLocked);
			Assert.True(changer.IsLockedForClient(id));
			// Once id's locks are released, the other client can lock the whole root.
			Assert.True(root.Unlock(id));
			Assert.True(root.Lock(other));
			Assert.True(specimen.IsLockedForClient(other) && device.IsLockedForOtherClient(id));
			// Logging out releases that client's locks; id is then logged out, and the center is
			// disposed in Dispose.
			m_Center.Logout(other);
			Assert.False(root.IsLocked);
			m_Center.Logout(id);
		}
	}
}
