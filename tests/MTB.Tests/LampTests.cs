/*
 * Exercises the lamp, fluorescence lamp and incubation sensor components of a server started
 * in-process from a dummy-device configuration. The constructor writes four continual components,
 * starts the server under one session and logs in a second session, so lock tests have a foreign
 * ID to use; Dispose tears the connection center down again. Record and the inline handlers append
 * event texts to a list under the list's own lock. Arrived then waits, sorts and clears that list,
 * so each test compares a set of events that does not depend on arrival order. ManagerTests reuses
 * Text and Arrived.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.MicControl;

namespace MTB.Tests
{
	/// <summary>
	/// Lamps, the fluorescence lamp and the incubation sensor of a running server, in-process.
	/// </summary>
	public class LampTests : IDisposable
	{
		private readonly MTBConnectionCenter m_Center;
		/// <summary>
		/// m_Id is the session that started the server and takes the locks; m_Other is a second
		/// session that only ever appears as the wrong locking ID.
		/// </summary>
		private readonly string m_Id, m_Other;
		private readonly IMTBRoot m_Root;

		/// <summary>
		/// A continual component in the dummy device, its intensity 0..1000 AD = 0..100 %.
		/// </summary>
		internal static string Continual(string id, string cls, string inner)
		{
			// The scale Factor 0.1 maps the AD range 0..1000 to 0..100 %, so AD 400 reads 40 % and
			// AD 500 reads 50 %. The inner argument is inserted verbatim inside the component
			// element, which is how the reflected lamp gets its LightPathLocation. The id and
			// class are concatenated without escaping, so they must not contain a single quote.
			return "<Component Name='" + id + "' Class='" + cls + "' MTBId='" + id + "'><Motorization>1</Motorization>" +
				"<PositionScales DefaultUnit='%'><ADRange Min='0' Max='1000' MaxDeviation='0' TypDeviation='0'/>" +
				"<Scale Unit='%' Factor='0.1'/></PositionScales>" + inner + "</Component>";
		}

		public LampTests()
		{
			// The configuration is written before the center is created, so the server started
			// below loads these four components.
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(
				Continual("MTBTLLamp", "MTBCtrlLamp", "") +
				Continual("MTBRLLamp", "MTBCtrlLamp", "<LightPathLocation>Eyepiece</LightPathLocation>") +
				Continual("MTBFluorescenceLamp", "MTBCtrlFluorescenceLamp", "") +
				Continual("MTBIncubationSensor", "MTBCtrlIncubationSensor", "")));
			m_Center = new MTBConnectionCenter();
			m_Root = TestConfiguration.Start(m_Center, out m_Id);
			// The second session is logged in and initialised only to supply a valid ID that does
			// not hold the lock.
			m_Center.Login("en-US", out m_Other);
			m_Center.Init(m_Other);
		}

		public void Dispose()
		{
			m_Center.Dispose();
		}

		/// <summary>
		/// On or Off (the enum's aliases make ToString ambiguous).
		/// </summary>
		internal static string Text(MTBOnOff onOff)
		{
			// Anything other than exactly On is rendered as "Off".
			return onOff == MTBOnOff.On ? "On" : "Off";
		}

		/// <summary>
		/// The events recorded: they come fire-and-forget, so give them time and take them sorted.
		/// </summary>
		internal static string[] Arrived(List<string> events)
		{
			// The 300 ms wait gives asynchronous events time to arrive; an event that comes later
			// is missed here and turns up in the next call on the same list. Ordinal sorting fixes
			// the expected order, e.g. "3200K Off" comes before "40" because '3' < '4'. Clearing
			// the list means a later call sees only the events raised since this one.
			Thread.Sleep(300);
			lock (events)
			{
				string[] arrived = events.ToArray();
				Array.Sort(arrived, string.CompareOrdinal);
				events.Clear();
				return arrived;
			}
		}

		/// <summary>
		/// A lamp type without 3200K, on/off and remote, as a device-specific subclass declares it.
		/// </summary>
		private class PlainLamp : MTBCtrlLamp
		{
			public PlainLamp(MTBCtrlDevice device) : base(device)
			{
				// Clearing all three feature flags makes this lamp report none of the features, so
				// its setters refuse and its getters read Off.
				m_Has3200K = m_HasOnOff = m_HasRemote = false;
			}
		}

		/// <summary>
		/// Records the lamp's intensity, on/off, 3200K and remote events.
		/// </summary>
		private static List<string> Record(IMTBLamp lamp)
		{
			List<string> events = new List<string>();
			// Only the "%" entry of the position table is recorded, so a change to 40 % records
			// "40". Every handler locks the list because the events arrive on other threads.
			lamp.MTBPositionChangedEvent += delegate(Hashtable positions) { lock (events) events.Add(positions["%"].ToString()); };
			lamp.MTBOnOffChangedEvent += delegate(MTBOnOff onOff) { lock (events) events.Add("OnOff " + Text(onOff)); };
			lamp.MTB3200KChangedEvent += delegate(MTBOnOff onOff) { lock (events) events.Add("3200K " + Text(onOff)); };
			lamp.MTBRemoteChangedEvent += delegate(MTBOnOff onOff) { lock (events) events.Add("Remote " + Text(onOff)); };
			return events;
		}

		[Fact]
		public void LampIntensityStatesLightPathAndEvents()
		{
			IMTBLamp lamp = (IMTBLamp)m_Root.GetComponent("MTBTLLamp");
			// The transmitted lamp has no LightPathLocation element and reads Transmit; the
			// reflected lamp takes Eyepiece from its configuration.
			Assert.Equal(MTBLightPathLocations.Transmit, lamp.LightPathLocation);
			Assert.Equal(MTBLightPathLocations.Eyepiece, ((IMTBLamp)m_Root.GetComponent("MTBRLLamp")).LightPathLocation);

			List<string> events = Record(lamp);

			// Intensity: a value register takes the position at once; monitored, the lamp keeps it.
			Assert.True(lamp.StartMonitoring(m_Id));
			lamp.SetPosition(40, "%", MTBCmdSetModes.Async);
			Assert.Equal(40.0, lamp.GetPosition("%"), 6);
			Assert.True(lamp.StopMonitoring(m_Id));

			// The stored states; the getters read the lamp (the plain lamp reads Off) and report changes.
			lamp.OnOff = MTBOnOff.On;
			lamp._3200K = MTBOnOff.On;
			// Remote was never set, yet it reads On as its stored state.
			Assert.Equal(MTBOnOff.On, lamp.Remote);
			Assert.Equal(MTBOnOff.Off, lamp.GetOnOff());
			Assert.Equal(MTBOnOff.Off, lamp.Get3200K());
			Assert.Equal(MTBOnOff.Off, lamp.GetRemote());
			// The second read returns the same Off, and the expected events hold just one "Remote
			// Off", so an unchanged reading raises no further event.
			Assert.Equal(MTBOnOff.Off, lamp.GetRemote());
			Assert.True(lamp.Has3200K && lamp.HasOnOff && lamp.HasRemote);
			// The plain lamp sends no command.
			Assert.False(lamp.SetOnOff(MTBOnOff.On, MTBCmdSetModes.Async));
			// Each getter that turned a stored On into Off reports once, and "40" comes from the
			// monitored SetPosition.
			Assert.Equal(new[] { "3200K Off", "40", "OnOff Off", "Remote Off" }, Arrived(events));
		}

		[Fact]
		public void LampLockRules()
		{
			IMTBLamp lamp = (IMTBLamp)m_Root.GetComponent("MTBTLLamp");
			Assert.True(lamp.Lock(m_Id));
			// With the lock held by m_Id, a call without an ID fails with Locked, while a call
			// that passes another ID fails with WrongLockingID.
			Assert.Equal((int)MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => lamp.SetOnOff(MTBOnOff.On, MTBCmdSetModes.Async)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => lamp.SetOnOff(m_Other, MTBOnOff.On, MTBCmdSetModes.Async)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => lamp.SetRemote(m_Other, MTBOnOff.On)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => lamp.SetPosition(m_Other, 10, "%", MTBCmdSetModes.Async)).ErrorCode);
			// The locker passes the checks.
			Assert.False(lamp.SetOnOff(m_Id, MTBOnOff.On, MTBCmdSetModes.Async, 100));
		}

		[Fact]
		public void LampWithoutAFeatureRefusesBeforeTheLockCheck()
		{
			// The subclass is built on the transmitted lamp's device, outside the server's
			// component list, and is disposed at the end of the test.
			PlainLamp lamp = new PlainLamp(((MTBCtrlComponent)m_Root.GetComponent("MTBTLLamp")).Device);
			// The lock belongs to the other session, yet none of the calls below throw: a missing
			// feature returns false before any lock check.
			lamp.Lock(m_Other);
			lamp.OnOff = lamp._3200K = MTBOnOff.On;
			Assert.False(lamp.SetOnOff(MTBOnOff.On, MTBCmdSetModes.Async));
			Assert.False(lamp.Set3200K(m_Id, MTBOnOff.On, MTBCmdSetModes.Async));
			Assert.False(lamp.SetRemote(MTBOnOff.On));
			Assert.Equal(MTBOnOff.Off, lamp.GetOnOff());
			Assert.Equal(MTBOnOff.Off, lamp.Get3200K());
			Assert.Equal(MTBOnOff.Off, lamp.GetRemote());
			lamp.Dispose();
		}

		[Fact]
		public void InactiveLampRefusesAndSetActiveTakesOverTheLastValidLamp()
		{
			// The transmitted lamp serves as the last valid lamp whose state the reflected lamp
			// takes over.
			MTBCtrlLamp last = (MTBCtrlLamp)m_Root.GetComponent("MTBTLLamp");
			MTBCtrlLamp lamp = (MTBCtrlLamp)m_Root.GetComponent("MTBRLLamp");
			last.StartMonitoring(m_Id);
			last.SetPosition(25, "%", MTBCmdSetModes.Async);
			last.OnOff = MTBOnOff.On;
			last._3200K = MTBOnOff.On;
			// Remote is set to Off, away from its default On, so the takeover of that state can be
			// seen.
			last.Remote = MTBOnOff.Off;

			// Once the lamp is inactive, even plain reads such as GetRemote throw NotActive.
			lamp.IsActive = false;
			Assert.Equal((int)MTBExceptionCode.NotActive, Assert.Throws<MTBException>(() => lamp.GetPosition("%")).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.NotActive, Assert.Throws<MTBException>(() => lamp.SetPosition(10, "%", MTBCmdSetModes.Async)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.NotActive, Assert.Throws<MTBException>(() => lamp.SetOnOff(m_Id, MTBOnOff.On, MTBCmdSetModes.Async)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.NotActive, Assert.Throws<MTBException>(() => lamp.GetRemote()).ErrorCode);

			List<string> events = Record(lamp);
			lamp.MTBActiveChangedEvent += delegate(bool active) { lock (events) events.Add(active.ToString()); };
			// An inactive lamp reports nothing.
			lamp.OnOnOffChangedForced(MTBOnOff.On);

			// Activation copies the position of 25 % and the three states from the last lamp and
			// reports each of them, followed by True; "25" sorts first because '2' < '3'.
			lamp.SetActive(true, last);
			Assert.Equal(new[] { "25", "3200K On", "OnOff On", "Remote Off", "True" }, Arrived(events));
			Assert.True(lamp.IsActive);
			Assert.Equal(MTBOnOff.On, lamp.OnOff);
			Assert.Equal(MTBOnOff.On, lamp._3200K);
			Assert.Equal(MTBOnOff.Off, lamp.Remote);
			// Monitoring is started so that GetPosition answers with the stored position taken
			// over from the last lamp.
			lamp.StartMonitoring(m_Id);
			Assert.Equal(25.0, lamp.GetPosition("%"), 6);

			// Deactivated, the lamp tells so once more and then falls silent.
			lamp.SetActive(false, null);
			// The repeated deactivation and the on/off report after it add nothing, so a single
			// "False" is expected.
			lamp.SetActive(false, null);
			lamp.OnOnOffChanged(MTBOnOff.Off);
			Assert.Equal(new[] { "False" }, Arrived(events));
		}

		[Fact]
		public void FluorescenceLampLevelsPositionsWarmingUpAndHours()
		{
			IMTBFluorescenceLamp lamp = (IMTBFluorescenceLamp)m_Root.GetComponent("MTBFluorescenceLamp");
			List<string> events = new List<string>();
			lamp.MTBLevelChangedEvent += delegate(int level) { lock (events) events.Add("Level " + level); };
			lamp.MTBLevelPositionChangedEvent += delegate(Hashtable positions, int level) { lock (events) events.Add(positions["%"] + " at " + level); };
			lamp.MTBWarmingUpChangedEvent += delegate(bool warmingUp) { lock (events) events.Add("WarmingUp " + warmingUp); };

			// The lamp has two levels and they count from 1: 2 is accepted, while 3 and 0 throw
			// ArgumentOutOfRangeException.
			Assert.Equal(2, lamp.GetLevelCount());
			Assert.True(lamp.SetLevel(2, MTBCmdSetModes.Async));
			Assert.Throws<ArgumentOutOfRangeException>(() => lamp.SetLevel(3, MTBCmdSetModes.Async));
			Assert.True(lamp.SetLevelPosition(50, "%", 1, MTBCmdSetModes.Async));
			Assert.Throws<ArgumentOutOfRangeException>(() => lamp.GetLevelPosition("%", 0));
			// The plain lamp reads level 0 and level positions 0; the driver reports level 2 at 50 %.
			lamp.OnFluorescenceLampLevelPositionChanged(500, 2);
			// Reading back still goes to the plain lamp, which answers 0 despite the reported 50
			// %.
			Assert.Equal(0.0, lamp.GetLevelPosition("%", 2));
			Assert.Equal(0, lamp.GetLevel());
			Assert.False(lamp.IsWarmingUp());
			// The second identical reading adds no event, so only one "WarmingUp False" is
			// expected.
			Assert.False(lamp.IsWarmingUp());
			Assert.Equal(0, lamp.GetLampHours());
			Assert.Equal(new[] { "50 at 2", "Level 0", "WarmingUp False" }, Arrived(events));
		}

		[Fact]
		public void FluorescenceLampLockRules()
		{
			IMTBFluorescenceLamp lamp = (IMTBFluorescenceLamp)m_Root.GetComponent("MTBFluorescenceLamp");
			Assert.True(lamp.Lock(m_Id));
			// Each setter is checked in both overloads, with and without a timeout; the lock check
			// applies to both.
			Assert.Equal((int)MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => lamp.SetLevel(1, MTBCmdSetModes.Async, 100)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.Locked, Assert.Throws<MTBException>(() => lamp.SetLevelPosition(5, "%", 1, MTBCmdSetModes.Async)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => lamp.SetLevel(m_Other, 1, MTBCmdSetModes.Async)).ErrorCode);
			Assert.Equal((int)MTBExceptionCode.WrongLockingID, Assert.Throws<MTBException>(() => lamp.SetLevelPosition(m_Other, 5, "%", 1, MTBCmdSetModes.Async, 100)).ErrorCode);
			// The lock holder passes the check, and SetLevel returns true.
			Assert.True(lamp.SetLevel(m_Id, 1, MTBCmdSetModes.Async));
			// The level is checked before the lock.
			Assert.Throws<ArgumentOutOfRangeException>(() => lamp.SetLevel(m_Other, 0, MTBCmdSetModes.Async));
		}

		[Fact]
		public void IncubationSensorAvailability()
		{
			IMTBIncubationSensor sensor = (IMTBIncubationSensor)m_Root.GetComponent("MTBIncubationSensor");
			List<string> events = new List<string>();
			sensor.MTBSensorAvailableChangedEvent += delegate(bool available) { lock (events) events.Add(available.ToString()); };
			// The setter raises no event of its own here: the only event expected is the later
			// False.
			sensor.SensorAvailable = true;
			Assert.True(sensor.SensorAvailable);
			// Monitored, the stored state answers; otherwise the sensor is read (the plain one: absent).
			sensor.StartMonitoring(m_Id);
			// While the sensor is monitored, it answers with the stored true instead of reading
			// the sensor.
			Assert.True(sensor.SensorIsAvailable);
			sensor.StopMonitoring(m_Id);
			Assert.False(sensor.SensorIsAvailable);
			// The repeated read gives the same false, so only one False event arrives.
			Assert.False(sensor.SensorIsAvailable);
			Assert.Equal(new[] { "False" }, Arrived(events));
		}
	}
}
