/*
 * These tests drive one client's session through the center in-process. The constructor writes a
 * dummy device that holds a specimen and a two-objective changer, then creates a center for each
 * test. The first test goes from login through Init and GetRoot to moving the changer, reading its
 * events and logging out. The others check that ShutDownMTB and Dispose tear down a model whose
 * client is still logged in, that a failed start is reported once at logout, and that unknown
 * client ids are refused.
 */
using System;
using System.Threading;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.ConfigControl;

namespace MTB.Tests
{
	/// <summary>
	/// A client's session through MTBConnectionCenter, in-process, as the host joins it.
	/// </summary>
	public class SessionTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance per test, so each test gets a fresh center over the same
		/// configuration file.
		/// </summary>
		private readonly MTBConnectionCenter m_Center;

		public SessionTests()
		{
			// The objective slots are written as positions 0 and 1, with magnifications 10 and 40.
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(
				"<Component Name='MTBObject' Class='MTBCtrlObject' MTBId='MTBObject'/>" +
				"<Component Name='MTBObjectiveChanger' DisplayName='Objectives' Class='MTBCtrlChanger' MTBId='MTBObjectiveChanger'>" +
				"<Motorization>1</Motorization><ObsPredec>MTBObject</ObsPredec><NumberOfPositions>2</NumberOfPositions><ChangerElements>" +
				TestConfiguration.Objective(0, 10) + TestConfiguration.Objective(1, 40) + "</ChangerElements></Component>"));
			m_Center = new MTBConnectionCenter();
		}

		public void Dispose()
		{
			m_Center.Dispose();
		}

		[Fact]
		public void ClientLogsInGetsTheRootAndDrivesTheManualChanger()
		{
			string id;
			m_Center.Login("en-US", out id);
			Assert.False(string.IsNullOrEmpty(id));
			// GetRoot follows Init before the start that Init begins has taken the hub's lock.
			IMTBRoot root = null;
			// Holding the center's monitor across both calls keeps the start begun by Init from
			// taking it until GetRoot has been called.
			Thread client = new Thread(delegate() { lock (m_Center) { m_Center.Init(id); root = m_Center.GetRoot(id); } });
			client.IsBackground = true;
			client.Start();
			// The 10 second join keeps the test from hanging if GetRoot never returns.
			bool returned = client.Join(10000);
			if (!returned)
				client.Abort();
			Assert.True(returned);
			Assert.NotNull(root);

			IMTBDevice device = root.GetDevice(0);
			Assert.Equal("MTBDummyDevice", device.UniqueName);
			Assert.Equal(2, device.GetComponentCount());
			IMTBChanger changer = (IMTBChanger)device.GetComponent("MTBObjectiveChanger");
			// A lookup by name through the root and one through the device give the same object.
			Assert.Same(changer, root.GetComponent("MTBObjectiveChanger"));
			// Component order within the device is not fixed, so the changer only has to be at one
			// of the two indices.
			Assert.Contains(changer, new[] { device.GetComponent(0), device.GetComponent(1) });
			Assert.Equal("Objectives", changer.Name);
			Assert.Equal(2, changer.GetElementCount());
			// Element indexes count from 0, so index 1 is the 40x objective.
			Assert.Equal(40.0, ((IMTBObjective)changer.GetElement(1)).Magnification);

			ManualResetEvent changed = new ManualResetEvent(false);
			ManualResetEvent settled = new ManualResetEvent(false);
			short changedTo = 0, settledAt = 0;
			changer.MTBPositionChangedEvent += delegate(short position) { changedTo = position; changed.Set(); };
			changer.MTBPositionSettledEvent += delegate(short position) { settledAt = position; settled.Set(); };

			// Changer positions count from 1, while the Position attributes written by Objective
			// count from 0.
			Assert.Equal(1, changer.Position);
			// A synchronous set has already updated Position when it returns, but the changed and
			// settled events are still awaited.
			Assert.True(changer.SetPosition(2, MTBCmdSetModes.Synchron));
			Assert.Equal(2, changer.Position);
			Assert.True(changed.WaitOne(5000) && settled.WaitOne(5000));
			Assert.Equal(2, changedTo);
			Assert.Equal(2, settledAt);

			// A local subscriber stays subscribed to the target position.
			int targets = 0;
			// Interlocked is used because the handler may run on another thread.
			changer.MTBTargetPositionChangedEvent += delegate { Interlocked.Increment(ref targets); };
			changer.OnTargetPositionChanged(1);
			changer.OnTargetPositionChanged(2);
			// Polls for at most 100 × 20 ms, about 2 seconds, until both notifications arrive.
			for (int i = 0; i < 100 && targets < 2; i++)
				Thread.Sleep(20);
			Assert.Equal(2, targets);
			// The specimen has no motorization and nothing to read from the hardware.
			Assert.True(root.GetComponent("MTBObject").InitFromHardware());

			// The cast to the concrete type is there to read IsInitialized.
			MTBConfiguration configuration = (MTBConfiguration)m_Center.GetConfiguration(id);
			Assert.True(configuration.IsInitialized);
			m_Center.Logout(id);
			Assert.False(configuration.IsInitialized);
		}

		[Fact]
		public void ModelIsReleasedAtShutDownAndDisposeWhileItsClientIsLoggedIn()
		{
			string id;
			TestConfiguration.Start(m_Center, out id);
			MTBConfiguration configuration = (MTBConfiguration)m_Center.GetConfiguration(id);
			// A static shutdown that releases the model while its client is still logged in.
			MTBConnectionCenter.ShutDownMTB();
			Assert.False(configuration.IsInitialized);

			MTBConnectionCenter center = new MTBConnectionCenter();
			TestConfiguration.Start(center, out id);
			configuration = (MTBConfiguration)center.GetConfiguration(id);
			// Disposing a second center likewise releases the model it started.
			center.Dispose();
			Assert.False(configuration.IsInitialized);
		}

		[Fact]
		public void FailedStartIsCollectedOnceAndTheClientCanLogOut()
		{
			// A device element with no attributes makes the start fail. Init still returns
			// normally.
			TestConfiguration.WriteDevices("<Device Name='Broken'/>");
			string id;
			m_Center.Login("en-US", out id);
			m_Center.Init(id);
			// The first Logout reports the start's failure, and the second one completes the
			// logout.
			Assert.Throws<MTBException>(() => m_Center.Logout(id));
			m_Center.Logout(id);
			Assert.Null(m_Center.GetConfiguration(id));
		}

		[Fact]
		public void UnknownClientIsRefused()
		{
			MTBException e = Assert.Throws<MTBException>(() => m_Center.Init("unknown"));
			Assert.Equal((int)MTBExceptionCode.ClientNotExists, e.ErrorCode);
			e = Assert.Throws<MTBException>(() => m_Center.GetRoot("unknown"));
			Assert.Equal((int)MTBExceptionCode.ClientNotExists, e.ErrorCode);
			// GetConfiguration returns null for an unknown id instead of throwing.
			Assert.Null(m_Center.GetConfiguration("unknown"));
		}
	}
}
