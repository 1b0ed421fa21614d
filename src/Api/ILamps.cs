/*
 * Interfaces of the lamps, the incubation sensor, the microscope manager with its key functions,
 * the focus stabilizer and the beam combiner. Getters read the hardware when the component is not
 * monitored; methods with a clientID act for the client holding the lock, the others fail while
 * the component is locked.
 */
using System;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// Halogen / LED lamp whose intensity is the continual position (MTBCtrlLamp).
	/// </summary>
	public interface IMTBLamp : IMTBContinual
	{
		/// <summary>
		/// On/off state as stored by the server (no command is sent).
		/// </summary>
		MTBOnOff OnOff
		{
			get;
			set;
		}

		/// <summary>
		/// 3200K mode as stored by the server (no command is sent); stays Off without 3200K
		/// support.
		/// </summary>
		MTBOnOff _3200K
		{
			get;
			set;
		}

		/// <summary>
		/// Remote mode as stored by the server (no command is sent).
		/// </summary>
		MTBOnOff Remote
		{
			get;
			set;
		}

		/// <summary>
		/// True when the lamp has a 3200K mode.
		/// </summary>
		bool Has3200K
		{
			get;
		}

		/// <summary>
		/// True when the lamp can be switched on and off.
		/// </summary>
		bool HasOnOff
		{
			get;
		}

		/// <summary>
		/// True when the lamp has a remote mode.
		/// </summary>
		bool HasRemote
		{
			get;
		}

		bool Set3200K(MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

		bool Set3200K(MTBOnOff onOff, MTBCmdSetModes mode);

		bool Set3200K(string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

		bool Set3200K(string clientID, MTBOnOff onOff, MTBCmdSetModes mode);

		MTBOnOff Get3200K();

		bool SetOnOff(MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

		bool SetOnOff(MTBOnOff onOff, MTBCmdSetModes mode);

		bool SetOnOff(string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout);

		bool SetOnOff(string clientID, MTBOnOff onOff, MTBCmdSetModes mode);

		MTBOnOff GetOnOff();

		bool SetRemote(MTBOnOff onOff);

		bool SetRemote(string clientID, MTBOnOff onOff);

		MTBOnOff GetRemote();

		/// <summary>
		/// Light path the lamp lights.
		/// </summary>
		MTBLightPathLocations LightPathLocation
		{
			get;
		}

		/// <summary>
		/// True when this lamp is the active one of its light path.
		/// </summary>
		bool IsActive
		{
			get;
			set;
		}

		// Hooks the driver and the monitoring call: the Forced ones raise the event always, the
		// others only when the state differs from the stored one.

		void On3200KChangedForced(MTBOnOff onOff);

		void On3200KChanged(MTBOnOff onOff);

		void OnOnOffChangedForced(MTBOnOff onOff);

		void OnOnOffChanged(MTBOnOff onOff);

		void OnRemoteChangedForced(MTBOnOff onOff);

		void OnRemoteChanged(MTBOnOff onOff);

		void OnActiveChanged(bool active);

		event MTBLamp3200KChangedHandler MTB3200KChangedEvent;

		event MTBLampOnOffChangedHandler MTBOnOffChangedEvent;

		event MTBLampRemoteChangedHandler MTBRemoteChangedEvent;

		event MTBLampActiveChangedHandler MTBActiveChangedEvent;
	}

	/// <summary>
	/// Fluorescence lamp with intensity levels (MTBCtrlFluorescenceLamp).
	/// </summary>
	public interface IMTBFluorescenceLamp : IMTBContinual
	{
		/// <summary>
		/// Number of intensity levels.
		/// </summary>
		int GetLevelCount();

		bool SetLevelPosition(string clientID, double position, string unit, int level, MTBCmdSetModes mode);

		bool SetLevelPosition(string clientID, double position, string unit, int level, MTBCmdSetModes mode, int timeout);

		bool SetLevelPosition(double position, string unit, int level, MTBCmdSetModes mode);

		bool SetLevelPosition(double position, string unit, int level, MTBCmdSetModes mode, int timeout);

		/// <summary>
		/// Intensity (or aperture position) of level in unit.
		/// </summary>
		double GetLevelPosition(string unit, int level);

		bool SetLevel(string clientID, int level, MTBCmdSetModes mode);

		bool SetLevel(string clientID, int level, MTBCmdSetModes mode, int timeout);

		bool SetLevel(int level, MTBCmdSetModes mode);

		bool SetLevel(int level, MTBCmdSetModes mode, int timeout);

		/// <summary>
		/// Current intensity level.
		/// </summary>
		int GetLevel();

		/// <summary>
		/// Operating hours of the lamp.
		/// </summary>
		int GetLampHours();

		/// <summary>
		/// True while the lamp is warming up.
		/// </summary>
		bool IsWarmingUp();

		// Hooks the driver and the monitoring call.

		void OnFluorescenceLampLevelChanged(int level);

		void OnFluorescenceLampLevelPositionChanged(int position, int level);

		void OnFluorescenceLampWarmingUpChanged(bool isWarmingUp);

		event MTBFluorescenceLampLevelChangedHandler MTBLevelChangedEvent;

		event MTBFluorescenceLampLevelPositionChangedHandler MTBLevelPositionChangedEvent;

		event MTBFluorescenceLampWarmingUpChangedHandler MTBWarmingUpChangedEvent;
	}

	/// <summary>
	/// Incubation sensor (MTBCtrlIncubationSensor).
	/// </summary>
	public interface IMTBIncubationSensor : IMTBContinual
	{
		/// <summary>
		/// Sensor availability as stored by the server (setting it raises no event).
		/// </summary>
		bool SensorAvailable
		{
			get;
			set;
		}

		/// <summary>
		/// True when the sensor is available (read from the hardware when not monitored).
		/// </summary>
		bool SensorIsAvailable
		{
			get;
		}

		/// <summary>
		/// Raises MTBSensorAvailableChangedEvent when availability differs from the stored one
		/// (hook of the driver and the monitoring).
		/// </summary>
		void OnSensorAvailableChanged(bool available);

		event MTBIncubationSensorAvailableChangedHandler MTBSensorAvailableChangedEvent;
	}

	/// <summary>
	/// Programmable keys of the microscope (MTBCtrlMicroscopeManager, handed out by
	/// IMTBMicroscopeManager.KeyFunctions).
	/// </summary>
	public interface IMTBKeyFunctions
	{
		/// <summary>
		/// Number of programmable keys.
		/// </summary>
		int KeyCount
		{
			get;
		}

		/// <summary>
		/// True when the keys can be labelled.
		/// </summary>
		bool HasKeyLabeling
		{
			get;
		}

		void SetKeyLabel(int keyIndex, string label);

		/// <summary>
		/// Label of key keyIndex (empty without labelling or for an index past the key count).
		/// </summary>
		string GetKeyLabel(int keyIndex);

		/// <summary>
		/// Raised when a key is pressed.
		/// </summary>
		event MTBKeyFunctionsExecuteHandler MTBKeyFunctionsExecuteEvent;

		/// <summary>
		/// Raised when the label of a key changes.
		/// </summary>
		event MTBKeyFunctionsLabelChangedHandler MTBKeyFunctionsLabelChangedEvent;
	}

	/// <summary>
	/// Microscope-wide settings: parfocal correction, light and contrast manager, dazzle
	/// protection, condenser focusing, current feed, load/work coupling (MTBCtrlMicroscopeManager).
	/// </summary>
	public interface IMTBMicroscopeManager : IMTBComponent
	{
		bool HasParfocalCorrection
		{
			get;
		}

		MTBOnOff ParfocalCorrection
		{
			get;
			set;
		}

		/// <summary>
		/// Light manager modes the microscope offers.
		/// </summary>
		MTBLightManagerModes LightManagerModes
		{
			get;
		}

		MTBLightManagerModes LightManagerMode
		{
			get;
			set;
		}

		bool HasLightManagerTemporaryOnOff
		{
			get;
		}

		MTBOnOff LightManagerTemporaryOnOff
		{
			get;
			set;
		}

		bool HasDazzleProtection
		{
			get;
		}

		MTBOnOff DazzleProtectionOnOff
		{
			get;
			set;
		}

		/// <summary>
		/// Contrast manager modes the microscope offers.
		/// </summary>
		MTBContrastManagerModes ContrastManagerModes
		{
			get;
		}

		MTBContrastManagerModes ContrastManagerMode
		{
			get;
			set;
		}

		/// <summary>
		/// Contrast methods the microscope offers.
		/// </summary>
		MTBContrastManagerContrastMethods ContrastManagerContrastMethods
		{
			get;
		}

		MTBContrastManagerContrastMethods ContrastManagerContrastMethod
		{
			get;
			set;
		}

		/// <summary>
		/// The programmable keys; null when the microscope has none.
		/// </summary>
		IMTBKeyFunctions KeyFunctions
		{
			get;
		}

		bool HasCondenserFocusing
		{
			get;
		}

		MTBOnOff CondenserFocusingOnOff
		{
			get;
			set;
		}

		bool HasCurrentFeedOnOff
		{
			get;
		}

		MTBOnOff CurrentFeedOnOff
		{
			get;
			set;
		}

		bool HasLoadWorkCouplingOnOff
		{
			get;
		}

		MTBOnOff LoadWorkCouplingOnOff
		{
			get;
			set;
		}

		event MTBParfocalCorrectionChangedHandler MTBParfocalCorrectionChangedEvent;

		event MTBLightManagerModeChangedHandler MTBLightManagerModeChangedEvent;

		event MTBLightManagerTemporaryOnOffChangedHandler MTBLightManagerTemporaryOnOffChangedEvent;

		event MTBDazzleProtectionOnOffChangedHandler MTBDazzleProtectionOnOffChangedEvent;

		event MTBContrastManagerContrastMethodsChangedHandler MTBContrastManagerContrastMethodsChangedEvent;

		event MTBContrastManagerContrastMethodChangedHandler MTBContrastManagerContrastMethodChangedEvent;

		event MTBContrastManagerModeChangedHandler MTBContrastManagerModeChangedEvent;

		event MTBCondenserFocusingOnOffChangedHandler MTBCondenserFocusingOnOffChangedEvent;

		event MTBCurrentFeedOnOffChangedHandler MTBCurrentFeedOnOffChangedEvent;

		event MTBLoadWorkCouplingOnOffChangedHandler MTBLoadWorkCouplingOnOffChangedEvent;
	}

	/// <summary>
	/// Focus stabilizer (MTBCtrlFocusStabilizer).
	/// </summary>
	public interface IMTBFocusStabilizer : IMTBComponent
	{
		/// <summary>
		/// Switches periodic stabilizing on or off with the current period.
		/// </summary>
		bool StabilizePeriodically(MTBOnOff onOff);

		/// <summary>
		/// Switches periodic stabilizing on or off with the given period.
		/// </summary>
		bool StabilizePeriodically(MTBOnOff onOff, uint period);

		/// <summary>
		/// State of periodic stabilizing and the reason of its last change.
		/// </summary>
		MTBOnOff GetStabilizePeriodicallyOnOff(out MTBFocusStabilizerPeriodicallyOnOffChangedReason reason);

		/// <summary>
		/// Period of periodic stabilizing.
		/// </summary>
		uint Period
		{
			get;
			set;
		}

		bool StabilizeNow(MTBCmdSetModes mode);

		bool StabilizeNow(MTBCmdSetModes mode, int timeout);

		bool InitOnCurrentFocusPosition(MTBCmdSetModes mode);

		bool InitOnCurrentFocusPosition(MTBCmdSetModes mode, int timeout);

		bool InitOnCurrentFocusPosition(string clientID, MTBCmdSetModes mode);

		bool InitOnCurrentFocusPosition(string clientID, MTBCmdSetModes mode, int timeout);

		bool InitOnCurrentFocusPosition(out byte[] data);

		bool InitOnCurrentFocusPosition(out byte[] data, int timeout);

		bool InitOnCurrentFocusPosition(string clientID, out byte[] data);

		bool InitOnCurrentFocusPosition(string clientID, out byte[] data, int timeout);

		bool InitWithStabilizingData(byte[] data, MTBCmdSetModes mode);

		bool InitWithStabilizingData(byte[] data, MTBCmdSetModes mode, int timeout);

		bool InitWithStabilizingData(string clientID, byte[] data, MTBCmdSetModes mode);

		bool InitWithStabilizingData(string clientID, byte[] data, MTBCmdSetModes mode, int timeout);

		byte[] GetStabilizerData(MTBFocusStabilizerDataType type);

		/// <summary>
		/// Deviation from the stabilized focus position in unit.
		/// </summary>
		double GetDeviation(string unit);

		bool SetExclusiveMode(MTBOnOff onOff);

		bool SetExclusiveMode(string clientID, MTBOnOff onOff);

		MTBOnOff GetExclusiveModeOnOff();

		// Hooks the driver and the monitoring call.

		void OnMTBPeriodicallyOnOffChanged(MTBOnOff onOff, MTBFocusStabilizerPeriodicallyOnOffChangedReason reason);

		void OnMTBPeriodChanged(uint period);

		void OnMTBDataChanged(byte[] data, MTBFocusStabilizerDataType type);

		event MTBFocusStabilizerPeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;

		event MTBFocusStabilizerPeriodChangedHandler MTBPeriodChangedEvent;

		event MTBFocusStabilizerDataChangedHandler MTBDataChangedEvent;

		event MTBFocusStabilizerExclusiveModeChangedHandler MTBExclusiveModeChangedEvent;

		event MTBFocusStabilizerDeviationChangedHandler MTBDeviationChangedEvent;
	}

	/// <summary>
	/// Beam combiner (MTBCtrlBeamCombiner).
	/// </summary>
	public interface IMTBBeamCombiner : IMTBComponent
	{
		/// <summary>
		/// Wavelength the beam combiner supports (0 when it is not present).
		/// </summary>
		short Wavelength
		{
			get;
		}
	}
}
