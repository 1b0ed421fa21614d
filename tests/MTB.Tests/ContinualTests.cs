/*
 * Tests continual components that convert between AD values and units through scale tables: a
 * focus axis and a shutter bar, a servo, a coupled zoom with two servo zooms, and a subclass of
 * MTBCtrlAxis that keeps driver values in memory. The constructor writes one dummy device with
 * these components, starts it for one client and logs in a second client, which the tests use as
 * the lock holder; Dispose logs both out and disposes the center. Each test works out the expected
 * numbers from the scale factors and then checks the lock rules: a call without a client ID gives
 * kLocked and a call by another client gives kWrongLockingID.
 */
using System;
using System.Collections;
using System.Threading;
using System.Xml;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.MicControl;

namespace MTB.Tests
{
	/// <summary>
	/// Continual components with unit scales (focus axis, servo, coupled zoom) in a client's session.
	/// </summary>
	public class ContinualTests : IDisposable
	{
		/// <summary>
		/// Positions are AD 0..100000 at 0.1 um or 0.0001 mm per AD, so AD 5000 is 500 um or 0.5 mm
		/// and AD 100000 is 10 mm; speeds are AD 1..1000 at 1 um/s per AD.
		/// </summary>
		private const string FocusScales =
			"<PositionScales DefaultUnit='um'><ADRange Min='0' Max='100000' MaxDeviation='4' TypDeviation='2'/>" +
			"<Scale Unit='um' Factor='0.1'/><Scale Unit='mm' Factor='0.0001'/></PositionScales>" +
			"<SpeedScales DefaultUnit='um/s'><ADRange Min='1' Max='1000'/><Scale Unit='um/s' Factor='1'/></SpeedScales>" +
			"<PositionSpeedScales DefaultUnit='um/s'><ADRange Min='1' Max='1000'/><Scale Unit='um/s' Factor='1'/></PositionSpeedScales>";

		/// <summary>
		/// Positions are AD 70..1120 at 0.01 x per AD, that is 0.7x to 11.2x; speeds are AD 1..100
		/// at 0.01 x/s or 1 %/s per AD, so the minimum speed is 0.01 x/s and the maximum 100 %/s.
		/// </summary>
		private static string Servo(string tag, string name, int motorization)
		{
			return "<" + tag + " Name='" + name + "' Class='MTBCtrlServo' MTBId='" + name + "'><Motorization>" + motorization + "</Motorization>" +
				"<PositionScales DefaultUnit='x'><ADRange Min='70' Max='1120' MaxDeviation='1' TypDeviation='1'/><Scale Unit='x' Factor='0.01'/></PositionScales>" +
				"<SpeedScales DefaultUnit='x/s'><ADRange Min='1' Max='100'/><Scale Unit='x/s' Factor='0.01'/><Scale Unit='%/s' Factor='1' Offset='0'/></SpeedScales></" + tag + ">";
		}

		private readonly MTBConnectionCenter m_Center;
		/// <summary>
		/// m_ID is the client that started the device; m_Other is used by the tests as the client
		/// that holds a lock.
		/// </summary>
		private readonly string m_ID, m_Other;
		private readonly IMTBRoot m_Root;

		public ContinualTests()
		{
			// The focus has motorization 1, the shutter bar 4 and the servo 2; the coupled zoom
			// holds its observation and illumination zoom servos as child elements, both with
			// motorization 1.
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(
				"<Component Name='MTBFocus' Class='MTBCtrlAxis' MTBId='MTBFocus'><Motorization>1</Motorization>" + FocusScales + "</Component>" +
				"<Component Name='MTBShutterBar' Class='MTBCtrlContinual' MTBId='MTBShutterBar'><Motorization>4</Motorization>" + FocusScales + "</Component>" +
				Servo("Component", "MTBServo", 2) +
				"<Component Name='MTBCoupledZoom' Class='MTBCtrlCoupledZoom' MTBId='MTBCoupledZoom'><Motorization>1</Motorization>" +
				Servo("ObservationZoom", "MTBObservationZoom", 1) + Servo("IlluminationZoom", "MTBIlluminationZoom", 1) + "</Component>"));
			m_Center = new MTBConnectionCenter();
			m_Root = TestConfiguration.Start(m_Center, out m_ID);
			m_Center.Login("en-US", out m_Other);
		}

		public void Dispose()
		{
			m_Center.Logout(m_Other);
			m_Center.Logout(m_ID);
			m_Center.Dispose();
		}

		/// <summary>
		/// Runs the action, requires an MTBException and returns its ErrorCode, so callers can
		/// compare it with an MTBExceptionCode value.
		/// </summary>
		private static int Code(Action action)
		{
			return Assert.Throws<MTBException>(() => action()).ErrorCode;
		}

		/// <summary>
		/// Parses the XML text and returns its root element, which InitFromXML takes directly.
		/// </summary>
		private static XmlNode Node(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		[Fact]
		public void ContinualSetsAndReportsItsPositionInEveryUnit()
		{
			IMTBContinual focus = (IMTBContinual)m_Root.GetComponent("MTBFocus");
			Assert.True(focus.StartMonitoring(m_ID));
			Hashtable changed = null, settled = null, target = null;
			ManualResetEvent settledEvent = new ManualResetEvent(false), targetEvent = new ManualResetEvent(false);
			focus.MTBPositionChangedEvent += delegate(Hashtable p) { changed = p; };
			focus.MTBPositionSettledEvent += delegate(Hashtable p) { settled = p; settledEvent.Set(); };
			focus.MTBTargetPositionChangedEvent += delegate(Hashtable p) { target = p; targetEvent.Set(); };

			Assert.Equal(2, focus.GetPositionUnitCount());
			Assert.Equal("um", focus.GetPositionUnit(0));
			Assert.Equal("mm", focus.GetPositionUnit(1));
			Assert.Equal(10.0, focus.GetMaxPosition("mm"), 9);
			Assert.Equal(0.0, focus.GetMinPosition("um"), 9);
			Assert.Equal(0.1, focus.StepWidth("um"), 9);
			// From TypDeviation 2 and MaxDeviation 4 at 0.1 um per AD, the test expects 0.25 and
			// 0.45 um.
			Assert.Equal(0.25, focus.TypicalDeviation("um"), 9);
			Assert.Equal(0.45, focus.MaxDeviation("um"), 9);

			// REG: applied and settled at once, no command sent.
			Assert.False(focus.SetPosition(500.0, "um", MTBCmdSetModes.Synchron));
			// 500 um divided by 0.1 um per AD gives AD 5000.
			Assert.Equal(5000, focus.Position);
			Assert.Equal(0.5, focus.GetPosition("mm"), 9);
			Assert.True(settledEvent.WaitOne(5000));
			// Only the settled event is awaited, so the pause gives the changed event time to
			// arrive; both tables are keyed by unit name.
			Thread.Sleep(200);
			Assert.Equal(500.0, (double)changed["um"], 9);
			Assert.Equal(0.5, (double)settled["mm"], 9);

			// A pending target is the reference of a relative move; the result is clamped to the range.
			focus.UpdateTargetPosition(7000);
			Assert.True(targetEvent.WaitOne(5000));
			Assert.Equal(0.7, (double)target["mm"], 9);
			Assert.Equal(700.0, focus.GetTargetPosition("um"), 9);
			// Relative to the target 7000: 0.1 mm is 1000 AD, giving 8000, that is 800 um.
			focus.SetPosition(m_ID, 0.1, "mm", MTBCmdSetModes.RELATIVE);
			Assert.Equal(800.0, focus.GetPosition("um"), 9);
			// 20000 um is 200000 AD, so the sum lies above the range and is clamped to the maximum
			// 100000.
			focus.SetPosition(m_ID, 20000, "um", MTBCmdSetModes.RELATIVE, 1000);
			Assert.Equal(100000, focus.Position);
			// -50 mm is -500000 AD and is clamped to the minimum 0.
			focus.SetPosition(-50, "mm", MTBCmdSetModes.RELATIVE);
			Assert.Equal(0, focus.Position);
			Assert.Equal((int)MTBExceptionCode.E_INVALIDARG, Code(() => focus.GetPosition("inch")));

			IMTBContinual bar = (IMTBContinual)m_Root.GetComponent("MTBShutterBar");
			// Setting a position on the shutter bar is expected to fail with
			// kPositionSetNotPossible.
			Assert.Equal((int)MTBExceptionCode.kPositionSetNotPossible, Code(() => bar.SetPosition(1.0, "um", MTBCmdSetModes.Synchron)));

			Assert.True(focus.Lock(m_Other));
			Assert.Equal((int)MTBExceptionCode.kLocked, Code(() => focus.SetPosition(1.0, "um", MTBCmdSetModes.Synchron, 100)));
			Assert.Equal((int)MTBExceptionCode.kWrongLockingID, Code(() => focus.SetPosition(m_ID, 1.0, "um", MTBCmdSetModes.Synchron)));
			focus.SetPosition(m_Other, 1.0, "um", MTBCmdSetModes.Synchron);
			// The lock holder's 1 um goes through and becomes AD 10.
			Assert.Equal(10, focus.Position);
		}

		[Fact]
		public void ServoMovesAndStopsInSpeedUnits()
		{
			IMTBServo servo = (IMTBServo)m_Root.GetComponent("MTBServo");
			Assert.Equal(2, servo.GetSpeedUnitCount());
			Assert.Equal("x/s", servo.GetSpeedUnit(0));
			Assert.Equal("%/s", servo.GetSpeedUnit(1));
			Assert.Equal(0.01, servo.GetMinMoveSpeed("x/s"), 9);
			Assert.Equal(100.0, servo.GetMaxMoveSpeed("%/s"), 9);
			// Move returns true, also when the second call gives null as its unit, while Stop
			// returns false.
			Assert.True(servo.Move(-0.5, "x/s"));
			Assert.True(servo.Move(m_ID, 500, null));
			Assert.False(servo.Stop());

			Assert.True(servo.Lock(m_Other));
			Assert.Equal((int)MTBExceptionCode.kLocked, Code(() => servo.Move(1, "x/s")));
			Assert.Equal((int)MTBExceptionCode.kLocked, Code(() => servo.Stop()));
			Assert.Equal((int)MTBExceptionCode.kWrongLockingID, Code(() => servo.Move(m_ID, 1, "x/s")));
			Assert.Equal((int)MTBExceptionCode.kWrongLockingID, Code(() => servo.Stop(m_ID)));
			Assert.False(servo.Stop(m_Other));
			// Disposing the servo that a client holds stops it without the lock check.
			((IDisposable)servo).Dispose();
			Assert.False(servo.IsLocked);

			// A manual zoom servo does not move.
			Assert.False(((IMTBServo)m_Root.GetComponent("MTBObservationZoom")).Move(1, "x/s"));
		}

		[Fact]
		public void AxisWithoutDriverAnswersFromItsConfiguration()
		{
			// This axis has no driver overrides, so every feature query gives its empty answer: no
			// on/off switch, no load work position, no limits, zero for values, null trigger.
			IMTBAxis axis = (IMTBAxis)m_Root.GetComponent("MTBFocus");
			IMTBContinualSpeed speed = (IMTBContinualSpeed)axis;
			Assert.False(axis.HasOnOff);
			Assert.False(axis.SetOnOff(MTBOnOff.Off));
			Assert.Equal(MTBOnOff.ON, axis.GetOnOff());
			Assert.False(axis.Calibrate((MTBCalibrationModes)1, MTBCmdSetModes.Synchron));
			Assert.False(axis.HasLoadWork);
			Assert.Equal(MTBLoadWorkPosition.NONE, axis.GetLoadWork());
			Assert.Equal(MTBLimits.NONE, axis.HasSWLimit);
			Assert.False(axis.SetSWLimit(true, 1, "um"));
			Assert.Equal(0.0, axis.GetSWLimit(true, "um"));
			Assert.False(axis.SetMeasurementPosition(1, "um"));
			Assert.Equal(0.0, axis.GetMeasurementOrigin("mm"));
			Assert.Null(axis.Trigger);
			Assert.False(speed.HasContinualStartSpeed);
			Assert.Equal(0.0, speed.GetContinualAcceleration("um/s"));

			Hashtable speeds = null;
			MTBOnOff closedLoop = MTBOnOff.OFF;
			ManualResetEvent speedEvent = new ManualResetEvent(false), loopEvent = new ManualResetEvent(false);
			speed.MTBContinualSpeedChangedEvent += delegate(Hashtable s) { speeds = s; speedEvent.Set(); };
			axis.MTBClosedLoopChangedEvent += delegate(MTBOnOff onOff) { closedLoop = onOff; loopEvent.Set(); };
			Assert.Equal("um/s", speed.GetContinualSpeedUnit(0));
			Assert.Equal(1000.0, speed.GetMaxContinualSpeed("um/s"));
			// 5000 um/s is above the maximum of 1000, so no speed event is expected within 300 ms;
			// 200 um/s does raise one, although both calls return false.
			Assert.False(speed.SetContinualSpeed(5000, "um/s"));
			Assert.False(speedEvent.WaitOne(300));
			Assert.False(speed.SetContinualSpeed(200, "um/s"));
			Assert.True(speedEvent.WaitOne(5000));
			Assert.Equal(200.0, (double)speeds["um/s"]);
			axis.ClosedLoop = MTBOnOff.ON;
			Assert.True(loopEvent.WaitOne(5000));
			Assert.Equal(MTBOnOff.ON, closedLoop);

			Assert.True(axis.Lock(m_Other));
			Assert.Equal((int)MTBExceptionCode.kLocked, Code(() => axis.SetMeasurementOrigin(1, "um")));
			Assert.Equal((int)MTBExceptionCode.kLocked, Code(() => speed.SetContinualSpeed(200, "um/s")));
			Assert.Equal((int)MTBExceptionCode.kWrongLockingID, Code(() => axis.SetMeasurementPosition(m_ID, 1, "um")));
			Assert.Equal((int)MTBExceptionCode.kWrongLockingID, Code(() => speed.SetContinualSpeed(m_ID, 200, "um/s")));
			// The lock holder passes the lock check; the call itself still returns false on this
			// axis.
			Assert.False(axis.SetMeasurementOrigin(m_Other, 1, "um"));
		}

		/// <summary>
		/// An axis driver: software limits, start speed, acceleration and a trigger, kept in memory.
		/// </summary>
		private class DriverAxis : MTBCtrlAxis
		{
			/// <summary>
			/// Index 1 holds values passed with upper true, index 0 the others; the base class
			/// decides which flag reaches them.
			/// </summary>
			public int[] Limits = new int[2];
			public int Acceleration;

			public DriverAxis(MTBCtrlDevice device) : base(device)
			{
				// Set in the constructor so that the base class sees a top software limit, a start
				// speed and an acceleration on this axis.
				m_HasSWLimit = MTBLimits.TOP;
				m_HasContinualStartSpeed = true;
				m_HasContinualAcceleration = true;
			}

			/// <summary>
			/// Gives the axis a trigger object, so Trigger is not null after InitFromHardware.
			/// </summary>
			protected override bool CreateTrigger()
			{
				m_Trigger = new MTBAxisTrigger();
				return true;
			}

			protected override bool SetSWLimitCmd(bool upper, int limit)
			{
				Limits[upper ? 1 : 0] = limit;
				return true;
			}

			protected override int ReadSWLimit(bool upper)
			{
				return Limits[upper ? 1 : 0];
			}

			/// <summary>
			/// Keeps the raw AD value that the base class has worked out from the unit value.
			/// </summary>
			public override bool SetContinualAccelerationCmd(int accel)
			{
				Acceleration = accel;
				return true;
			}

			public override int ReadContinualAcceleration()
			{
				return Acceleration;
			}
		}

		[Fact]
		public void AxisDriverGetsLimitsAndSpeedsInUnitsAndTheConfiguredTriggerModes()
		{
			MTBCtrlDevice device = (MTBCtrlDevice)m_Root.GetDevice(0);
			DriverAxis axis = new DriverAxis(device);
			// InvertDirection is true; the trigger modes text 5 is followed by a comma and a
			// space; start speed is AD 1..10 at 1 um/s, acceleration AD 1..50 at 2 um/s2 per AD.
			axis.InitFromXML(Node("<Component Name='MTBStage' Class='X' MTBId='MTBStage'><Motorization>1</Motorization>" +
				"<InvertDirection>true</InvertDirection><TriggerModes>5, </TriggerModes>" + FocusScales +
				"<PositionStartSpeedScales DefaultUnit='um/s'><ADRange Min='1' Max='10'/><Scale Unit='um/s' Factor='1'/></PositionStartSpeedScales>" +
				"<PositionAccelerationScales DefaultUnit='um/s2'><ADRange Min='1' Max='50'/><Scale Unit='um/s2' Factor='2'/></PositionAccelerationScales>" +
				"</Component>"), null);
			Assert.True(axis.InitFromHardware());
			Assert.Equal((MTBAxisTriggerMode)5, axis.Trigger.AvailableTriggerModes);

			// Inverted: the scale factor is negative and upper and lower limits swap.
			Assert.Equal(-10000.0, axis.GetMinPosition("um"), 9);
			Assert.Equal(0.0, axis.GetMaxPosition("um"), 9);
			Assert.False(axis.SetPosition(-250.0, "um", MTBCmdSetModes.Synchron));
			// -250 um divided by -0.1 gives AD 2500.
			Assert.Equal(2500, axis.Position);
			// Upper -100 um is AD 1000, and it reaches the driver as the lower limit, in
			// Limits[0]; reading it back gives -100 again, and the untouched limit reads 0.
			Assert.True(axis.SetSWLimit(true, -100.0, "um"));
			Assert.Equal(1000, axis.Limits[0]);
			Assert.Equal(-100.0, axis.GetSWLimit(true, "um"), 9);
			Assert.Equal(0.0, axis.GetSWLimit(false, "um"), 9);

			Assert.True(axis.SetContinualAcceleration(20, "um/s2"));
			// 20 um/s2 at 2 um/s2 per AD is AD 10; reading it back gives 20 again.
			Assert.Equal(10, axis.Acceleration);
			Assert.Equal(20.0, axis.GetContinualAcceleration("um/s2"));
			// 11 um/s is above the start speed maximum of AD 10 at 1 um/s per AD, so the call
			// returns false.
			Assert.False(axis.SetContinualStartSpeed(11, "um/s"));
			Assert.Equal("um/s2", axis.GetContinualAccelerationUnit(0));
			axis.Dispose();
		}

		[Fact]
		public void CoupledZoomRegistersItsZoomsAndPassesLocksAndMonitoring()
		{
			IMTBCoupledZoom zoom = (IMTBCoupledZoom)m_Root.GetComponent("MTBCoupledZoom");
			IMTBCoupledZoomZoom observation = zoom.ObservationZoom, illumination = zoom.IlluminationZoom;
			Assert.Same(observation, m_Root.GetComponent("MTBObservationZoom"));
			Assert.Same(illumination, m_Root.GetComponent("MTBIlluminationZoom"));
			// 0.7x is the lowest AD value 70 at 0.01 x per AD.
			Assert.Equal(0.7, observation.GetMinPosition("x"), 9);

			MTBOnOff coupling = MTBOnOff.Off;
			ManualResetEvent couplingEvent = new ManualResetEvent(false);
			zoom.MTBZoomCouplingChangedEvent += delegate(MTBOnOff onOff) { coupling = onOff; couplingEvent.Set(); };
			zoom.OnZoomCouplingChanged(MTBOnOff.On);
			Assert.True(couplingEvent.WaitOne(5000));
			Assert.Equal(MTBOnOff.On, coupling);
			// The event reported On, but the coupling read back is still Off and setting it
			// returns false.
			Assert.Equal(MTBOnOff.Off, zoom.GetZoomCoupling());
			Assert.False(zoom.SetZoomCoupling(MTBOnOff.On, MTBCmdSetModes.Synchron));

			// Starting and stopping monitoring on the coupled zoom reaches both of its zooms.
			Assert.True(zoom.StartMonitoring(m_ID));
			Assert.True(observation.IsMonitoring && illumination.IsMonitoring);
			Assert.True(zoom.StopMonitoring(m_ID));
			Assert.False(observation.IsMonitoring || illumination.IsMonitoring);

			// The lock passes to both zooms, and Unlock clears it on both.
			Assert.True(zoom.Lock(m_Other));
			Assert.True(observation.IsLockedForClient(m_Other) && illumination.IsLockedForClient(m_Other));
			Assert.Equal((int)MTBExceptionCode.kLocked, Code(() => zoom.SetZoomCoupling(MTBOnOff.On, MTBCmdSetModes.Synchron, 100)));
			Assert.Equal((int)MTBExceptionCode.kWrongLockingID, Code(() => zoom.SetZoomCoupling(m_ID, MTBOnOff.On, MTBCmdSetModes.Synchron)));
			Assert.False(zoom.SetZoomCoupling(m_Other, MTBOnOff.On, MTBCmdSetModes.Synchron, 100));
			Assert.True(zoom.Unlock(m_Other));
			Assert.False(observation.IsLocked || illumination.IsLocked);
		}

		[Fact]
		public void DefaultUnitWithoutScaleAndMissingScalesAreRefused()
		{
			MTBCtrlDevice device = (MTBCtrlDevice)m_Root.GetDevice(0);
			// The default unit mm has no Scale element, so InitFromXML fails with
			// kInvalidConfigFile, with kDefaultScaleNotDefined as inner exception.
			MTBException e = Assert.Throws<MTBException>(() => new MTBCtrlContinual(device).InitFromXML(Node(
				"<Component Name='C' MTBId='C'><PositionScales DefaultUnit='mm'><ADRange Min='0' Max='10' MaxDeviation='1' TypDeviation='1'/>" +
				"<Scale Unit='um' Factor='1'/></PositionScales></Component>"), null));
			Assert.Equal((int)MTBExceptionCode.kInvalidConfigFile, e.ErrorCode);
			Assert.Equal((int)MTBExceptionCode.kDefaultScaleNotDefined, ((MTBException)e.InnerException).ErrorCode);

			// Replace also renames PositionSpeedScales to PositionOther, so no speed scales
			// remain, and the inner code is again kDefaultScaleNotDefined.
			e = Assert.Throws<MTBException>(() => new MTBCtrlMove(device).InitFromXML(Node(
				"<Component Name='M' MTBId='M'>" + FocusScales.Replace("SpeedScales", "Other") + "</Component>"), null));
			Assert.Equal((int)MTBExceptionCode.kDefaultScaleNotDefined, ((MTBException)e.InnerException).ErrorCode);
		}
	}
}
