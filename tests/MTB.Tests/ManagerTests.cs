/*
 * Tests the microscope manager, the focus stabilizer and the beam combiner on a server started
 * in-process. The constructor writes a focus axis with a um scale of 0.1 per AD, a manager with
 * its light manager modes, a plain stabilizer, and two beam combiners, then starts the server and
 * logs in a second session. DriverManager and DriverStabilizer subclass the control classes and
 * keep their hardware state in public fields. Tests can therefore call the public API, see what
 * reached the overridden commands, and steer what the reads return. Events are collected into
 * lists and compared through LampTests.Arrived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.MicControl;

namespace MTB.Tests
{
	/// <summary>
	/// Microscope manager, focus stabilizer and beam combiner of a running server, in-process.
	/// </summary>
	public class ManagerTests : IDisposable
	{
		private readonly MTBConnectionCenter m_Center;
		private readonly string m_Id, m_Other;
		private readonly IMTBRoot m_Root;
		/// <summary>
		/// The dummy device that holds the focus, used to build extra components directly and to
		/// remove MTBFocus.
		/// </summary>
		private readonly MTBCtrlDevice m_Device;

		public ManagerTests()
		{
			// The focus scales map AD 25 to 2.5 um and to 0.0025 mm. The manager's mode list
			// "Normal, " ends in an empty entry, yet only Normal is expected. The second beam
			// combiner is given a negative wavelength.
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(
				"<Component Name='MTBFocus' Class='MTBCtrlAxis' MTBId='MTBFocus'><Motorization>1</Motorization>" +
				"<PositionScales DefaultUnit='um'><ADRange Min='0' Max='100000' MaxDeviation='4' TypDeviation='2'/>" +
				"<Scale Unit='um' Factor='0.1'/><Scale Unit='mm' Factor='0.0001'/></PositionScales>" +
				"<SpeedScales DefaultUnit='um/s'><ADRange Min='1' Max='1000'/><Scale Unit='um/s' Factor='1'/></SpeedScales>" +
				"<PositionSpeedScales DefaultUnit='um/s'><ADRange Min='1' Max='1000'/><Scale Unit='um/s' Factor='1'/></PositionSpeedScales></Component>" +
				"<Component Name='MTBMicroscopeManager' Class='MTBCtrlMicroscopeManager' MTBId='MTBMicroscopeManager'><LightManagerModes>Normal, </LightManagerModes></Component>" +
				"<Component Name='MTBFocusStabilizer' Class='MTBCtrlFocusStabilizer' MTBId='MTBFocusStabilizer'/>" +
				"<Component Name='MTBBeamCombiner' Class='MTBCtrlBeamCombiner' MTBId='MTBBeamCombiner'><Wavelength>488</Wavelength></Component>" +
				"<Component Name='MTBBeamCombiner2' Class='MTBCtrlBeamCombiner' MTBId='MTBBeamCombiner2'><Wavelength>-5</Wavelength></Component>"));
			m_Center = new MTBConnectionCenter();
			m_Root = TestConfiguration.Start(m_Center, out m_Id);
			m_Center.Login("en-US", out m_Other);
			m_Center.Init(m_Other);
			m_Device = ((MTBCtrlComponent)m_Root.GetComponent("MTBFocus")).Device;
		}

		public void Dispose()
		{
			m_Center.Dispose();
		}

		/// <summary>
		/// Parses an XML fragment and returns its root element, the form InitFromXML takes.
		/// </summary>
		private static XmlNode Node(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return document.DocumentElement;
		}

		/// <summary>
		/// A microscope manager driver with every feature, its microscope kept in memory.
		/// </summary>
		private class DriverManager : MTBCtrlMicroscopeManager
		{
			/// <summary>
			/// Each feature's hardware state is keyed by the names used in the overrides, and all
			/// start Off. Labels holds one empty entry for each of the two keys.
			/// </summary>
			public Dictionary<string, MTBOnOff> States = new Dictionary<string, MTBOnOff>();
			public string[] Labels = { "", "" };

			public DriverManager(MTBCtrlDevice device) : base(device)
			{
				m_HasParfocalCorrection = m_HasLightManagerTemporaryOnOff = m_HasDazzleProtection = true;
				m_HasCondenserFocusing = m_HasCurrentFeedOnOff = m_HasLoadWorkCoupling = true;
				// Two keys with labeling, each starting from an empty label in the base list.
				m_KeyCount = 2;
				m_HasLabeling = true;
				m_KeyLabels.AddRange(new[] { "", "" });
				foreach (string feature in new[] { "Parfocal", "Temporary", "Dazzle", "Condenser", "Feed", "Coupling" })
					States[feature] = MTBOnOff.Off;
			}

			public void Press(int key)
			{
				// Raises the key execute event through the base class's protected raiser, the way
				// a driver would report a key press.
				OnMTBKeyFunctionsExecuteEvent(key);
			}

			/// <summary>
			/// Each command and read pair shares one dictionary entry, so a read returns whatever
			/// the last command stored.
			/// </summary>
			protected override void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff) { States["Parfocal"] = onOff; }
			protected override MTBOnOff ReadParfocalCorrectionOnOff() { return States["Parfocal"]; }
			protected override void SetLightManagerTemporaryOnOffCmd(MTBOnOff onOff) { States["Temporary"] = onOff; }
			protected override MTBOnOff ReadLightManagerTemporaryOnOff() { return States["Temporary"]; }
			protected override void SetDazzleProtectionOnOffCmd(MTBOnOff onOff) { States["Dazzle"] = onOff; }
			protected override MTBOnOff ReadDazzleProtectionOnOff() { return States["Dazzle"]; }
			protected override void SetCondenserFocusingOnOffCmd(MTBOnOff onOff) { States["Condenser"] = onOff; }
			protected override MTBOnOff ReadCondenserFocusingOnOff() { return States["Condenser"]; }
			protected override void SetCurrentFeedOnOffCmd(MTBOnOff onOff) { States["Feed"] = onOff; }
			protected override MTBOnOff ReadCurrentFeedOnOff() { return States["Feed"]; }
			protected override void SetLoadWorkCouplingOnOffCmd(MTBOnOff onOff) { States["Coupling"] = onOff; }
			protected override MTBOnOff ReadLoadWorkCouplingOnOff() { return States["Coupling"]; }
			protected override void SetKeyLabelCmd(int keyIndex, string label) { Labels[keyIndex] = label; }
			protected override string ReadKeyLabel(int keyIndex) { return Labels[keyIndex]; }
		}

		/// <summary>
		/// A focus stabilizer driver, its stabilizer kept in memory.
		/// </summary>
		private class DriverStabilizer : MTBCtrlFocusStabilizer
		{
			/// <summary>
			/// OnOff, Exclusive and DriverPeriod hold the driver's state. Data is returned by init
			/// and by data reads, Given records the block passed to init and stays null until then,
			/// and Deviation is 25 AD.
			/// </summary>
			public MTBOnOff OnOff, Exclusive;
			public uint DriverPeriod;
			public byte[] Data = { 1, 2 }, Given;
			public int Deviation = 25;

			public DriverStabilizer(MTBCtrlDevice device) : base(device)
			{
			}

			protected override MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizerPeriodicallyOnOffChangedReason reason)
			{
				// The reason is always 1, which the test checks after reading the state.
				reason = (MTBFocusStabilizerPeriodicallyOnOffChangedReason)1;
				return OnOff;
			}
			protected override bool StabilizePeriodicallyCmd(MTBOnOff onOff, uint period) { OnOff = onOff; DriverPeriod = period; return true; }
			protected override uint ReadPeriod() { return DriverPeriod; }
			protected override bool SetPeriodCmd(uint period) { DriverPeriod = period; return true; }
			protected override bool StabilizeNowCmd(MTBCmdSetModes mode, int timeout) { return true; }
			/// <summary>
			/// Init records the block it was given and always answers with Data, whatever was
			/// passed in.
			/// </summary>
			protected override byte[] InitStabilizerPositionCmd(byte[] data, MTBCmdSetModes mode, int timeout) { Given = data; return Data; }
			protected override byte[] ReadStabilizerData(MTBFocusStabilizerDataType type) { return Data; }
			protected override int ReadDeviation() { return Deviation; }
			protected override bool SetExclusiveModeCmd(MTBOnOff onOff) { Exclusive = onOff; return true; }
			protected override MTBOnOff ReadExclusiveMode() { return Exclusive; }
		}

		[Fact]
		public void MicroscopeManagerModesFromTheConfigurationAndTheModeRules()
		{
			IMTBMicroscopeManager manager = (IMTBMicroscopeManager)m_Root.GetComponent("MTBMicroscopeManager");
			Assert.Equal(MTBLightManagerModes.Normal, manager.LightManagerModes);
			Assert.Equal(MTBLightManagerModes.Normal, manager.LightManagerMode);
			// Setting the configured Normal is accepted, whereas mode 2 fails with
			// MTB_ERR_COMMAND.
			manager.LightManagerMode = MTBLightManagerModes.Normal;
			Assert.Equal(MTBException.MTB_ERR_COMMAND, Assert.Throws<MTBException>(() => manager.LightManagerMode = (MTBLightManagerModes)2).ErrorCode);
			// The contrast manager reports Motorized and BF even though the configuration has no
			// element for them.
			Assert.Equal(MTBContrastManagerModes.Motorized, manager.ContrastManagerModes);
			Assert.Equal(MTBContrastManagerModes.Motorized, manager.ContrastManagerMode);
			Assert.Equal(MTBException.MTB_ERR_CONTRAST_MANAGER_COMMAND, Assert.Throws<MTBException>(() => manager.ContrastManagerMode = (MTBContrastManagerModes)2).ErrorCode);
			Assert.Equal(MTBContrastManagerContrastMethods.BF, manager.ContrastManagerContrastMethods);
			Assert.Equal(MTBContrastManagerContrastMethods.BF, manager.ContrastManagerContrastMethod);

			// The plain manager has none of the features: they read Off and take nothing.
			Assert.False(manager.HasParfocalCorrection || manager.HasLightManagerTemporaryOnOff || manager.HasDazzleProtection ||
				manager.HasCondenserFocusing || manager.HasCurrentFeedOnOff || manager.HasLoadWorkCouplingOnOff);
			manager.DazzleProtectionOnOff = MTBOnOff.On;
			Assert.Equal(MTBOnOff.Off, manager.DazzleProtectionOnOff);
			// The plain manager offers no key functions.
			Assert.Null(manager.KeyFunctions);

			// The modes are mandatory in the configuration.
			MTBCtrlMicroscopeManager bare = new MTBCtrlMicroscopeManager(m_Device);
			// A component without a LightManagerModes element fails with MTB_ERR_CONFIG_FILE.
			Assert.Equal(MTBException.MTB_ERR_CONFIG_FILE, Assert.Throws<MTBException>(() => bare.InitFromXML(Node("<Component Name='M' MTBId='M'/>"), null)).ErrorCode);
			bare.Dispose();
		}

		[Fact]
		public void MicroscopeManagerFeaturesKeysAndTheirEvents()
		{
			// The manager is built directly on the device, and FinishInitialization has to succeed
			// before its features are used.
			DriverManager manager = new DriverManager(m_Device);
			Assert.True(manager.FinishInitialization());
			List<string> events = new List<string>();
			Action<string, MTBOnOff> add = delegate(string feature, MTBOnOff onOff) { lock (events) events.Add(feature + " " + LampTests.Text(onOff)); };
			manager.MTBParfocalCorrectionChangedEvent += onOff => add("Parfocal", onOff);
			manager.MTBLightManagerTemporaryOnOffChangedEvent += onOff => add("Temporary", onOff);
			manager.MTBDazzleProtectionOnOffChangedEvent += onOff => add("Dazzle", onOff);
			manager.MTBCondenserFocusingOnOffChangedEvent += onOff => add("Condenser", onOff);
			manager.MTBCurrentFeedOnOffChangedEvent += onOff => add("Feed", onOff);
			manager.MTBLoadWorkCouplingOnOffChangedEvent += onOff => add("Coupling", onOff);
			manager.MTBKeyFunctionsExecuteEvent += delegate(int key) { lock (events) events.Add("Key " + key); };
			manager.MTBKeyFunctionsLabelChangedEvent += delegate(int key, string label) { lock (events) events.Add("Label " + key + " " + label); };

			// Parfocal correction is there while the component "MTBFocus" is.
			Assert.True(manager.HasParfocalCorrection);
			manager.ParfocalCorrection = MTBOnOff.On;
			manager.LightManagerTemporaryOnOff = MTBOnOff.On;
			manager.DazzleProtectionOnOff = MTBOnOff.On;
			manager.CondenserFocusingOnOff = MTBOnOff.On;
			manager.CurrentFeedOnOff = MTBOnOff.On;
			manager.LoadWorkCouplingOnOff = MTBOnOff.On;
			// Reading twice checks that the values stay stable; the expected events hold one entry
			// per feature.
			for (int read = 0; read < 2; read++)
			{
				Assert.Equal(MTBOnOff.On, manager.ParfocalCorrection);
				Assert.Equal(MTBOnOff.On, manager.LightManagerTemporaryOnOff);
				Assert.Equal(MTBOnOff.On, manager.DazzleProtectionOnOff);
				Assert.Equal(MTBOnOff.On, manager.CondenserFocusingOnOff);
				Assert.Equal(MTBOnOff.On, manager.CurrentFeedOnOff);
				Assert.Equal(MTBOnOff.On, manager.LoadWorkCouplingOnOff);
			}

			IMTBKeyFunctions keys = manager.KeyFunctions;
			// The manager itself serves as its key functions object.
			Assert.Same(manager, keys);
			Assert.Equal(2, keys.KeyCount);
			Assert.True(keys.HasKeyLabeling);
			keys.SetKeyLabel(1, "DIC");
			Assert.Equal("DIC", keys.GetKeyLabel(1));
			Assert.Equal("DIC", keys.GetKeyLabel(1));
			// Key 2 lies outside the two keys 0 and 1; it reads as empty rather than throwing.
			Assert.Equal(string.Empty, keys.GetKeyLabel(2));
			manager.Press(0);
			Assert.Equal(new[] { "Condenser On", "Coupling On", "Dazzle On", "Feed On", "Key 0", "Label 1 DIC", "Parfocal On", "Temporary On" },
				LampTests.Arrived(events));

			// Without "MTBFocus" the parfocal correction goes: it reads Off and takes nothing.
			m_Device.RemoveComponent("MTBFocus");
			manager = new DriverManager(m_Device);
			Assert.True(manager.FinishInitialization());
			Assert.False(manager.HasParfocalCorrection);
			manager.ParfocalCorrection = MTBOnOff.On;
			// The setter never reached the driver: the stored state is still Off.
			Assert.Equal(MTBOnOff.Off, manager.States["Parfocal"]);
			Assert.Equal(MTBOnOff.Off, manager.ParfocalCorrection);
		}

		[Fact]
		public void FocusStabilizerStabilizesInitsAndReportsInUnits()
		{
			DriverStabilizer stabilizer = new DriverStabilizer(m_Device);
			Assert.True(stabilizer.FinishInitialization());
			List<string> events = new List<string>();
			stabilizer.MTBPeriodicallyOnOffChangedEvent += delegate(MTBOnOff onOff, MTBFocusStabilizerPeriodicallyOnOffChangedReason why) { lock (events) events.Add("Periodically " + LampTests.Text(onOff) + " " + (int)why); };
			stabilizer.MTBPeriodChangedEvent += delegate(uint period) { lock (events) events.Add("Period " + period); };
			stabilizer.MTBDataChangedEvent += delegate(byte[] block, MTBFocusStabilizerDataType type) { lock (events) events.Add("Data " + block.Length); };
			stabilizer.MTBExclusiveModeChangedEvent += delegate(MTBOnOff mode) { lock (events) events.Add("Exclusive " + LampTests.Text(mode)); };
			stabilizer.MTBDeviationChangedEvent += delegate(Hashtable deviations) { lock (events) events.Add("Deviation " + deviations["um"] + " um"); };

			Assert.True(stabilizer.StabilizePeriodically(MTBOnOff.On, 30));
			MTBFocusStabilizerPeriodicallyOnOffChangedReason reason;
			// The reason comes through from the driver's read as 1.
			Assert.Equal(MTBOnOff.On, stabilizer.GetStabilizePeriodicallyOnOff(out reason));
			Assert.Equal(1, (int)reason);
			Assert.Equal(30u, stabilizer.Period);
			Assert.Equal(30u, stabilizer.Period);
			// The new period reaches the driver, but the expected events hold only "Period 30",
			// from the first reading.
			stabilizer.Period = 60;
			Assert.Equal(60u, stabilizer.DriverPeriod);
			Assert.True(stabilizer.StabilizeNow(MTBCmdSetModes.Synchron));

			byte[] data;
			// Init on the current position passes no data to the driver (Given stays null) and
			// hands back the driver's answer.
			Assert.True(stabilizer.InitOnCurrentFocusPosition(out data));
			Assert.Null(stabilizer.Given);
			Assert.Equal(stabilizer.Data, data);
			Assert.True(stabilizer.InitWithStabilizingData(m_Id, new byte[] { 7 }, MTBCmdSetModes.Async, 100));
			Assert.Equal(new byte[] { 7 }, stabilizer.Given);
			Assert.Equal(stabilizer.Data, stabilizer.GetStabilizerData((MTBFocusStabilizerDataType)0));
			// Raising the change with the two-byte block records "Data 2".
			stabilizer.OnMTBDataChanged(data, (MTBFocusStabilizerDataType)0);

			// The deviation in the units of the focus.
			Assert.Equal(0.0025, stabilizer.GetDeviation("mm"), 9);
			Assert.True(stabilizer.SetExclusiveMode(MTBOnOff.On));
			Assert.Equal(MTBOnOff.On, stabilizer.GetExclusiveModeOnOff());
			Assert.Equal(new[] { "Data 2", "Deviation 2.5 um", "Exclusive On", "Period 30", "Periodically On 1" }, LampTests.Arrived(events));
		}

		[Fact]
		public void FocusStabilizerLockRulesAndTheFocusItNeeds()
		{
			IMTBFocusStabilizer stabilizer = (IMTBFocusStabilizer)m_Root.GetComponent("MTBFocusStabilizer");
			// The plain stabilizer does nothing; an empty init answer is a failure.
			Assert.False(stabilizer.StabilizeNow(MTBCmdSetModes.Async));
			Assert.False(stabilizer.InitOnCurrentFocusPosition(MTBCmdSetModes.Async));
			// The plain driver's deviation is Int32.MinValue AD, scaled by 0.1 to um.
			Assert.Equal(Int32.MinValue * 0.1, stabilizer.GetDeviation("um"), 3);

			Assert.True(stabilizer.Lock(m_Id));
			byte[] data;
			Assert.Equal((int)MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => stabilizer.InitOnCurrentFocusPosition(out data)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => stabilizer.InitWithStabilizingData(new byte[] { 7 }, MTBCmdSetModes.Async)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => stabilizer.SetExclusiveMode(MTBOnOff.On)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => stabilizer.InitOnCurrentFocusPosition(m_Other, MTBCmdSetModes.Async, 100)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => stabilizer.SetExclusiveMode(m_Other, MTBOnOff.On)).ErrorCode);
			// The lock holder passes the check, but the plain stabilizer still returns false.
			Assert.False(stabilizer.InitOnCurrentFocusPosition(m_Id, out data, 100));
			Assert.False(stabilizer.SetExclusiveMode(m_Id, MTBOnOff.On));

			// Without the focus the stabilizer cannot finish its initialization.
			m_Device.RemoveComponent("MTBFocus");
			// A stabilizer built after the focus is removed reports a failed initialization.
			Assert.False(new DriverStabilizer(m_Device).FinishInitialization());
		}

		[Fact]
		public void BeamCombinerWavelengthFromTheConfiguration()
		{
			Assert.Equal(488, ((IMTBBeamCombiner)m_Root.GetComponent("MTBBeamCombiner")).Wavelength);
			// The configured −5 reads as 0.
			Assert.Equal(0, ((IMTBBeamCombiner)m_Root.GetComponent("MTBBeamCombiner2")).Wavelength);
			MTBCtrlBeamCombiner bare = new MTBCtrlBeamCombiner(m_Device);
			// A wavelength of 40000 fails with MTB_E_INVALIDINIFILE.
			Assert.Equal(MTBException.MTB_E_INVALIDINIFILE, Assert.Throws<MTBException>(() => bare.InitFromXML(Node("<Component Name='B' MTBId='B'><Wavelength>40000</Wavelength></Component>"), null)).ErrorCode);
			bare.Dispose();
		}
	}
}
