/*
 * Event handler types of the API. Each takes the arguments the server raises the event with.
 * Tables of values are Hashtables from unit name to value in that unit.
 */
using System;
using System.Collections;

namespace ZENLELIO.MTB.Api
{
	#region Connection and configuration

	/// <summary>The hardware model can be (re)connected.</summary>
	public delegate void MTBConnectionPossibleHandler();

	/// <summary>The configuration did not match the hardware; the names of the components dropped.</summary>
	public delegate void MTBConfigMismatchHandler(string[] componentNames);

	/// <summary>Heartbeat: the client answers with its client ID.</summary>
	public delegate void MTBClientHeartbeatHandler(out string clientID);

	/// <summary>The configuration was changed.</summary>
	public delegate void MTBConfigChangedEventHandler();

	/// <summary>The configuration of the root changed; the IDs of the changed components.</summary>
	public delegate void MTBRootConfigChangedHandler(string[] componentIDs);

	#endregion

	#region CAN server and monitor
	// The CAN server's enumerations (CZCom_MonitorMode, CZCom_Error, CZCom_MessageType) are passed
	// as their int values, so clients need no reference to the CAN server library.

	public delegate void MTBMonitorASCIIEventHandler(int monitorMode, short portNbr, int errorStateNbr, string text);

	/// <summary>
	/// Handler of IMTBConfiguration.MonitorMessageEvent: one bus message split into its address and
	/// command fields, with the payload typed as object so any data shape passes through.
	/// </summary>
	public delegate void MTBMonitorMessageEventHandler(int monitorMode, short portNbr, string time,
		int messageType, short destAddr, short sourceAddr, short cmdClass, short cmdNbr, short cmdSubNbr,
		short pid, object data);

	public delegate void MTBMonitorPIDEventHandler(short pidNumber);

	/// <summary>
	/// Handler of IMTBConfiguration.MonitorRawDataEvent; it has the same port and time arguments as
	/// the message handler above, but the data is not split into fields.
	/// </summary>
	public delegate void MTBMonitorRawDataEventHandler(int monitorMode, short portNbr, string time, object data);

	/// <summary>
	/// Handler of IMTBConfiguration.CanSrvErrorEvent, which carries both the number and the text;
	/// the two handlers below carry each part alone for CanSrvErrorDescriptionEvent and
	/// CanSrvErrorNumberEvent.
	/// </summary>
	public delegate void MTBCanSrvErrorEventHandler(int errorNbr, short pid, string error);

	public delegate void MTBCanSrvErrorDescriptionEventHandler(short pid, string error);

	public delegate void MTBCanSrvErrorNumberEventHandler(int errorNbr, short pid);

	/// <summary>
	/// Shared by two events of IMTBConfiguration, CanSrvReceivedCANMessageEvent and
	/// CanSrvReceivedCANMessageSyncEvent, so one method can subscribe to both.
	/// </summary>
	public delegate void MTBCanSrvReceivedCANMessageEventHandler(int messageType, short destAddr, short sourceAddr,
		short cmdClass, short cmdNbr, short subNr, short pid, object data);

	/// <summary>
	/// Handler of IMTBConfiguration.CanSrvReceivedSyncEvent; data comes before pid here, the
	/// reverse of the error handlers.
	/// </summary>
	public delegate void MTBCanSrvReceivedSyncEventHandler(object data, short pid);

	public delegate void MTBCanSrvReceivedEventHandler(object data);

	public delegate void MTBCanSrvReceivedCharEventHandler(short c);

	#endregion

	#region Base

	public delegate void MTBBaseErrorHandler(int code, string message);

	public delegate void MTBBaseMonitoringChangedHandler(bool started, string clientID);

	public delegate void MTBBaseLockingChangedHandler(bool locked);

	public delegate void MTBBaseBusyChangedHandler(bool busy);

	#endregion

	#region Changer

	public delegate void MTBChangerPositionChangedHandler(short position);

	public delegate void MTBChangerTargetPositionChangedHandler(short targetPosition);

	public delegate void MTBChangerPositionSettledHandler(short position);

	/// <summary>The elements of a changer are about to change (raised synchronously).</summary>
	public delegate void MTBChangerElementConfigurationChangedHandler();

	/// <summary>
	/// Neither this handler nor the changed one above takes arguments, so a subscriber must read
	/// the new elements from the changer itself.
	/// </summary>
	public delegate void MTBChangerElementConfigurationFinishedHandler();

	#endregion

	#region Ports

	/// <summary>
	/// Handler of IMTBMagnificationPort.MTBTotalMagnificationChangedEvent. The value is the product
	/// of the magnifications along the observation path up to the port; for example, a 10x
	/// objective and a 1.6x port give 16.
	/// </summary>
	public delegate void MTBPortTotalMagnificationChangedHandler(double totalMagnification);

	/// <summary>
	/// Handler of IMTBEyepiece.MTBTotalFieldOfViewChangedEvent: the field of view divided by the
	/// total magnification, so 20 / 16 gives 1.25.
	/// </summary>
	public delegate void MTBPortTotalFieldOfViewChangedHandler(double totalFieldOfView);

	public delegate void MTBPortDepthOfFieldChangedHandler(double depthOfField);

	public delegate void MTBCameraAdapterCameraIDChangedHandler(string cameraID);

	#endregion

	#region Continual, move, axis

	/// <summary>
	/// Handler of IMTBContinual.MTBPositionChangedEvent. The table has the shape GetScaledPositions
	/// returns: one entry per configured unit, with the unit name as key and a double as value,
	/// instead of the raw AD value.
	/// </summary>
	public delegate void MTBContinualPositionChangedHandler(Hashtable positions);

	public delegate void MTBContinualTargetPositionChangedHandler(Hashtable targetPositions);

	public delegate void MTBContinualPositionSettledHandler(Hashtable positions);

	/// <summary>
	/// Handler of IMTBContinual.MTBHWLimitReachedEvent; reached is false when the limit switch is
	/// left again.
	/// </summary>
	public delegate void MTBContinualHWLimitReachedHandler(bool reached, MTBLimits limit);

	/// <summary>
	/// Carries no speed, so a subscriber that needs the value must ask the move component for it.
	/// </summary>
	public delegate void MTBMoveSpeedSettledHandler();

	public delegate void MTBAxisOnOffChangedHandler(MTBOnOff onOff);

	public delegate void MTBAxisLoadWorkChangedHandler(MTBLoadWorkPosition loadWork);

	public delegate void MTBAxisSWLimitReachedHandler(bool reached, MTBLimits limit);

	/// <summary>
	/// upper selects which software limit changed; the table gives that limit in every unit, while
	/// the OnSWLimitChanged hook takes it as a raw int.
	/// </summary>
	public delegate void MTBAxisSWLimitChangedHandler(bool upper, Hashtable limits);

	public delegate void MTBAxisSWLimitEnabledHandler(bool upper, bool enabled);

	public delegate void MTBAxisCalibrationChangedHandler(MTBCalibrationModes mode);

	/// <summary>
	/// The raw origin passed to IMTBAxis.OnMeasurementOriginChanged reaches subscribers as a table
	/// with one value per unit.
	/// </summary>
	public delegate void MTBAxisMeasurementOriginChangedHandler(Hashtable origins);

	public delegate void MTBAxisMeasurementPositionChangedHandler(Hashtable positions);

	/// <summary>
	/// Handler of IMTBContinualSpeed.MTBContinualSpeedChangedEvent; the table is shaped like the
	/// result of GetScaledContinualSpeeds, and the two handlers below follow the same pattern for
	/// start speed and acceleration.
	/// </summary>
	public delegate void MTBContinualSpeedChangedHandler(Hashtable speeds);

	public delegate void MTBContinualSpeedStartSpeedChangedHandler(Hashtable startSpeeds);

	public delegate void MTBContinualSpeedAccelerationChangedHandler(Hashtable accelerations);

	/// <summary>
	/// ON means closed loop and OFF means open loop, as in IMTBAxis.ClosedLoop.
	/// </summary>
	public delegate void MTBClosedLoopChangedHandler(MTBOnOff onOff);

	/// <summary>
	/// Handler of IMTBCoupledZoom.MTBZoomCouplingChangedEvent; OnZoomCouplingChanged raises that
	/// event only when the state differs from the stored one.
	/// </summary>
	public delegate void MTBCoupledZoomCouplingChangedHandler(MTBOnOff coupled);

	#endregion

	#region Lamps

	public delegate void MTBLamp3200KChangedHandler(MTBOnOff onOff);

	public delegate void MTBLampOnOffChangedHandler(MTBOnOff onOff);

	public delegate void MTBLampRemoteChangedHandler(MTBOnOff onOff);

	public delegate void MTBLampActiveChangedHandler(bool active);

	public delegate void MTBFluorescenceLampLevelChangedHandler(int level);

	/// <summary>
	/// Carries a position table in every unit together with the level.
	/// </summary>
	public delegate void MTBFluorescenceLampLevelPositionChangedHandler(Hashtable positions, int level);

	public delegate void MTBFluorescenceLampWarmingUpChangedHandler(bool warmingUp);

	#endregion

	#region Focus stabilizer

	public delegate void MTBFocusStabilizerPeriodicallyOnOffChangedHandler(MTBOnOff onOff,
		MTBFocusStabilizerPeriodicallyOnOffChangedReason reason);

	public delegate void MTBFocusStabilizerPeriodChangedHandler(uint period);

	/// <summary>
	/// type tells which kind of block the bytes in data hold.
	/// </summary>
	public delegate void MTBFocusStabilizerDataChangedHandler(byte[] data, MTBFocusStabilizerDataType type);

	public delegate void MTBFocusStabilizerExclusiveModeChangedHandler(MTBOnOff mode);

	public delegate void MTBFocusStabilizerDeviationChangedHandler(Hashtable deviations);

	#endregion

	#region Microscope manager and key functions

	public delegate void MTBParfocalCorrectionChangedHandler(MTBOnOff onOff);

	public delegate void MTBLightManagerModeChangedHandler(MTBLightManagerModes mode);

	public delegate void MTBLightManagerTemporaryOnOffChangedHandler(MTBOnOff onOff);

	public delegate void MTBDazzleProtectionOnOffChangedHandler(MTBOnOff onOff);

	public delegate void MTBContrastManagerModeChangedHandler(MTBContrastManagerModes mode);

	/// <summary>
	/// Carries a flag set of the available contrast methods; the handler below carries only the
	/// current method.
	/// </summary>
	public delegate void MTBContrastManagerContrastMethodsChangedHandler(MTBContrastManagerContrastMethods methods);

	public delegate void MTBContrastManagerContrastMethodChangedHandler(MTBContrastManagerContrastMethods method);

	public delegate void MTBCondenserFocusingOnOffChangedHandler(MTBOnOff onOff);

	public delegate void MTBCurrentFeedOnOffChangedHandler(MTBOnOff onOff);

	public delegate void MTBLoadWorkCouplingOnOffChangedHandler(MTBOnOff onOff);

	public delegate void MTBKeyFunctionsExecuteHandler(int keyIndex);

	/// <summary>
	/// The keyIndex argument is the same one the execute handler above receives.
	/// </summary>
	public delegate void MTBKeyFunctionsLabelChangedHandler(int keyIndex, string label);

	#endregion

	#region Incubation

	public delegate void MTBIncubationSensorAvailableChangedHandler(bool available);

	#endregion
}
