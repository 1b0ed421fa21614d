/*
 * Interfaces of the continual components (a position on a scale instead of discrete changer
 * positions): the continual itself, the moving ones (move, servo, axis), the axis speed settings
 * and trigger, and the coupled zoom with its two zooms. Positions, speeds and limits are given in
 * a unit; the unit list of a component starts with its default unit.
 */
using System;
using System.Collections;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// Component with a continual position (MTBCtrlContinual).
	/// </summary>
	public interface IMTBContinual : IMTBComponent
	{
		/// <summary>
		/// Position in raw (AD) values as last known to the server.
		/// </summary>
		int Position
		{
			get;
			set;
		}

		/// <summary>
		/// Raw (AD) value of the upper end of the position range.
		/// </summary>
		int MaxPositionADValue
		{
			get;
			set;
		}

		/// <summary>
		/// Raw (AD) value of the lower end of the position range.
		/// </summary>
		int MinPositionADValue
		{
			get;
			set;
		}

		/// <summary>
		/// Typical deviation of a reached position from the desired one, in raw (AD) values.
		/// </summary>
		int TypADDeviation
		{
			get;
			set;
		}

		/// <summary>
		/// Maximum deviation of a reached position from the desired one, in raw (AD) values.
		/// </summary>
		int MaxADDeviation
		{
			get;
			set;
		}

		/// <summary>
		/// Hardware limit the continual is on (MTBLimits.NONE when none).
		/// </summary>
		MTBLimits IsOnHWLimit
		{
			get;
			set;
		}

		/// <summary>
		/// Converts a raw (AD) position into every configured unit (key unit, value double).
		/// </summary>
		Hashtable GetScaledPositions(int position);

		/// <summary>
		/// Converts a position in unit into its raw (AD) value; with MTBCmdSetModes.RELATIVE the
		/// position is taken as an offset to the current (or pending target) position.
		/// </summary>
		int GetPositionADValue(double position, string unit, MTBCmdSetModes mode);

		/// <summary>
		/// Lower end of the position range in unit.
		/// </summary>
		double GetMinPosition(string unit);

		/// <summary>
		/// Upper end of the position range in unit.
		/// </summary>
		double GetMaxPosition(string unit);

		/// <summary>
		/// Typical deviation of a reached position in unit.
		/// </summary>
		double TypicalDeviation(string unit);

		/// <summary>
		/// Maximum deviation of a reached position in unit.
		/// </summary>
		double MaxDeviation(string unit);

		/// <summary>
		/// Smallest position step in unit.
		/// </summary>
		double StepWidth(string unit);

		/// <summary>
		/// Current position in unit.
		/// </summary>
		double GetPosition(string unit);

		/// <summary>
		/// Moves to position (in unit) for the client holding the lock. True when a command was
		/// sent.
		/// </summary>
		bool SetPosition(string clientID, double position, string unit, MTBCmdSetModes mode);

		/// <summary>
		/// Moves to position (in unit) for the client holding the lock, waiting up to timeout.
		/// True when a command was sent.
		/// </summary>
		bool SetPosition(string clientID, double position, string unit, MTBCmdSetModes mode, int timeout);

		/// <summary>
		/// Moves to position (in unit); fails while the component is locked. True when a command
		/// was sent.
		/// </summary>
		bool SetPosition(double position, string unit, MTBCmdSetModes mode);

		/// <summary>
		/// Moves to position (in unit), waiting up to timeout; fails while the component is
		/// locked. True when a command was sent.
		/// </summary>
		bool SetPosition(double position, string unit, MTBCmdSetModes mode, int timeout);

		/// <summary>
		/// Number of position units.
		/// </summary>
		int GetPositionUnitCount();

		/// <summary>
		/// Position unit at index; index 0 is the default unit.
		/// </summary>
		string GetPositionUnit(int index);

		/// <summary>
		/// Target position in unit.
		/// </summary>
		double GetTargetPosition(string unit);

		// Hooks the driver and the monitoring call (raw AD values; the Cmd and Read methods do not
		// check the lock).

		/// <summary>
		/// Raises MTBPositionChangedEvent without comparing with the stored position.
		/// </summary>
		void OnPositionChangedForced(int position);

		/// <summary>
		/// Marks the continual busy and raises MTBTargetPositionChangedEvent.
		/// </summary>
		void OnTargetPositionChanged(int targetPosition);

		/// <summary>
		/// Raises MTBTargetPositionChangedEvent.
		/// </summary>
		void OnTargetPositionChangedRaw(int targetPosition);

		/// <summary>
		/// Raises MTBPositionSettledEvent unless the position has been reported settled already.
		/// </summary>
		void OnPositionSettledRaw(int position);

		/// <summary>
		/// Raises MTBHWLimitReachedEvent.
		/// </summary>
		void OnHWLimitReached(bool state, MTBLimits limit);

		/// <summary>
		/// Reads the target position (raw) from the hardware.
		/// </summary>
		int ReadTargetPosition();

		/// <summary>
		/// Reads the position (raw) from the hardware.
		/// </summary>
		int ReadPosition();

		/// <summary>
		/// Sends the command to go to a raw position; true when a command was sent.
		/// </summary>
		bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout);

		/// <summary>
		/// Raises MTBTargetPositionChangedEvent and stores the new raw target position.
		/// </summary>
		void UpdateTargetPosition(int targetPosition);

		/// <summary>
		/// Raised when the continual has settled on a position.
		/// </summary>
		event MTBContinualPositionSettledHandler MTBPositionSettledEvent;

		/// <summary>
		/// Raised when a new target position is set.
		/// </summary>
		event MTBContinualTargetPositionChangedHandler MTBTargetPositionChangedEvent;

		/// <summary>
		/// Raised when the position changes.
		/// </summary>
		event MTBContinualPositionChangedHandler MTBPositionChangedEvent;

		/// <summary>
		/// Raised when a hardware limit is reached or left.
		/// </summary>
		event MTBContinualHWLimitReachedHandler MTBHWLimitReachedEvent;
	}

	/// <summary>
	/// Continual that can also be moved at a speed (MTBCtrlMove).
	/// </summary>
	public interface IMTBMove : IMTBContinual
	{
		/// <summary>
		/// Default unit of the move speed.
		/// </summary>
		string SpeedDefaultUnit
		{
			get;
			set;
		}

		/// <summary>
		/// Lowest move speed in unit.
		/// </summary>
		double GetMinMoveSpeed(string unit);

		/// <summary>
		/// Highest move speed in unit.
		/// </summary>
		double GetMaxMoveSpeed(string unit);

		/// <summary>
		/// Starts moving at moveSpeed (in unit; the sign gives the direction); fails while the
		/// component is locked.
		/// </summary>
		bool Move(double moveSpeed, string unit);

		/// <summary>
		/// Starts moving at moveSpeed (in unit; the sign gives the direction) for the client
		/// holding the lock.
		/// </summary>
		bool Move(string clientID, double moveSpeed, string unit);

		/// <summary>
		/// Stops moving; fails while the component is locked.
		/// </summary>
		bool Stop();

		/// <summary>
		/// Stops moving for the client holding the lock.
		/// </summary>
		bool Stop(string clientID);

		/// <summary>
		/// Number of speed units.
		/// </summary>
		int GetSpeedUnitCount();

		/// <summary>
		/// Speed unit at index; index 0 is the default unit.
		/// </summary>
		string GetSpeedUnit(int index);

		// Hooks the driver calls (raw AD values; the Cmd methods do not check the lock).

		/// <summary>
		/// Raises MTBMoveSpeedSettledEvent.
		/// </summary>
		void OnMoveSpeedSettled();

		/// <summary>
		/// Sends the command to move at a raw speed.
		/// </summary>
		bool MoveCmd(int speed);

		bool StopCmd();

		bool StopCmd(bool synchronous);

		/// <summary>
		/// Raised when the move speed has settled.
		/// </summary>
		event MTBMoveSpeedSettledHandler MTBMoveSpeedSettledEvent;
	}

	/// <summary>
	/// One of the two zooms of a coupled zoom (MTBCtrlCoupledZoom hands out its servos as this).
	/// </summary>
	public interface IMTBCoupledZoomZoom : IMTBMove
	{
	}

	/// <summary>
	/// Servo (MTBCtrlServo); a servo serves as a zoom of a coupled zoom.
	/// </summary>
	public interface IMTBServo : IMTBMove, IMTBCoupledZoomZoom
	{
	}

	/// <summary>
	/// Trigger settings of an axis (MTBAxisTrigger, handed out by IMTBAxis.Trigger).
	/// </summary>
	public interface IMTBAxisTrigger
	{
		/// <summary>
		/// Trigger modes the axis offers.
		/// </summary>
		MTBAxisTriggerMode AvailableTriggerModes
		{
			get;
		}

		/// <summary>
		/// Reads the trigger settings from the hardware.
		/// </summary>
		bool InitFromHardware();
	}

	/// <summary>
	/// Motorized axis (MTBCtrlAxis); its speed settings are in IMTBContinualSpeed.
	/// </summary>
	public interface IMTBAxis : IMTBMove
	{
		/// <summary>
		/// Preset load/work position type.
		/// </summary>
		MTBLoadWorkPosition LoadWorkType
		{
			get;
			set;
		}

		/// <summary>
		/// True when the axis is configured to be controlled by a joystick.
		/// </summary>
		bool JoystickConfigured
		{
			get;
		}

		/// <summary>
		/// True when the axis can be switched on and off.
		/// </summary>
		bool HasOnOff
		{
			get;
		}

		/// <summary>
		/// Switches the axis on or off; fails while the axis is locked.
		/// </summary>
		bool SetOnOff(MTBOnOff onOff);

		/// <summary>
		/// Switches the axis on or off for the client holding the lock.
		/// </summary>
		bool SetOnOff(string clientID, MTBOnOff onOff);

		/// <summary>
		/// On/off state of the axis.
		/// </summary>
		MTBOnOff GetOnOff();

		/// <summary>
		/// Modes the axis can calibrate itself in (none when not calibratable).
		/// </summary>
		MTBCalibrationModes CalibrationModes
		{
			get;
		}

		/// <summary>
		/// Mode the axis calibrates itself in when asked.
		/// </summary>
		MTBCalibrationModes CalibrationMode
		{
			get;
			set;
		}

		bool Calibrate(MTBCalibrationModes calMode, MTBCmdSetModes cmdMode, int timeout);

		bool Calibrate(MTBCalibrationModes calMode, MTBCmdSetModes cmdMode);

		bool Calibrate(string clientID, MTBCalibrationModes calMode, MTBCmdSetModes cmdMode, int timeout);

		bool Calibrate(string clientID, MTBCalibrationModes calMode, MTBCmdSetModes cmdMode);

		/// <summary>
		/// True when the axis has load/work positions.
		/// </summary>
		bool HasLoadWork
		{
			get;
		}

		bool SetLoadWork(MTBLoadWorkPosition lwType, MTBCmdSetModes mode, int timeout);

		bool SetLoadWork(MTBLoadWorkPosition lwType, MTBCmdSetModes mode);

		bool SetLoadWork(string clientID, MTBLoadWorkPosition lwType, MTBCmdSetModes mode, int timeout);

		bool SetLoadWork(string clientID, MTBLoadWorkPosition lwType, MTBCmdSetModes mode);

		MTBLoadWorkPosition GetLoadWork();

		/// <summary>
		/// Software limits the axis has (MTBLimits.NONE when none).
		/// </summary>
		MTBLimits HasSWLimit
		{
			get;
		}

		/// <summary>
		/// Sets the upper or lower software limit (in unit).
		/// </summary>
		bool SetSWLimit(bool upper, double limit, string unit);

		bool SetSWLimit(string clientID, bool upper, double limit, string unit);

		/// <summary>
		/// Upper or lower software limit in unit.
		/// </summary>
		double GetSWLimit(bool upper, string unit);

		/// <summary>
		/// Software limit the axis is on (MTBLimits.NONE when none).
		/// </summary>
		MTBLimits IsOnSWLimit
		{
			get;
			set;
		}

		/// <summary>
		/// Enables or disables the upper or lower software limit.
		/// </summary>
		bool EnableSWLimit(bool upper, bool enable);

		bool EnableSWLimit(string clientID, bool upper, bool enable);

		bool IsSWLimitEnabled(bool upper);

		bool SetMeasurementPosition(double position, string unit);

		bool SetMeasurementPosition(string clientID, double position, string unit);

		double GetMeasurementPosition(string unit);

		bool SetMeasurementOrigin(double origin, string unit);

		bool SetMeasurementOrigin(string clientID, double origin, string unit);

		double GetMeasurementOrigin(string unit);

		/// <summary>
		/// Direction of the coordinate axis.
		/// </summary>
		MTBDirection CoordinateDirection
		{
			get;
		}

		/// <summary>
		/// Closed loop state: ON closed loop, OFF open loop.
		/// </summary>
		MTBOnOff ClosedLoop
		{
			get;
			set;
		}

		/// <summary>
		/// Trigger settings of the axis; null when the axis has no trigger.
		/// </summary>
		IMTBAxisTrigger Trigger
		{
			get;
		}

		// Hooks the driver and the monitoring call (raw AD values; the Cmd method does not check
		// the lock).

		void OnOnOffChanged(MTBOnOff onOff);

		void OnLoadWorkChanged(MTBLoadWorkPosition type);

		void OnSWLimitReached(bool state, MTBLimits limit);

		void OnSWLimitChanged(bool upper, int limit);

		void OnSWLimitEnabled(bool upper, bool enable);

		void OnCalibrationChanged(MTBCalibrationModes mode);

		void OnMeasurementOriginChanged(int origin);

		void OnMeasurementPositionChanged(int position);

		void OnClosedLoopChanged(MTBOnOff onOff);

		/// <summary>
		/// Switches the joystick of the axis on or off.
		/// </summary>
		bool SetJoystickCmd(MTBOnOff onOff);

		event MTBAxisOnOffChangedHandler MTBOnOffChangedEvent;

		event MTBAxisLoadWorkChangedHandler MTBLoadWorkChangedEvent;

		event MTBAxisSWLimitReachedHandler MTBSWLimitReachedEvent;

		event MTBAxisSWLimitChangedHandler MTBSWLimitChangedEvent;

		event MTBAxisSWLimitEnabledHandler MTBSWLimitEnabledEvent;

		event MTBAxisCalibrationChangedHandler MTBCalibrationChangedEvent;

		event MTBAxisMeasurementOriginChangedHandler MTBMeasurementOriginChangedEvent;

		event MTBAxisMeasurementPositionChangedHandler MTBMeasurementPositionChangedEvent;

		event MTBClosedLoopChangedHandler MTBClosedLoopChangedEvent;
	}

	/// <summary>
	/// Continual speed, start speed and acceleration of an axis (MTBCtrlAxis).
	/// </summary>
	public interface IMTBContinualSpeed
	{
		/// <summary>
		/// Continual speed in raw (AD) values as stored by the server.
		/// </summary>
		int ContinualSpeed
		{
			get;
			set;
		}

		/// <summary>
		/// Converts a raw (AD) continual speed into every configured unit (key unit, value double).
		/// </summary>
		Hashtable GetScaledContinualSpeeds(int speed);

		/// <summary>
		/// Converts a raw (AD) continual start speed into every configured unit.
		/// </summary>
		Hashtable GetScaledContinualStartSpeeds(int speed);

		/// <summary>
		/// Converts a raw (AD) continual acceleration into every configured unit.
		/// </summary>
		Hashtable GetScaledContinualAccelerations(int accel);

		double GetMinContinualSpeed(string unit);

		double GetMaxContinualSpeed(string unit);

		double GetMinContinualStartSpeed(string unit);

		double GetMaxContinualStartSpeed(string unit);

		double GetMinContinualAcceleration(string unit);

		double GetMaxContinualAcceleration(string unit);

		double GetContinualSpeed(string unit);

		bool SetContinualSpeed(double continualSpeed, string unit);

		bool SetContinualSpeed(string clientID, double continualSpeed, string unit);

		/// <summary>
		/// True when the axis has a settable continual start speed.
		/// </summary>
		bool HasContinualStartSpeed
		{
			get;
		}

		double GetContinualStartSpeed(string unit);

		bool SetContinualStartSpeed(double continualSpeed, string unit);

		bool SetContinualStartSpeed(string clientID, double continualSpeed, string unit);

		/// <summary>
		/// True when the axis has a settable continual acceleration.
		/// </summary>
		bool HasContinualAcceleration
		{
			get;
		}

		double GetContinualAcceleration(string unit);

		bool SetContinualAcceleration(double continualAcceleration, string unit);

		bool SetContinualAcceleration(string clientID, double continualAcceleration, string unit);

		int GetContinualSpeedUnitCount();

		/// <summary>
		/// Continual speed unit at index; index 0 is the default unit.
		/// </summary>
		string GetContinualSpeedUnit(int index);

		int GetContinualStartSpeedUnitCount();

		string GetContinualStartSpeedUnit(int index);

		int GetContinualAccelerationUnitCount();

		string GetContinualAccelerationUnit(int index);

		// Hooks the driver and the monitoring call (raw AD values; the Cmd methods do not check
		// the lock).

		void OnContinualSpeedChanged(int speed);

		void OnContinualStartSpeedChanged(int speed);

		void OnContinualAccelerationChanged(int accel);

		int ReadContinualSpeed();

		bool SetContinualSpeedCmd(int speed);

		int ReadContinualStartSpeed();

		bool SetContinualStartSpeedCmd(int speed);

		int ReadContinualAcceleration();

		bool SetContinualAccelerationCmd(int accel);

		event MTBContinualSpeedChangedHandler MTBContinualSpeedChangedEvent;

		event MTBContinualSpeedStartSpeedChangedHandler MTBContinualStartSpeedChangedEvent;

		event MTBContinualSpeedAccelerationChangedHandler MTBContinualAccelerationChangedEvent;
	}

	/// <summary>
	/// Coupled zoom: an observation zoom and an illumination zoom that can be coupled
	/// (MTBCtrlCoupledZoom).
	/// </summary>
	public interface IMTBCoupledZoom : IMTBComponent
	{
		/// <summary>
		/// The observation zoom.
		/// </summary>
		IMTBCoupledZoomZoom ObservationZoom
		{
			get;
		}

		/// <summary>
		/// The illumination zoom.
		/// </summary>
		IMTBCoupledZoomZoom IlluminationZoom
		{
			get;
		}

		/// <summary>
		/// Couples or uncouples the zooms, waiting up to timeout; fails while locked.
		/// </summary>
		bool SetZoomCoupling(MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

		/// <summary>
		/// Couples or uncouples the zooms; fails while locked.
		/// </summary>
		bool SetZoomCoupling(MTBOnOff onOff, MTBCmdSetModes mode);

		/// <summary>
		/// Couples or uncouples the zooms for the client holding the lock, waiting up to timeout.
		/// </summary>
		bool SetZoomCoupling(string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

		/// <summary>
		/// Couples or uncouples the zooms for the client holding the lock.
		/// </summary>
		bool SetZoomCoupling(string clientID, MTBOnOff onOff, MTBCmdSetModes mode);

		/// <summary>
		/// Coupling state of the zooms.
		/// </summary>
		MTBOnOff GetZoomCoupling();

		/// <summary>
		/// Raises MTBZoomCouplingChangedEvent when the state differs from the stored one (hook of
		/// the driver and the monitoring).
		/// </summary>
		void OnZoomCouplingChanged(MTBOnOff onOff);

		/// <summary>
		/// Raised when the zooms are coupled or uncoupled.
		/// </summary>
		event MTBCoupledZoomCouplingChangedHandler MTBZoomCouplingChangedEvent;
	}
}
