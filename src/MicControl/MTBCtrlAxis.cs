using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Summary description for MTBCtrlAxis.
	/// </summary>
	public class MTBCtrlAxis : MTBCtrlMove, IMTBAxis, IMTBContinualSpeed
	{
		#region member variables
		/// <summary>
		/// boolean for axes that has on/off functionality
		/// </summary>
		protected bool m_HasOnOff = false;
		/// <summary>
		/// switch on or off
		/// </summary>
		protected MTBOnOff m_OnOff = MTBOnOff.ON;
		/// <summary>
		///  modes the axis can calibrate itself (0 if not calibratable)
		/// </summary>
		protected MTBCalibrationModes m_CalibrationModes = new MTBCalibrationModes();
		/// <summary>
		/// currently setable calibration mode
		/// </summary>
		protected MTBCalibrationModes m_CalibrationMode = new MTBCalibrationModes();
		/// <summary>
		/// boolean for axes capable of having a loadwork positions
		/// </summary>
		protected bool m_HasLoadWork = false;
		/// <summary>
		/// switches between loadwork position on and off
		/// </summary>
		protected MTBLoadWorkPosition m_LoadWorkType = MTBLoadWorkPosition.NONE;
		/// <summary>
		///  for axes that have sw limit functions ( limitUp, limitDown)
		/// </summary>
		protected MTBLimits m_HasSWLimit = MTBLimits.NONE;
		/// <summary>
		/// upper sw limit in ad values
		/// </summary>
		protected int m_UpperSWLimit;
		/// <summary>
		///lower sw limit in ad values
		/// </summary>
		protected int m_LowerSWLimit;
		/// <summary>
		///is the axis currently on an axes sw limit
		/// </summary>
		protected MTBLimits m_IsOnSWLimit = MTBLimits.NONE;
		/// <summary>
		/// checks wether upper SW limit is enabled
		/// </summary>
		protected bool m_IsUpperSWLimitEnabled;
		/// <summary>
		/// checks wether lower SW limit is enabled
		/// </summary>
		protected bool m_IsLowerSWLimitEnabled;
		/// <summary>
		/// measurement origin as ad - value
		/// </summary>
		protected int m_MeasurementOrigin;
		/// <summary>
		/// measurement position as ad - value
		/// </summary>
		protected int m_MeasurementPosition;
		/// <summary>
		/// direction of coordinates of that axis
		/// </summary>
		protected MTBDirection m_CoordinateDirection = MTBDirection.POSITIVE;
		/// <summary>
		/// does the motor of the axis move or not
		/// </summary>
		protected bool m_MotorIsMoving = false;
		/// <summary>
		/// did the motor move last time we asked
		/// </summary>
		protected bool m_MotorWasMoving = false;
		/// <summary>
		/// maximum move distance possible
		/// </summary>
		protected int m_MaxMoveRange = int.MaxValue;
		/// <summary>
		/// is this axis configured fo a joystick to use
		/// </summary>
		protected bool m_JoystickConfigured = false;
		/// <summary>
		/// does this device really use its joystick
		/// </summary>
		protected bool m_JoystickToUse = false;
		/// <summary>
		/// indicates if the joystick is temporarily turned off
		/// </summary>
		protected bool m_JoystickDisabled = false;
		/// <summary>
		/// switches between moves off and on
		/// </summary>
		protected MTBOnOff m_JoystickOnOff = MTBOnOff.OFF;

		/// <summary>
		/// available scales for continuous speed value
		/// </summary>
		protected MTBScales m_ContinualSpeedScales = new MTBScales();
		/// <summary>
		/// available scales for continuous start speed value
		/// </summary>
		protected MTBScales m_ContinualStartSpeedScales = new MTBScales();
		/// <summary>
		/// available scales for continuous acceleration value
		/// </summary>
		protected MTBScales m_ContinualAccelerationScales = new MTBScales();
		/// <summary>
		/// default unit of scale for continuous speed
		/// </summary>
		protected string m_ContinualSpeedDefaultUnit = "";
		/// <summary>
		/// default unit of scale for continuous start speed
		/// </summary>
		protected string m_ContinualStartSpeedDefaultUnit = "";
		/// <summary>
		/// default unit of scale for continuous acceleration
		/// </summary>
		protected string m_ContinualAccelerationDefaultUnit = "";
		/// <summary>
		/// min ad value for continuous speed
		/// </summary>
		protected int m_MinContinualSpeedADValue;
		/// <summary>
		/// max ad value for continuous speed
		/// </summary>
		protected int m_MaxContinualSpeedADValue;
		/// <summary>
		/// min ad value for continuous start speed
		/// </summary>
		protected int m_MinContinualStartSpeedADValue;
		/// <summary>
		/// max ad value for continuous start speed
		/// </summary>
		protected int m_MaxContinualStartSpeedADValue;
		/// <summary>
		/// min ad value for continuous acceleration
		/// </summary>
		protected int m_MinContinualAccelerationADValue;
		/// <summary>
		/// max ad value for continuous acceleration
		/// </summary>
		protected int m_MaxContinualAccelerationADValue;
		/// <summary>
		/// continual speed value in AD
		/// </summary>
		protected int m_ContinualSpeed;

		/// <summary>
		/// if the axis has continual start speed functionality
		/// </summary>
		protected bool m_HasContinualStartSpeed = false;
		/// <summary>
		/// continual start speed value in AD 
		/// </summary>
		protected int m_ContinualStartSpeed;

		/// <summary>
		/// if the axis has continual acceleration functionality
		/// </summary>
		protected bool m_HasContinualAcceleration = false;
		/// <summary>
		/// continual acceleration value in AD
		/// </summary>
		protected int m_ContinualAcceleration;

		/// <summary>
		/// switches between closed loop on and off
		/// </summary>
		protected MTBOnOff m_ClosedLoopOnOff = MTBOnOff.OFF;

		/// <summary>
		/// trigger settings
		/// </summary>
		protected MTBAxisTrigger m_Trigger = null;
		/// <summary>
		/// supported trigger modes
		/// </summary>
		protected MTBAxisTriggerMode m_AvailableTriggerModes = MTBAxisTriggerMode.NONE;
		#endregion

		#region Construction
		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="device">Parent device</param>
		public MTBCtrlAxis(MTBCtrlDevice device) : base (device)
		{
			// These commands wait for completion by default.
			m_AvailableCmdSetModes["CALIBRATE"] = MTBCmdSetModes.WAIT_FOR_COMPLETE;
			m_AvailableCmdSetModes["SETLOADWORK"] = MTBCmdSetModes.WAIT_FOR_COMPLETE;
			m_AvailableCmdSetModes["SETTRIGGERMODE"] = MTBCmdSetModes.WAIT_FOR_COMPLETE;
		}
		#endregion

		#region Event handling
		/// <summary>
		/// fires MTBOnOffChanged event
		/// </summary>
		/// <param name="onOff"></param>
		public void OnOnOffChanged(MTBOnOff onOff)
		{
			// Notification fires only on a real change, so the caller must update m_OnOff after
			// this call, not before.
			if (onOff==m_OnOff)
				return;

			if (MTBOnOffChangedEvent!=null)
			{
				// Each subscriber is invoked separately through its own asynchronous dispatch. A
				// subscriber whose dispatch throws is unsubscribed and traced, so one broken
				// client does not stop the others.
				foreach(MTBAxisOnOffChangedHandler del in MTBOnOffChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{onOff});
					}
					catch(Exception ex)
					{
						// Removing from the event inside the loop is allowed because the
						// invocation list was copied by GetInvocationList.
						MTBOnOffChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBOnOffChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBLoadWorkChanged event
		/// </summary>
		/// <param name="type"></param>
		public virtual void OnLoadWorkChanged(MTBLoadWorkPosition type)
		{
			// The event fires only when the type differs from the cached m_LoadWorkType. The
			// LoadWorkType setter changes that cache without firing, so a preset can suppress the
			// next notification.
			if (type==m_LoadWorkType)
				return;

			if (MTBLoadWorkChangedEvent!=null)
			{
				foreach(MTBAxisLoadWorkChangedHandler del in MTBLoadWorkChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{type});
					}
					catch(Exception ex)
					{
						MTBLoadWorkChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBLoadWorkChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires SWLimitReached event
		/// </summary>
		/// <param name="state"></param>
		/// <param name="limit"></param>
		public virtual void OnSWLimitReached(bool state, MTBLimits limit)
		{
			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
			{
				// invert limit reference
				if (limit==MTBLimits.TOP)
					limit = MTBLimits.BOTTOM;
				else if (limit==MTBLimits.BOTTOM)
					limit = MTBLimits.TOP;
			}

			if (MTBSWLimitReachedEvent!=null)
			{
				foreach(MTBAxisSWLimitReachedHandler del in MTBSWLimitReachedEvent.GetInvocationList())
				{
					try
					{
						// The raw dispatch is used here without the unique name, unlike the other
						// notifications.
						AsyncHelper.FireAndForgetRaw(del, new object[]{state, limit});
					}
					catch(Exception ex)
					{
						MTBSWLimitReachedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBSWLimitReachedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBSWLimitChanged event
		/// </summary>
		/// <param name="upper"></param>
		/// <param name="limit"></param>
		public void OnSWLimitChanged(bool upper, int limit)
		{
			// The comparison is with the cached limit for the side as given, before the
			// simulated-direction inversion below. The event payload maps the AD limit to every
			// position unit.
			if (upper && limit==m_UpperSWLimit)
				return;
			else if (!upper && limit==m_LowerSWLimit)
				return;

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			// The scaled table holds one entry per position unit, keyed by unit.
			Hashtable ht = GetScaledPositions(limit);
			if (MTBSWLimitChangedEvent!=null)
			{
				foreach(MTBAxisSWLimitChangedHandler del in MTBSWLimitChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(del, new object[]{upper, ht});
					}
					catch(Exception ex)
					{
						MTBSWLimitChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBSWLimitChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBSWLimitEnabled event
		/// </summary>
		/// <param name="upper"></param>
		/// <param name="enable"></param>
		public void OnSWLimitEnabled(bool upper, bool enable)
		{
			// The no-change check uses the side as given, before the simulated-direction inversion
			// below. The event then reports the inverted side.
			if (upper && enable == m_IsUpperSWLimitEnabled)
				return;
			else if (!upper && enable == m_IsLowerSWLimitEnabled)
				return;

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			if (MTBSWLimitEnabledEvent!=null)
			{
				foreach(MTBAxisSWLimitEnabledHandler del in MTBSWLimitEnabledEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(del, new object[]{upper, enable});
					}
					catch(Exception ex)
					{
						MTBSWLimitEnabledEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBSWLimitEnabledEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBCalibrationChanged event
		/// </summary>
		/// <param name="mode"></param>
		public void OnCalibrationChanged(MTBCalibrationModes mode)
		{
			// This event has no change check, so every call notifies all subscribers.
			if (MTBCalibrationChangedEvent!=null)
			{
				foreach(MTBAxisCalibrationChangedHandler del in MTBCalibrationChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{mode});
					}
					catch(Exception ex)
					{
						MTBCalibrationChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBCalibrationChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBMeasurementOriginChanged event
		/// </summary>
		/// <param name="origin"></param>
		public void OnMeasurementOriginChanged(int origin)
		{
			// The event fires only on a change from the cached origin, so callers must assign
			// m_MeasurementOrigin afterwards.
			if (origin==m_MeasurementOrigin)
				return;

			Hashtable ht = GetScaledPositions(origin);
			if (MTBMeasurementOriginChangedEvent!=null)
			{
				foreach(MTBAxisMeasurementOriginChangedHandler del in MTBMeasurementOriginChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{ht});
					}
					catch(Exception ex)
					{
						MTBMeasurementOriginChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBMeasurementOriginChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBMeasurementPositionChanged event
		/// </summary>
		/// <param name="position"></param>
		public void OnMeasurementPositionChanged(int position)
		{
			// The event fires only on a change from the cached position, so callers must assign
			// m_MeasurementPosition afterwards.
			if (position==m_MeasurementPosition)
				return;

			Hashtable ht = GetScaledPositions(position);
			if (MTBMeasurementPositionChangedEvent!=null)
			{
				foreach(MTBAxisMeasurementPositionChangedHandler del in MTBMeasurementPositionChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{ht});
					}
					catch(Exception ex)
					{
						MTBMeasurementPositionChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBMeasurementPositionChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBContinualSpeedChanged event
		/// </summary>
		/// <param name="speed"></param>
		public void OnContinualSpeedChanged(int speed)
		{
			// The event fires only on a change from the cached AD speed. Callers assign
			// m_ContinualSpeed afterwards.
			if (speed == m_ContinualSpeed)
				return;

			Hashtable ht = GetScaledContinualSpeeds(speed);
			if (MTBContinualSpeedChangedEvent!=null)
			{
				foreach(MTBContinualSpeedChangedHandler del in MTBContinualSpeedChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{ht});
					}
					catch(Exception ex)
					{
						MTBContinualSpeedChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBContinualSpeedChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBContinualStartSpeedChanged event
		/// </summary>
		/// <param name="speed"></param>
		public void OnContinualStartSpeedChanged(int speed)
		{
			if (speed == m_ContinualStartSpeed)
				return;

			Hashtable ht = GetScaledContinualStartSpeeds(speed);
			if (MTBContinualStartSpeedChangedEvent!=null)
			{
				foreach(MTBContinualSpeedStartSpeedChangedHandler del in MTBContinualStartSpeedChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{ht});
					}
					catch(Exception ex)
					{
						MTBContinualStartSpeedChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBContinualStartSpeedChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBContinualAccelerationChanged event
		/// </summary>
		/// <param name="accel"></param>
		public void OnContinualAccelerationChanged(int accel)
		{
			if (accel == m_ContinualAcceleration)
				return;

			Hashtable ht = GetScaledContinualAccelerations(accel);
			if (MTBContinualAccelerationChangedEvent!=null)
			{
				foreach(MTBContinualSpeedAccelerationChangedHandler del in MTBContinualAccelerationChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{ht});
					}
					catch(Exception ex)
					{
						MTBContinualAccelerationChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBContinualAccelerationChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// fires MTBClosedLoopChanged event
		/// </summary>
		/// <param name="onOff"></param>
		public void OnClosedLoopChanged(MTBOnOff onOff)
		{
			// The event fires only on a change. The ClosedLoop setter assigns the field after
			// calling this.
			if (onOff==m_ClosedLoopOnOff)
				return;

			if (MTBClosedLoopChangedEvent!=null)
			{
				foreach(MTBClosedLoopChangedHandler del in MTBClosedLoopChangedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, del, new object[]{onOff});
					}
					catch(Exception ex)
					{
						MTBClosedLoopChangedEvent -= del;
						AsyncHelper.TraceEventException(ex, MTBClosedLoopChangedEvent);
					}
				}
			}
		}
		#endregion
		#region On/Off handling
		/// <summary>
		/// calls On/Off driver function
		/// </summary>
		/// <param name="onOff"></param>
		/// <returns></returns>
		protected virtual bool SetOnOffCmd(MTBOnOff onOff)
		{
			return false;
		}

		/// <summary>
		/// calls On/Off driver function
		/// </summary>
		/// <returns></returns>
		protected virtual MTBOnOff ReadOnOff()
		{
			return MTBOnOff.OFF;
		}
		#endregion
		#region Calibration
		/// <summary>
		/// calls the drivers calibrate function
		/// </summary>
		/// <param name="calMode"></param>
		/// <param name="cmdMode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		protected virtual bool CalibrateCmd(MTBCalibrationModes calMode, MTBCmdSetModes cmdMode, int timeout)
		{
			return false;
		}
		#endregion
		#region Loadwork handling
		/// <summary>
		/// calls driver function for setting loadwork position
		/// </summary>
		/// <param name="type"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		/// <returns></returns>
		protected virtual bool SetLoadWorkCmd(MTBLoadWorkPosition type, MTBCmdSetModes mode, int timeout)
		{
			return false;
		}

		/// <summary>
		/// calls driver function to read loadwork position
		/// </summary>
		/// <returns></returns>
		protected virtual MTBLoadWorkPosition ReadLoadWork()
		{
			return MTBLoadWorkPosition.NONE;
		}
		#endregion
		#region limit handling
		/// <summary>
		/// calls driver function to set upper/lower sw limit
		/// </summary>
		/// <param name="upper"></param>
		/// <param name="limit"></param>
		/// <returns></returns>
		protected virtual bool SetSWLimitCmd(bool upper, int limit)
		{
			return false;
		}

		/// <summary>
		/// calls driver function to read current upper/lower sw limit
		/// </summary>
		/// <param name="upper"></param>
		/// <returns></returns>
		protected virtual int ReadSWLimit(bool upper)
		{
			return 0;
		}

		/// <summary>
		/// driver function to enable/disable moving to upper/lower sw limit
		/// </summary>
		/// <param name="upper"></param>
		/// <param name="enable"></param>
		/// <returns></returns>
		protected virtual bool EnableSWLimitCmd(bool upper, bool enable)
		{
			return false;
		}

		/// <summary>
		/// driver function to read current sw limit setting
		/// </summary>
		/// <param name="upper"></param>
		/// <returns></returns>
		protected virtual bool ReadEnableSWLimit(bool upper)
		{
			// The base version returns the cached flag, so without a driver override, reads never
			// change it.
			if (upper)
				return m_IsUpperSWLimitEnabled;
			else
				return m_IsLowerSWLimitEnabled;
		}
		#endregion

		#region measurement position
		/// <summary>
		/// driver call for setting measurement position
		/// </summary>
		/// <param name="position"></param>
		/// <returns></returns>
		protected virtual bool SetMeasurementPositionCmd(int position)
		{
			return false;
		}

		/// <summary>
		/// driver function for reading measurement position
		/// </summary>
		/// <returns></returns>
		protected virtual int ReadMeasurementPosition()
		{
			return 0;
		}
		#endregion
		#region measurement origin
		/// <summary>
		/// driver function for setting measurement origin
		/// </summary>
		/// <param name="origin"></param>
		/// <returns></returns>
		protected virtual bool SetMeasurementOriginCmd(int origin)
		{
			return false;
		}

		/// <summary>
		/// driver function for reading measurement origin
		/// </summary>
		/// <returns></returns>
		protected virtual int ReadMeasurementOrigin()
		{
			return 0;
		}
		#endregion

		#region loadwork position
		/// <summary>
		/// preset load/work position type
		/// </summary>
		public MTBLoadWorkPosition LoadWorkType
		{
			get {return m_LoadWorkType;}
			// This only presets the value. No command is sent and no event fires.
			set
			{
				// just preset
				m_LoadWorkType = value;
			}
		}
		#endregion

		#region joystick
		/// <summary>
		/// is this axis configured to be controlled by a joystick
		/// </summary>
		public bool JoystickConfigured
		{
			get
			{
				return m_JoystickConfigured;
			}
		}
		
		/// <summary>
		/// driver function for switching devices joystick on/off
		/// </summary>
		/// <param name="onOff"></param>
		/// <returns></returns>
		public virtual bool SetJoystickCmd(MTBOnOff onOff)
		{
			// The base implementation sends nothing. It reports success only for axes that
			// actually use a joystick.
			if (!m_JoystickToUse) 
				return false;
			
			return true;
		}
		#endregion

		#region Speed support

		/// <summary>
		/// Returns a list of scales for continual speed settings
		/// Every list entry consists of key (measurement unit) and value (MTBScale Instance)
		/// </summary>
		public MTBScales ContinualSpeedScales
		{
			get{return m_ContinualSpeedScales;}
		}

		/// <summary>
		/// Returns a list of scales for continual start speed settings
		/// Every list entry consists of key (measurement unit) and value (MTBScale Instance)
		/// </summary>
		public MTBScales ContinualStartSpeedScales
		{
			get{return m_ContinualStartSpeedScales;}
		}

		/// <summary>
		/// Returns a list of scales for continual acceleration settings
		/// Every list entry consists of key (measurement unit) and value (MTBScale Instance)
		/// </summary>
		public MTBScales ContinualAccelerationScales
		{
			get{return m_ContinualAccelerationScales;}
		}


		/// <summary>
		/// Returns the AD value of the current continual speed of an axis
		/// </summary>
		public virtual int ReadContinualSpeed()
		{
			// -1 signals that no driver reading is available.
			return -1;
		}

		/// <summary>
		/// Set the continual speed of an axis
		/// </summary>
		/// <param name="speed">continual speed value in AD counts</param>
		public virtual bool SetContinualSpeedCmd(int speed)
		{
			return false;
		}

		/// <summary>
		/// Returns the AD value of the current continual start speed of an axis
		/// </summary>
		public virtual int ReadContinualStartSpeed()
		{
			return -1;
		}

		/// <summary>
		/// Set the continual start speed of an axis
		/// </summary>
		/// <param name="speed">continual start speed value in AD counts</param>
		public virtual bool SetContinualStartSpeedCmd(int speed)
		{
			return false;
		}

		/// <summary>
		/// Returns the AD value of the current continual acceleration of an axis
		/// </summary>
		public virtual int ReadContinualAcceleration()
		{
			return -1;
		}

		/// <summary>
		/// Set the continual acceleration of an axis
		/// </summary>
		/// <param name="accel">continual acceleration value in AD counts</param>
		public virtual bool SetContinualAccelerationCmd(int accel)
		{
			return false;
		}

		/// <summary>
		/// Get a Hashtable with scaled values of the current continual speed
		/// </summary>
		/// <param name="speed">continual speed value in AD counts</param>
		/// <returns>Hashtable</returns>
		public Hashtable GetScaledContinualSpeeds(int speed)
		{
			// This returns the AD value in every configured unit, keyed by unit. An empty scale
			// list gives an empty table.
			Hashtable ht = new Hashtable();
			for(int i = 0; i < m_ContinualSpeedScales.Count; i++)
			{
				double val = m_ContinualSpeedScales.GetByIndex(i).GetScaledValue(speed);
				ht.Add(m_ContinualSpeedScales.GetKey(i), val);
			}
			return ht;
		}

		/// <summary>
		/// Get a Hashtable with scaled values of the current continual start speed
		/// </summary>
		/// <param name="speed">continual start speed value in AD counts</param>
		/// <returns>Hashtable</returns>
		public Hashtable GetScaledContinualStartSpeeds(int speed)
		{
			Hashtable ht = new Hashtable();
			for(int i = 0; i < m_ContinualStartSpeedScales.Count; i++)
			{
				double val = m_ContinualStartSpeedScales.GetByIndex(i).GetScaledValue(speed);
				ht.Add(m_ContinualStartSpeedScales.GetKey(i), val);
			}
			return ht;
		}

		/// <summary>
		/// Get a Hashtable with scaled values of the current continual acceleration
		/// </summary>
		/// <param name="accel">continual acceleration value in AD counts</param>
		/// <returns>Hashtable</returns>
		public Hashtable GetScaledContinualAccelerations(int accel)
		{
			Hashtable ht = new Hashtable();
			for(int i = 0; i < m_ContinualAccelerationScales.Count; i++)
			{
				double val = m_ContinualAccelerationScales.GetByIndex(i).GetScaledValue(accel);
				ht.Add(m_ContinualAccelerationScales.GetKey(i), val);
			}
			return ht;
		}

		/// <summary>
		/// stores the speed in AD sceme, for it to be changed physically later by command
		/// </summary>
		public int ContinualSpeed
		{
			get{return m_ContinualSpeed;}
			set{m_ContinualSpeed = value;}
		}
		#endregion

		#region closed loop

		/// <summary>
		/// driver method to read the current closed loop status
		/// returns the current closed loop status from the connected device.
		/// ON/OFF are interpreted as: ON= closed loop, OFF= open loop
		/// </summary>
		/// <returns>status</returns>
		protected virtual MTBOnOff ReadClosedLoop()
		{
			return MTBOnOff.OFF;
		}
		
		#endregion

		#region trigger
		/// <summary>
		/// driver method to read the current axis trigger settings
		/// </summary>
		protected virtual bool CreateTrigger()
		{
			return false;
		}		
		#endregion

		#region IMTBCtrlBase
		/// <summary>
		/// initialize device from given configuration file
		/// </summary>
		/// <param name="node">config node in configuration file</param>
		/// <param name="toCompare"></param>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node==null)
				return;

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose==true)
			{
				Trace.WriteLine("InitFromXML", "MTBCtrlAxis");
				Trace.Indent();
			}

			base.InitFromXML(node, toCompare);

			// Every failure inside this block, including the MTBException thrown for an empty
			// scale list, is rethrown wrapped as an errConfigFile MTBException with
			// MTB_UNEXPECTED. Callers therefore never see the inner code directly, only as the
			// inner exception.
			try 
			{
				// get the max move range
				XmlNode valueNode = node["MaxMoveRange"];
				// int.Parse throws on a malformed value, which ends up as the wrapped config
				// exception below. If the node is missing, the default stays int.MaxValue.
				if (valueNode!=null)
					m_MaxMoveRange = int.Parse(valueNode.InnerXml);

				// get if a joystick is configurde for the axis
				valueNode = node["Joystick"];
				if (valueNode!=null)
				{
					// Boolean.Parse accepts only "True" or "False", case-insensitive. Any other
					// text fails the whole InitFromXML.
					m_JoystickConfigured = Boolean.Parse(valueNode.InnerXml);
				}

				// get the scales for continuous speed and its default unit
				XmlNode scaleNode = node["PositionSpeedScales"];
				// Continual speed scales are optional. Without the node, the min/max AD bounds
				// stay 0, so every SetContinualSpeed call except one for AD 0 returns false.
				if (scaleNode!=null)
				{
					m_ContinualSpeedScales.InitFromXML(scaleNode, ref m_ContinualSpeedDefaultUnit);
					// A scale list with no entries is a configuration error for this axis (m_ID).
					// The min/max AD bounds below come from the scale named by the default unit,
					// which InitFromXML returns through the ref parameter.
					if (m_ContinualSpeedScales.Count == 0)
						throw new MTBException(MTBResource.Instance.GetResString("errDefaultScale"), MTBExceptionCode.MTB_CFG_FILE, new object[]{m_ID});
					else
					{
						// These AD bounds are taken from the default-unit scale only. They are
						// later used to range-check values converted from any unit.
						m_MinContinualSpeedADValue = m_ContinualSpeedScales[m_ContinualSpeedDefaultUnit].MinADValue;
						m_MaxContinualSpeedADValue = m_ContinualSpeedScales[m_ContinualSpeedDefaultUnit].MaxADValue;
					}
				}

				// get the scales for continuous start speed and its default unit
				if (m_HasContinualStartSpeed == true)
				{
					scaleNode = node["PositionStartSpeedScales"];
					m_ContinualStartSpeedScales.InitFromXML(scaleNode, ref m_ContinualStartSpeedDefaultUnit);
					if (m_ContinualStartSpeedScales.Count == 0)
						throw new MTBException(MTBResource.Instance.GetResString("errDefaultScale"), MTBExceptionCode.MTB_CFG_FILE, new object[]{m_ID});
					else
					{
						m_MinContinualStartSpeedADValue = m_ContinualStartSpeedScales[m_ContinualStartSpeedDefaultUnit].MinADValue;
						m_MaxContinualStartSpeedADValue = m_ContinualStartSpeedScales[m_ContinualStartSpeedDefaultUnit].MaxADValue;
					}
				}

				// get the scales for continuous acceleration and its default unit
				if(m_HasContinualAcceleration == true)
				{
					scaleNode = node["PositionAccelerationScales"];
					m_ContinualAccelerationScales.InitFromXML(scaleNode, ref m_ContinualAccelerationDefaultUnit);
					if (m_ContinualAccelerationScales.Count == 0)
						throw new MTBException(MTBResource.Instance.GetResString("errDefaultScale"), MTBExceptionCode.MTB_CFG_FILE, new object[]{m_ID});
					else
					{
						m_MinContinualAccelerationADValue = m_ContinualAccelerationScales[m_ContinualAccelerationDefaultUnit].MinADValue;
						m_MaxContinualAccelerationADValue = m_ContinualAccelerationScales[m_ContinualAccelerationDefaultUnit].MaxADValue;
					}
				}

				// get the trigger modes
				valueNode = node["TriggerModes"];
				// Trailing spaces and commas are trimmed, so a flag list such as "A, B, " still
				// parses through Enum.Parse as a combined MTBAxisTriggerMode value.
				if (valueNode!=null)
					m_AvailableTriggerModes = (MTBAxisTriggerMode)Enum.Parse(typeof(MTBAxisTriggerMode), valueNode.InnerXml.TrimEnd( new char[]{' ', ','} ));				
			}
			catch(Exception ex)
			{
				Debug.Assert(false);
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.MTB_UNEXPECTED, ex, new object[]{"MTBCtrlAxis \"" + Name + "\""});
			}

			// set ConfigurationHasChanged flag
			if (toCompare != null && !m_ConfigurationHasChanged)
			{
				// The cast assumes the compared object is an MTBCtrlAxis. Any other type throws
				// InvalidCastException here, outside the try block.
				MTBCtrlAxis compObj = (MTBCtrlAxis)toCompare;
				// The configuration counts as changed when any axis-level setting differs from the
				// object being compared. The scale collections are compared with the != operator,
				// so the result depends on how MTBScales defines equality.
				if ((m_MaxMoveRange != compObj.m_MaxMoveRange) ||
					(compObj.m_JoystickConfigured != m_JoystickConfigured) ||
					(m_ContinualSpeedScales != compObj.m_ContinualSpeedScales) ||
					(m_ContinualSpeedDefaultUnit != compObj.m_ContinualSpeedDefaultUnit) ||
					(m_ContinualStartSpeedScales != compObj.m_ContinualStartSpeedScales) ||
					(m_ContinualStartSpeedDefaultUnit != compObj.m_ContinualStartSpeedDefaultUnit) ||
					(m_ContinualAccelerationScales != compObj.m_ContinualAccelerationScales) ||
					(m_ContinualAccelerationDefaultUnit != compObj.m_ContinualAccelerationDefaultUnit))
					m_ConfigurationHasChanged = true;
			}

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose==true)
				Trace.Unindent();
		}
		
		/// <summary>
		/// initializes device by reading out hardware 
		/// </summary>
		/// <returns>Returns true if successful, otherwise false.</returns>
		public override bool InitFromHardware()
		{
			// If the base hardware init fails, the trigger setup is skipped and false is returned.
			if (!base.InitFromHardware())
				return false;

			// The trigger is set up only when a derived class creates one. The base CreateTrigger
			// returns false, which leaves m_Trigger null, so the Trigger property can return null.
			if (CreateTrigger())
			{
				// The available modes from XML must be assigned before InitFromHardware, so the
				// trigger reads hardware knowing which modes it supports.
				m_Trigger.AvailableTriggerModes = m_AvailableTriggerModes;
				m_Trigger.InitFromHardware();
			}

			return true;
		}

		/// <summary>
		/// lock device function overloaded
		/// </summary>
		/// <param name="clientID"></param>
		/// <returns></returns>
		public override bool Lock(string clientID)
		{
			// lock will switch joystick off,
			SetJoystickCmd(MTBOnOff.OFF);
			m_JoystickDisabled = true;
			return base.Lock(clientID);
		}

		/// <summary>
		/// unlock device function overloaded
		/// </summary>
		/// <param name="clientID"></param>
		/// <returns></returns>
		public override bool Unlock(string clientID)
		{
			// unlock will switch joystick on,
			if (m_Device.CanPort != null)
				SetJoystickCmd(MTBOnOff.ON);
			m_JoystickDisabled = false;
			return base.Unlock(clientID);
		}
		#endregion

		#region IMTBAxis methods
		/// <summary>
		/// true if axis has on/off functionality
		/// </summary>
		public bool HasOnOff
		{
			get {return m_HasOnOff;}
		}

		/// <summary>
		/// switches an axis on or off
		/// </summary>
		/// <param name="onOff"></param>
		public bool SetOnOff(MTBOnOff onOff)
		{
			if(!m_HasOnOff)
				return false;
			// The overload without a client ID refuses whenever any lock is held, including by the
			// caller.
			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);
			return SetOnOffCmd(onOff);
		}

		/// <summary>
		/// switches an axis on or off
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="onOff"></param>
		public bool SetOnOff(string clientID, MTBOnOff onOff)
		{
			if(!m_HasOnOff)
				return false;
			if (IsLockedForOtherClient(clientID))
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);
			return SetOnOffCmd(onOff);
		}


		/// <summary>
		/// true if axis is on otherwise false
		/// </summary>
		public MTBOnOff GetOnOff()
		{
			// sync it
			if (!m_HasOnOff)
				return MTBOnOff.ON;

			// While monitoring, the cached state is returned. Otherwise the driver is read, the
			// event fires against the old cache, and then the cache is updated.
			if (!IsMonitoring)
			{
				MTBOnOff state = ReadOnOff();
				OnOnOffChanged(state);
				m_OnOff = state;
			}
			return m_OnOff;
		}

				
		/// <summary>
		/// modes the axis can calibrate itself (0 if not calibratable)
		/// </summary>
		public MTBCalibrationModes CalibrationModes
		{
			get { return m_CalibrationModes; }
		}

		/// <summary>
		/// mode the axis will calibrate itself when asked
		/// </summary>
		public MTBCalibrationModes CalibrationMode 
		{
			get {return m_CalibrationMode;}
			set 
			{
				// just preset a switch
				m_CalibrationMode = value;
			}
		}

		/// <summary>
		/// initiate axes calibration 
		/// </summary>
		/// <param name="calMode"></param>
		/// <param name="cmdMode"></param>
		/// <param name="timeout"></param>
		public bool Calibrate(MTBCalibrationModes calMode, MTBCmdSetModes cmdMode, int timeout)
		{
			// calMode must share at least one bit with the supported mode mask. A value of 0, or
			// an unsupported mode, returns false before any lock check.
			if ((m_CalibrationModes & calMode) == 0)
				return false;

			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			return CalibrateCmd(calMode, cmdMode, timeout);
		}

		/// <summary>
		/// initiate axes calibration 
		/// </summary>
		/// <param name="calMode"></param>
		/// <param name="cmdMode"></param>
		public bool Calibrate(MTBCalibrationModes calMode, MTBCmdSetModes cmdMode)
		{
			if ((m_CalibrationModes & calMode) == 0)
				return false;

			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			// -1 is passed as the timeout for the overload without one, and its meaning is left to
			// the driver.
			return CalibrateCmd(calMode, cmdMode, -1);
		}

		/// <summary>
		/// initiate axes calibration 
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="calMode"></param>
		/// <param name="cmdMode"></param>
		/// <param name="timeout"></param>
		public bool Calibrate(string clientID, MTBCalibrationModes calMode, MTBCmdSetModes cmdMode, int timeout)
		{
			if ((m_CalibrationModes & calMode) == 0)
				return false;

			// Only a lock held by a different client blocks this. The owning client may calibrate.
			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			return CalibrateCmd(calMode, cmdMode, timeout);
		}

		/// <summary>
		/// initiate axes calibration 
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="calMode"></param>
		/// <param name="cmdMode"></param>
		public bool Calibrate(string clientID, MTBCalibrationModes calMode, MTBCmdSetModes cmdMode)
		{
			if ((m_CalibrationModes & calMode) == 0)
				return false;

			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			return CalibrateCmd(calMode, cmdMode, -1);
		}

		/// <summary>
		/// true if axis has loadwork position(s)
		/// </summary>
		public bool HasLoadWork
		{
			get { return m_HasLoadWork; }
		}

		/// <summary>
		/// set axes position to load/work position
		/// </summary>
		/// <param name="lwType"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		public bool SetLoadWork(MTBLoadWorkPosition lwType, MTBCmdSetModes mode, int timeout)
		{
			if (!m_HasLoadWork)
				return false;

			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			return SetLoadWorkCmd(lwType, mode, timeout);
		}

		/// <summary>
		/// set axes position to load/work position
		/// </summary>
		/// <param name="lwType"></param>
		/// <param name="mode"></param>
		public bool SetLoadWork(MTBLoadWorkPosition lwType, MTBCmdSetModes mode)
		{
			if (!m_HasLoadWork)
				return false;
			
			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			return SetLoadWorkCmd(lwType, mode, -1);
		}

		/// <summary>
		/// set axes position to load/work position
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="lwType"></param>
		/// <param name="mode"></param>
		/// <param name="timeout"></param>
		public bool SetLoadWork(string clientID, MTBLoadWorkPosition lwType, MTBCmdSetModes mode, int timeout)
		{
			if (!m_HasLoadWork)
				return false;

			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			return SetLoadWorkCmd(lwType, mode, timeout);
		}

		/// <summary>
		/// set axes position to load/work position
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="lwType"></param>
		/// <param name="mode"></param>
		public bool SetLoadWork(string clientID, MTBLoadWorkPosition lwType, MTBCmdSetModes mode)
		{
			if (!m_HasLoadWork)
				return false;

			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			return SetLoadWorkCmd(lwType, mode, -1);
		}

		/// <summary>
		/// get information about axes load/work position
		/// will not be called while monitoring
		/// </summary>
		public MTBLoadWorkPosition GetLoadWork()
		{
			// The event must fire before assignment, or the change check in OnLoadWorkChanged
			// would see no difference.
			if(!IsMonitoring)
			{
				MTBLoadWorkPosition lw = ReadLoadWork();
				OnLoadWorkChanged(lw);
				m_LoadWorkType = lw;
			}
			return m_LoadWorkType;
		}

		/// <summary>
		/// get information about the presence of a software limit function for that axis
		/// </summary>
		public MTBLimits HasSWLimit
		{
			get { return m_HasSWLimit; }
		}

		/// <summary>
		/// set the upper/lower border of an axes sw limit 
		/// </summary>
		/// <param name="upper"></param>
		/// <param name="limit"></param>
		/// <param name="unit"></param>
		public bool SetSWLimit(bool upper, double limit, string unit)
		{
			if (m_HasSWLimit == MTBLimits.NONE)
				return false;

			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			// The limit is converted to AD before the simulated-direction inversion, so the value
			// keeps its numeric meaning and only the side swaps.
			int adLimit = m_PositionScales[unit].GetADValue(limit);

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			return SetSWLimitCmd(upper, adLimit);
		}

		/// <summary>
		/// set the upper/lower border of an axes sw limit 
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="upper"></param>
		/// <param name="limit"></param>
		/// <param name="unit"></param>
		public bool SetSWLimit(string clientID, bool upper, double limit, string unit)
		{
			if (m_HasSWLimit == MTBLimits.NONE)
				return false;

			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			int adLimit = m_PositionScales[unit].GetADValue(limit);

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			return SetSWLimitCmd(upper, adLimit);
		}

		/// <summary>
		/// get the upper/lower sw limit of an axis
		/// </summary>
		/// <param name="upper"></param>
		/// <param name="unit"></param>
		public double GetSWLimit(bool upper, string unit)
		{
			// Without software limit support, 0 is returned for either side.
			if (m_HasSWLimit == MTBLimits.NONE)
				return 0;

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			// Outside monitoring, the driver limit is read and the cache for that side is
			// refreshed after the event fires.
			if(!IsMonitoring)
			{
				int limit = ReadSWLimit(upper);
				OnSWLimitChanged(upper, limit);

				if (upper)
					m_UpperSWLimit = limit;
				else
					m_LowerSWLimit = limit;
			}

			// The result is scaled from the cache for the (possibly inverted) side. An unknown
			// unit is refused by the scale lookup.
			return m_PositionScales[unit].GetScaledValue(upper?m_UpperSWLimit:m_LowerSWLimit);
		}
		
		/// <summary>
		/// get information whether axes position is on one of it sw limits
		/// </summary>
		public MTBLimits IsOnSWLimit
		{
			get {return m_IsOnSWLimit;}
			set {m_IsOnSWLimit = value;}
		}

		/// <summary>
		/// enable/disable moving to upper/lower sw limit ( sw limit stops still active )
		/// </summary>
		/// <param name="upper"></param>
		/// <param name="enable"></param>
		public bool EnableSWLimit(bool upper, bool enable)
		{
			if (m_HasSWLimit == MTBLimits.NONE)
				return false;

			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			return EnableSWLimitCmd(upper, enable);
		}

		/// <summary>
		/// enable/disable moving to upper/lower sw limit ( sw limit stops still active )
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="upper"></param>
		/// <param name="enable"></param>
		public bool EnableSWLimit(string clientID, bool upper, bool enable)
		{
			if (m_HasSWLimit == MTBLimits.NONE)
				return false;

			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			return EnableSWLimitCmd(upper, enable);
		}

		/// <summary>
		/// true if upper/lower sw limit is enabled
		/// </summary>
		/// <param name="upper"></param>
		public bool IsSWLimitEnabled(bool upper)
		{
			if (m_HasSWLimit == MTBLimits.NONE)
				return false;

			// hack for inverted direction simulation
			if (m_InvertDirectionSimulated<0)
				upper = !upper;

			// Outside monitoring, the enable state is read, the event fires, and then the cache is
			// updated. The base read just returns the cache.
			if (!IsMonitoring)
			{
				bool isEnabled = ReadEnableSWLimit(upper);
				OnSWLimitEnabled(upper, isEnabled);

				if (upper)
					m_IsUpperSWLimitEnabled = isEnabled;
				else
					m_IsLowerSWLimitEnabled = isEnabled;
			}

				   
			if (upper)
				return m_IsUpperSWLimitEnabled;
			else
				return m_IsLowerSWLimitEnabled;
		}


		/// <summary>
		/// set axes measurement position
		/// </summary>
		/// <param name="position"></param>
		/// <param name="unit"></param>
		public bool SetMeasurementPosition(double position, string unit)
		{
			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			// The position is converted to AD with the position scale for the unit before the
			// driver call.
			int adPosition = m_PositionScales[unit].GetADValue(position);
			return SetMeasurementPositionCmd(adPosition);
		}

		/// <summary>
		/// set axes measurement position
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="position"></param>
		/// <param name="unit"></param>
		public bool SetMeasurementPosition(string clientID, double position, string unit)
		{
			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			int adPosition = m_PositionScales[unit].GetADValue(position);
			return SetMeasurementPositionCmd(adPosition);
		}


		/// <summary>
		/// get information about axes measurement position will not be called while monitoring
		/// </summary>
		/// <param name="unit"></param>
		public double GetMeasurementPosition(string unit)
		{
			if(!IsMonitoring)
			{
				// The event must fire before assignment, because the change check compares against
				// m_MeasurementPosition.
				int position = ReadMeasurementPosition();
				OnMeasurementPositionChanged(position);
				m_MeasurementPosition = position;
			}
			return m_PositionScales[unit].GetScaledValue(m_MeasurementPosition);
		}


		/// <summary>
		/// set axes measurement origin pos
		/// returns a reference position for measurement position, positions displayed in relation to origin
		/// </summary>
		/// <param name="origin"></param>
		/// <param name="unit"></param>
		public bool SetMeasurementOrigin(double origin, string unit)
		{
			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			int adOrigin = m_PositionScales[unit].GetADValue(origin);
			return SetMeasurementOriginCmd(adOrigin);
		}

		/// <summary>
		/// set axes measurement origin pos
		/// returns a reference position for measurement position, positions displayed in relation to origin
		/// </summary>
		/// <param name="clientID"></param>
		/// <param name="origin"></param>
		/// <param name="unit"></param>
		public bool SetMeasurementOrigin(string clientID, double origin, string unit)
		{
			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			int adOrigin = m_PositionScales[unit].GetADValue(origin);
			return SetMeasurementOriginCmd(adOrigin);
		}

		/// <summary>
		/// get information about axes measurement origin, will not be called while monitoring
		/// </summary>
		/// <param name="unit"></param>
		public double GetMeasurementOrigin(string unit)
		{
			if(!IsMonitoring)
			{
				// The event must fire before assignment, because the change check compares against
				// m_MeasurementOrigin.
				int origin = ReadMeasurementOrigin();
				OnMeasurementOriginChanged(origin);
				m_MeasurementOrigin = origin;
			}
			return m_PositionScales[unit].GetScaledValue(m_MeasurementOrigin);
		}


		/// <summary>
		/// returns the direction of a coordinate axis
		/// </summary>
		public MTBDirection CoordinateDirection
		{
			get { return m_CoordinateDirection; }
		}

		/// <summary>
		/// closed loop inserted as new on/off state, 
		/// ON - closed loop, OFF - open loop
		/// </summary>
		public MTBOnOff ClosedLoop
		{
			get
			{
				// update if not in monitoring
				if (!IsMonitoring)
					ClosedLoop = ReadClosedLoop();

				// return state
				return m_ClosedLoopOnOff;
			}
			set
			{
				// just preset the value
				// fires event to give immidiate feedback
				OnClosedLoopChanged(value);
				m_ClosedLoopOnOff = value;
			}
		}

		/// <summary>
		/// returns a handle to trigger settings
		/// </summary>
		public IMTBAxisTrigger Trigger
		{
			get 
			{ 
				return m_Trigger;
			}
		}		

		/// <summary>
		/// delegate function to pass axes switched on event to upper services ( MTBOnOffChangedEvent )
		/// </summary>
		public event MTBAxisOnOffChangedHandler MTBOnOffChangedEvent;
		/// <summary>
		/// delegate function to pass axes switched on event to upper services ( MTBLoadWorkChangedEvent )
		/// </summary>
		public event MTBAxisLoadWorkChangedHandler MTBLoadWorkChangedEvent;
		/// <summary>
		/// delegate function to pass axes SWLimit to upper services ( MTBSWLimitChangedEvent )
		/// </summary>
		public event MTBAxisSWLimitReachedHandler MTBSWLimitReachedEvent;
		/// <summary>
		/// delegate function to pass axes SWLimit state to upper services ( MTBSWLimitChangedStateEvent )
		/// </summary>
		public event MTBAxisSWLimitChangedHandler MTBSWLimitChangedEvent;
		/// <summary>
		/// delegate function to pass axes SWLimitEnable state to upper services ( MTBSWLimitEnabledChangedEvent )
		/// </summary>
		public event MTBAxisSWLimitEnabledHandler MTBSWLimitEnabledEvent;
		/// <summary>
		/// delegate function to pass axes Calibration mode to upper services ( MTBCalibrationChangedEvent )
		/// </summary>
		public event MTBAxisCalibrationChangedHandler MTBCalibrationChangedEvent;
		/// <summary>
		/// delegate function to pass axes MeasurementOrigin to upper services ( MTBMeasurementOriginChangedEvent )
		/// </summary>
		public event MTBAxisMeasurementOriginChangedHandler MTBMeasurementOriginChangedEvent;
		/// <summary>
		/// delegate function to pass axes MeasurementPosition to upper services ( MTBMeasurementPositionChangedEvent )
		/// </summary>
		public event MTBAxisMeasurementPositionChangedHandler MTBMeasurementPositionChangedEvent;
		/// <summary>
		/// delegate function to pass axes ClosedLoopChanged to upper services ( MTBClosedLoopChangedEvent )
		/// </summary>
		public event MTBClosedLoopChangedHandler MTBClosedLoopChangedEvent;
		#endregion

		#region IMTBContinualSpeed
		/// <summary>
		///  Returns the minimal speed setable.
		/// </summary>
		/// <returns> The minimum speed setable.</returns>
		public double GetMinContinualSpeed(string unit)
		{
			// Limits are looked up per unit. A unit with no scale is refused by the lookup.
			return m_ContinualSpeedScales[unit].MinScaledValue;
		}

		/// <summary>
		/// Returns the maximum speed setable.
		/// </summary>
		/// <returns> The maximum speed setable.</returns>
		public double GetMaxContinualSpeed(string unit)
		{
			return m_ContinualSpeedScales[unit].MaxScaledValue;
		}

		/// <summary>
		///  Returns the minimal start speed setable.
		/// </summary>
		/// <returns> The minimum start speed setable.</returns>
		public double GetMinContinualStartSpeed(string unit)
		{
			return m_ContinualStartSpeedScales[unit].MinScaledValue;
		}

		/// <summary>
		/// Returns the maximum start speed setable.
		/// </summary>
		/// <returns> The maximum start speed setable.</returns>
		public double GetMaxContinualStartSpeed(string unit)
		{
			return m_ContinualStartSpeedScales[unit].MaxScaledValue;
		}

		/// <summary>
		///  Returns the minimal acceleration setable.
		/// </summary>
		/// <returns> The minimum acceleration setable.</returns>
		public double GetMinContinualAcceleration(string unit)
		{
			return m_ContinualAccelerationScales[unit].MinScaledValue;
		}

		/// <summary>
		///  Returns the maximum acceleration setable.
		/// </summary>
		/// <returns> The maximum acceleration setable.</returns>
		public double GetMaxContinualAcceleration(string unit)
		{
			return m_ContinualAccelerationScales[unit].MaxScaledValue;
		}

		/// <summary>
		/// Returns the current continual speed of an axis
		/// </summary>
		/// <param name="unit">speed measurement unit</param>
		public double GetContinualSpeed(string unit)
		{
			// Unlike the position getters, this always reads the driver, even while monitoring.
			// The base read returns -1, which is then cached and scaled.
			int cs = ReadContinualSpeed();
			OnContinualSpeedChanged(cs);
			m_ContinualSpeed = cs;
			return m_ContinualSpeedScales[unit].GetScaledValue(m_ContinualSpeed);
		}

		/// <summary>
		/// Set the continual speed of an axis
		/// </summary>
		/// <param name="continualSpeed">continual speed value in given unit</param>
		/// <param name="unit">speed measurement unit</param>
		public bool SetContinualSpeed(double continualSpeed, string unit)
		{
			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			// The requested value is converted to AD with the scale for the given unit. An unknown
			// unit is refused by the scale lookup.
			int speed = m_ContinualSpeedScales[unit].GetADValue(continualSpeed);

			// The range check happens in AD counts against the default-unit bounds. Out-of-range
			// values return false without firing an event or touching the cache.
			if ((speed < m_MinContinualSpeedADValue) || (speed > m_MaxContinualSpeedADValue))
				return false;
			// The event fires and the cache is updated before the driver command runs. The return
			// value is the command result, which is false in the base class, while the cached
			// value has already changed.
			OnContinualSpeedChanged(speed);
			m_ContinualSpeed = speed;
			return SetContinualSpeedCmd(speed);
		}

		/// <summary>
		/// Set the continual speed of an axis
		/// </summary>
		/// <param name="clientID">id of client requesting this operation </param>
		/// <param name="continualSpeed">continual speed value in given unit</param>
		/// <param name="unit">speed measurement unit</param>
		public bool SetContinualSpeed(string clientID, double continualSpeed, string unit)
		{
			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			int speed = m_ContinualSpeedScales[unit].GetADValue(continualSpeed);

			if ((speed < m_MinContinualSpeedADValue) || (speed > m_MaxContinualSpeedADValue))
				return false;
			// The order matches the lock-free overload: range check, then the event, then the
			// cache, then the driver command.
			OnContinualSpeedChanged(speed);
			m_ContinualSpeed = speed;
			return SetContinualSpeedCmd(speed);
		}
	
		#endregion

		#region IMTBContinualStartSpeed

		/// <summary>
		/// if the axis has continual start speed functionality
		/// </summary>
		public bool HasContinualStartSpeed
		{
			get {return m_HasContinualStartSpeed;}
		}

		/// <summary>
		/// Returns the current continual start speed of an axis
		/// </summary>
		/// <param name="unit">speed measurement unit</param>
		public double GetContinualStartSpeed(string unit)
		{
			// Without start speed support, the result is 0 in every unit and no read happens.
			if (m_HasContinualStartSpeed == false)
				return 0;

			// This always reads the driver when start speed is supported. The base value is -1.
			int css = ReadContinualStartSpeed();
			OnContinualStartSpeedChanged(css);
			m_ContinualStartSpeed = css;
			return m_ContinualStartSpeedScales[unit].GetScaledValue(css);
		}

		/// <summary>
		/// Set the continual start speed of an axis
		/// </summary>
		/// <param name="continualSpeed">continual speed value in given unit</param>
		/// <param name="unit">speed measurement unit</param>
		public bool SetContinualStartSpeed(double continualSpeed, string unit)
		{
			if (m_HasContinualStartSpeed == false)
				return false;

			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			int speed = m_ContinualStartSpeedScales[unit].GetADValue(continualSpeed);

			// The AD range check uses the start-speed bounds read from the default-unit scale in
			// InitFromXML.
			if ((speed < m_MinContinualStartSpeedADValue) || (speed > m_MaxContinualStartSpeedADValue))
				return false;
			// The event fires and the cache is updated before the driver command, whose result is
			// returned.
			OnContinualStartSpeedChanged(speed);
			m_ContinualStartSpeed = speed;
			return SetContinualStartSpeedCmd(speed);
		}

		/// <summary>
		/// Set the continual start speed of an axis
		/// </summary>
		/// <param name="clientID">id of client requesting this operation </param>
		/// <param name="continualSpeed">continual speed value in given unit</param>
		/// <param name="unit">speed measurement unit</param>
		public bool SetContinualStartSpeed(string clientID, double continualSpeed, string unit)
		{
			if (m_HasContinualStartSpeed == false)
				return false;

			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			int speed = m_ContinualStartSpeedScales[unit].GetADValue(continualSpeed);

			if ((speed < m_MinContinualStartSpeedADValue) || (speed > m_MaxContinualStartSpeedADValue))
				return false ;
			// The order matches the other overload: event, cache, then driver command.
			OnContinualStartSpeedChanged(speed);
			m_ContinualStartSpeed = speed;
			return SetContinualStartSpeedCmd(speed);
		}
	
		#endregion

		#region IMTBContinualAcceleration

		/// <summary>
		/// if the axis has continual acceleration functionality
		/// </summary>
		public bool HasContinualAcceleration
		{
			get {return m_HasContinualAcceleration;}
		}

		/// <summary>
		/// Returns the current continual acceleration of an axis
		/// </summary>
		/// <param name="unit">acceleration measurement unit</param>
		public double GetContinualAcceleration(string unit)
		{
			// Without acceleration support, the result is 0 in every unit and no read happens.
			if (m_HasContinualAcceleration == false)
				return 0;

			// This always reads the driver when acceleration is supported. The base value is -1.
			int ca = ReadContinualAcceleration();
			OnContinualAccelerationChanged(ca);
			m_ContinualAcceleration = ca;
			return m_ContinualAccelerationScales[unit].GetScaledValue(ca);
		}

		/// <summary>
		/// Set the continual acceleration of an axis
		/// </summary>
		/// <param name="continualAcceleration">continual acceleration value in given unit</param>
		/// <param name="unit">acceleration measurement unit</param>
		public bool SetContinualAcceleration(double continualAcceleration, string unit)
		{
			if 	(m_HasContinualAcceleration == false)
				return false;

			if (IsLocked) 
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.MTB_ALREADY_LOCKED);

			int accel = m_ContinualAccelerationScales[unit].GetADValue(continualAcceleration);


			// The AD range check uses the acceleration bounds from the default-unit scale.
			if ((accel < m_MinContinualAccelerationADValue) || (accel > m_MaxContinualAccelerationADValue))
				return false;
			// The event fires and the cache is updated before the driver command, whose result is
			// returned.
			OnContinualAccelerationChanged(accel);
			m_ContinualAcceleration = accel;
			return SetContinualAccelerationCmd(accel);
		}

		/// <summary>
		/// Set the continual acceleration of an axis
		/// </summary>
		/// <param name="clientID">id of client requesting this operation </param>
		/// <param name="continualAcceleration">continual acceleration value in given unit</param>
		/// <param name="unit">acceleration measurement unit</param>
		public bool SetContinualAcceleration(string clientID, double continualAcceleration, string unit)
		{
			if (m_HasContinualAcceleration == false)
				return false;

			if (IsLockedForOtherClient(clientID)) 
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.MTB_WRONG_LOCKING_ID);

			int accel = m_ContinualAccelerationScales[unit].GetADValue(continualAcceleration);

			if ((accel < m_MinContinualAccelerationADValue) || (accel > m_MaxContinualAccelerationADValue))
				return false;
			// The order matches the other overload: event, cache, then driver command.
			OnContinualAccelerationChanged(accel);
			m_ContinualAcceleration = accel;
			return SetContinualAccelerationCmd(accel);
		}
	
		#endregion

		#region UnitHandling for speed etc

		/// <summary>
		/// Returns the number of supported units for continuous speed.
		/// </summary>
		public int GetContinualSpeedUnitCount()
		{
			return m_ContinualSpeedScales.Count;
		}

		/// <summary>
		/// Returns the abbreviated name for a unit of continuous speed.
		/// index==0 returns the default unit
		/// </summary>
		/// <param name="index">@param index of the unit in the list of available units.</param>
		/// <returns></returns>
		public string GetContinualSpeedUnit(int index)
		{
			// Index 0 always maps to the default unit, and the slot where the default unit
			// actually sits gets the entry from position 0, swapping the two. Example: keys [a, b,
			// c] with default b gives 0→b, 1→a, 2→c.
			if (index==0)
				return m_ContinualSpeedScales[m_ContinualSpeedDefaultUnit].Unit;
			else if ((string)m_ContinualSpeedScales.GetKey(index) == m_ContinualSpeedDefaultUnit)
				return m_ContinualSpeedScales.GetByIndex(0).Unit;
			else
				return m_ContinualSpeedScales.GetByIndex(index).Unit;
		}

		/// <summary>
		/// Returns the number of supported units for continuous start speed.
		/// </summary>
		public int GetContinualStartSpeedUnitCount()
		{
			return m_ContinualStartSpeedScales.Count;
		}

		/// <summary>
		/// Returns the abbreviated name for a unit of continuous start speed.
		/// index==0 returns the default unit
		/// </summary>
		/// <param name="index">@param index of the unit in the list of available units.</param>
		/// <returns></returns>
		public string GetContinualStartSpeedUnit(int index)
		{
			// The same swap rule applies: index 0 is the default unit, and the default unit's own
			// slot returns the entry at position 0.
			if (index==0)
				return m_ContinualStartSpeedScales[m_ContinualStartSpeedDefaultUnit].Unit;
			else if ((string)m_ContinualStartSpeedScales.GetKey(index) == m_ContinualStartSpeedDefaultUnit)
				return m_ContinualStartSpeedScales.GetByIndex(0).Unit;
			else
				return m_ContinualStartSpeedScales.GetByIndex(index).Unit;
		}

		/// <summary>
		/// Returns the number of supported units for continuous acceleration.
		/// </summary>
		public int GetContinualAccelerationUnitCount()
		{
			return m_ContinualAccelerationScales.Count;
		}

		/// <summary>
		/// Returns the abbreviated name for a unit of continuous acceleration.
		/// index==0 returns the default unit
		/// </summary>
		/// <param name="index">@param index of the unit in the list of available units.</param>
		/// <returns></returns>
		public string GetContinualAccelerationUnit(int index)
		{
			// The same swap rule applies: index 0 is the default unit, and the default unit's own
			// slot returns the entry at position 0.
			if (index==0)
				return m_ContinualAccelerationScales[m_ContinualAccelerationDefaultUnit].Unit;
			else if ((string)m_ContinualAccelerationScales.GetKey(index) == m_ContinualAccelerationDefaultUnit)
				return m_ContinualAccelerationScales.GetByIndex(0).Unit;
			else
				return m_ContinualAccelerationScales.GetByIndex(index).Unit;
		}

		#endregion

		#region IMTBContinualSpeed
		/// <summary>
		/// Delegate function to pass speed change to upper services ( MTBContinualSpeedChangedEvent )
		/// </summary>
		public event MTBContinualSpeedChangedHandler MTBContinualSpeedChangedEvent;
		/// <summary>
		/// Delegate function to pass start speed change to upper services ( MTBContinualStartSpeedChangedEvent )
		/// </summary>
		public event MTBContinualSpeedStartSpeedChangedHandler MTBContinualStartSpeedChangedEvent;
		/// <summary>
		/// Delegate function to pass acceleration change to upper services ( MTBContinualAccelerationChangedEvent )
		/// </summary>
		public event MTBContinualSpeedAccelerationChangedHandler MTBContinualAccelerationChangedEvent;
		#endregion

		#region monitoring
		/// <summary>
		/// executes a status monitoring step of axes stage
		/// derived classes must call this
		/// </summary>
		public override void DoStatusMonitoring ()
		{
			// This is one monitoring step. Origin and position are read from the driver, change
			// events fire against the cached values, and only then is the cache updated. Any
			// exception is swallowed, so a failing read also skips base.DoStatusMonitoring for
			// this step.
			try
			{
				// check position feedback
				int origin = ReadMeasurementOrigin();
				int position = ReadMeasurementPosition();

				// Events must fire before the assignments below. Each On...Changed compares
				// against the current field and returns early when equal, so assigning first would
				// suppress every notification.
				OnMeasurementOriginChanged(origin);
				OnMeasurementPositionChanged(position);

				m_MeasurementOrigin = origin;
				m_MeasurementPosition = position;

				base.DoStatusMonitoring();
			}
			catch
			{
			}

		}
		#endregion

		#region Dispose
		protected override void Dispose(bool disposing)
		{
			try
			{
				// do basic cleanup
				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				{
					Trace.WriteLine("Dispose", "MTBCtrlAxis");
					Trace.Indent();
				}

				// switch axes and joystick back on
				SetOnOffCmd(MTBOnOff.ON);
				SetJoystickCmd(MTBOnOff.ON);
			}
			finally
			{
				// do basic cleanup
				base.Dispose(disposing);

				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
					Trace.Unindent();
			}
		}
		#endregion

	}
}
