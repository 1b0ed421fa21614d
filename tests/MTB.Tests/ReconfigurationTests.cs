/*
 * Each test writes a device configuration, starts a connection center on it, then rewrites the
 * configuration and calls ConfigChanged to see what clients are told. Start sets the shared center
 * field, and Dispose releases it after each test. The root's MTBConfigChanged event lists the ids
 * of the changed components, and the configuration's own event fires on every re-read. A root
 * whose configuration changed is refused until its client logs out. Devices that do not answer are
 * dropped when the model first starts.
 */
using System;
using System.Threading;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace MTB.Tests
{
	/// <summary>
	/// Configurations that differ from the live model or from the hardware, and what clients learn
	/// of them.
	/// </summary>
	public class ReconfigurationTests : IDisposable
	{
		/// <summary>
		/// The specimen component. Every configuration here includes it because the changer's
		/// ObsPredec names it by this MTBId.
		/// </summary>
		private const string Object = "<Component Name='MTBObject' Class='MTBCtrlObject' MTBId='MTBObject'/>";

		/// <summary>
		/// Set by Start or directly by a test. xUnit builds a new instance for each test, so each
		/// test gets its own center, and Dispose releases it.
		/// </summary>
		private MTBConnectionCenter m_Center;

		/// <summary>
		/// A focus axis with speed scales (compared by MTBCtrlMove) and position speed scales
		/// (compared by MTBCtrlAxis).
		/// </summary>
		private static string Focus(string positionSpeedFactor)
		{
			// Only the position speed factor varies, so Focus("1") and Focus("2") differ in one
			// value that only MTBCtrlAxis compares.
			return "<Component Name='MTBFocus' Class='MTBCtrlAxis' MTBId='MTBFocus'><Motorization>1</Motorization>" +
				"<PositionScales DefaultUnit='um'><ADRange Min='0' Max='100000' MaxDeviation='4' TypDeviation='2'/><Scale Unit='um' Factor='0.1'/></PositionScales>" +
				"<SpeedScales DefaultUnit='um/s'><ADRange Min='1' Max='1000'/><Scale Unit='um/s' Factor='1' Offset='2'/><Scale Unit='mm/s' Factor='0.001'/></SpeedScales>" +
				"<PositionSpeedScales DefaultUnit='um/s'><ADRange Min='1' Max='1000'/><Scale Unit='um/s' Factor='" + positionSpeedFactor + "'/></PositionSpeedScales></Component>";
		}

		public void Dispose()
		{
			m_Center.Dispose();
		}

		/// <summary>
		/// Motorization is the only parameter, so Changer(1) and Changer(2) give configurations
		/// that differ in this one component.
		/// </summary>
		private static string Changer(int motorization)
		{
			return "<Component Name='MTBObjectiveChanger' Class='MTBCtrlChanger' MTBId='MTBObjectiveChanger'>" +
				"<Motorization>" + motorization + "</Motorization><ObsPredec>MTBObject</ObsPredec><NumberOfPositions>1</NumberOfPositions>" +
				"<ChangerElements>" + TestConfiguration.Objective(0, 10) + "</ChangerElements></Component>";
		}

		/// <summary>
		/// The file is written before the center is created. Unlike TestConfiguration.Start, this
		/// does not call Init: GetRoot is called straight after Login.
		/// </summary>
		private IMTBRoot Start(string devicesXml, out string id)
		{
			TestConfiguration.WriteDevices(devicesXml);
			m_Center = new MTBConnectionCenter();
			m_Center.Login("en-US", out id);
			return m_Center.GetRoot(id);
		}

		[Fact]
		public void ChangedConfigurationIsReportedToRootAndConfigurationSubscribers()
		{
			string id;
			IMTBRoot root = Start(TestConfiguration.DummyDevice(Object + Changer(1)), out id);
			IMTBConfiguration configuration = m_Center.GetConfiguration(id);
			string[] changed = null;
			ManualResetEvent rootEvent = new ManualResetEvent(false), configurationEvent = new ManualResetEvent(false);
			root.MTBConfigChanged += delegate(string[] ids) { changed = ids; rootEvent.Set(); };
			configuration.ConfigChangedEvent += delegate { configurationEvent.Set(); };

			// Rewriting the file alone is not awaited. The ConfigChanged call on the next line is
			// what the test expects to trigger both events.
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(Object + Changer(2)));
			configuration.ConfigChanged();
			// Each wait has a 5 second timeout. Because of the &&, the configuration event is only
			// awaited if the root event arrived.
			Assert.True(rootEvent.WaitOne(5000) && configurationEvent.WaitOne(5000));
			Assert.Equal(new[] { "MTBObjectiveChanger" }, changed);
			Assert.True(root.ConfigurationHasChanged);

			// The root stays refused until it is torn down; then clients may connect anew.
			MTBException e = Assert.Throws<MTBException>(() => m_Center.GetRoot(id));
			// The same client now gets ConfigInvalid rather than a root.
			Assert.Equal((int)MTBExceptionCode.ConfigInvalid, e.ErrorCode);
			ManualResetEvent possible = new ManualResetEvent(false);
			// The handler is attached before Logout, so the event cannot be raised before anyone
			// listens.
			m_Center.MTBConnectionPossibleEvent += delegate { possible.Set(); };
			m_Center.Logout(id);
			Assert.True(possible.WaitOne(5000));
			// Logging out also tears the configuration down.
			Assert.False(configuration.IsInitialized);
		}

		[Fact]
		public void UnchangedConfigurationRaisesOnlyTheConfigurationEventAndChangedScalesCount()
		{
			string id;
			IMTBRoot root = Start(TestConfiguration.DummyDevice(Object + Changer(1) + Focus("1")), out id);
			IMTBConfiguration configuration = m_Center.GetConfiguration(id);
			string[] changed = null;
			ManualResetEvent rootEvent = new ManualResetEvent(false);
			ManualResetEvent configurationEvent = new ManualResetEvent(false);
			root.MTBConfigChanged += delegate(string[] ids) { changed = ids; rootEvent.Set(); };
			configuration.ConfigChangedEvent += delegate { configurationEvent.Set(); };

			// A fresh read of the same scales compares equal by value.
			configuration.ConfigChanged();
			// The configuration event fires even when the re-read finds nothing new.
			Assert.True(configurationEvent.WaitOne(5000));
			// A 200 ms wait is taken as long enough to show that no root event comes.
			Assert.False(rootEvent.WaitOne(200));
			// The root is not refused, and the same instance is handed out again.
			Assert.Same(root, m_Center.GetRoot(id));

			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(Object + Changer(1) + Focus("2")));
			configuration.ConfigChanged();
			Assert.True(rootEvent.WaitOne(5000));
			// Only the focus differs, by its position speed factor, so the changed list holds that
			// single id.
			Assert.Equal(new[] { "MTBFocus" }, changed);
			m_Center.Logout(id);
		}

		[Fact]
		public void DeviceThatDoesNotAnswerIsPrunedAtStart()
		{
			// A silent device without components, before the device that stays.
			TestConfiguration.WriteDevices("<Device Name='MTBEmptyDevice' Class='MTBCtrlDevice' External='false' CanNode='' PortType='USB' PortNo='8' PortBaudAddr='' RTSCTS='false'>" +
				"<SimulationMode>false</SimulationMode><Components/></Device>" + TestConfiguration.DummyDevice(Object) +
				"<Device Name='MTBSilentDevice' Class='MTBCtrlDevice' External='false' CanNode='' PortType='USB' PortNo='7' PortBaudAddr='' RTSCTS='false'>" +
				"<SimulationMode>false</SimulationMode><Components>" + Changer(1).Replace("MTBObjectiveChanger", "MTBSilentChanger") + "</Components></Device>");
			// The three devices are written in order: empty on USB port 8, the dummy, then the
			// changer device on port 7. No hardware answers on either port.
			m_Center = new MTBConnectionCenter();
			string id;
			m_Center.Login("en-US", out id);
			string[] removed = null;
			ManualResetEvent mismatch = new ManualResetEvent(false);
			// The handler is attached before GetRoot, which here starts the model without a prior
			// Init.
			m_Center.MTBConfigMismatchEvent += delegate(string[] names) { removed = names; mismatch.Set(); };

			IMTBRoot root = m_Center.GetRoot(id);
			Assert.True(mismatch.WaitOne(5000));
			// Both pruned devices are reported in the order they appear in the configuration, and
			// only the dummy device remains.
			Assert.Equal(new[] { "MTBEmptyDevice", "MTBSilentDevice" }, removed);
			Assert.Equal(1, root.GetDeviceCount());
			Assert.Equal("MTBDummyDevice", root.GetDevice(0).UniqueName);
			// Pruning at start does not count as a configuration change.
			Assert.False(root.ConfigurationHasChanged);
			m_Center.Logout(id);
		}
	}
}
