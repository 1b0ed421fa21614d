/*
 * Enumerations shared by the server and its remote clients. Only the members the server code
 * uses are declared. Types whose values are read from the configuration with Enum.Parse take the
 * member names as they appear in the XML (parsing ignores case); MTBMotorization is read as a
 * number, so its values are fixed here.
 */
using System;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// How a command is carried out. A combination of flags; a component reports the flags a
	/// command supports through AvailableCmdSetModes.
	/// </summary>
	[Flags]
	public enum MTBCmdSetModes
	{
		/// <summary>Wait until the hardware reports the command as settled.</summary>
		Synchron = 0x01,
		/// <summary>Same as Synchron.</summary>
		Synchronous = Synchron,
		/// <summary>Return at once; the result is reported through events.</summary>
		Async = 0x02,
		/// <summary>Same as Async.</summary>
		mtbAsync = Async,
		/// <summary>Block further commands to the component while this one runs.</summary>
		mtbBlock = 0x04,
		/// <summary>Do not store the new value in the device.</summary>
		DONOTSAVE = 0x08,
		/// <summary>The value is relative to the current one.</summary>
		RELATIVE = 0x10,
		/// <summary>Wait until a long running command (calibration, load/work) is complete.</summary>
		WAIT_FOR_COMPLETE = 0x20
	}

	/// <summary>
	/// A switch state. Read from the configuration by name (case is ignored).
	/// </summary>
	public enum MTBOnOff
	{
		Off = 0,
		On = 1,
		OFF = Off,
		ON = On
	}

	/// <summary>
	/// How a component is driven. Read from the configuration as a number: 0 none, 1 manual (the
	/// value is taken over and settled at once), 2 motorized over the bus, 3 motorized without
	/// position monitoring, 4 switch only (no continuous position).
	/// </summary>
	public enum MTBMotorization
	{
		None = 0,
		mtbManual = 1,
		mtbAutomatic = 2,
		mtbAutomaticWithoutMonitoring = 3,
		/// <summary>Value register of a continual component: set and settled at once (as mtbManual).</summary>
		REG = mtbManual,
		/// <summary>Continual component that can only be switched.</summary>
		BOOL = 4,
		/// <summary>Continual component moved by CAN29 commands (motorized).</summary>
		CAN29 = mtbAutomatic,
		/// <summary>Motorized move (as mtbAutomatic).</summary>
		kMotMotorized = mtbAutomatic
	}

	/// <summary>
	/// Limits of a continual component: software limits (TOP, BOTTOM) and hardware limit switches
	/// (MINUSLIMIT, PLUSLIMIT).
	/// </summary>
	[Flags]
	public enum MTBLimits
	{
		NONE = 0,
		TOP = 0x01,
		BOTTOM = 0x02,
		MINUSLIMIT = 0x04,
		PLUSLIMIT = 0x08
	}

	/// <summary>
	/// Load or work position of an axis.
	/// </summary>
	public enum MTBLoadWorkPosition
	{
		NONE = 0
	}

	/// <summary>
	/// Calibration modes of an axis (0: the axis cannot calibrate itself).
	/// </summary>
	[Flags]
	public enum MTBCalibrationModes
	{
	}

	/// <summary>
	/// Direction of the coordinate system of an axis.
	/// </summary>
	public enum MTBDirection
	{
		POSITIVE = 1
	}

	/// <summary>
	/// Trigger modes of an axis. Read from the configuration as a comma separated list of names.
	/// </summary>
	[Flags]
	public enum MTBAxisTriggerMode
	{
		NONE = 0
	}

	/// <summary>
	/// Place in the light path. Read from the configuration by name (case is ignored).
	/// </summary>
	public enum MTBLightPathLocations
	{
		Transmit = 0,
		Eyepiece = 1
	}

	/// <summary>
	/// Observation mode of a changer position. Read from the configuration by name.
	/// </summary>
	public enum MTBObservationMode
	{
		WideField = 0
	}

	/// <summary>
	/// Contrast method of an objective. Read from the configuration by name.
	/// </summary>
	public enum MTBContrastTypes
	{
		TransmittedUnknown = 0
	}

	/// <summary>
	/// Immersion of an objective. Read from the configuration by name.
	/// </summary>
	public enum MTBObjectiveImmersionTypes
	{
		Unknown = 0
	}

	/// <summary>
	/// Features of an objective. Read from the configuration as a comma separated list of names.
	/// </summary>
	[Flags]
	public enum MTBObjectiveFeatures
	{
		Nothing = 0
	}

	/// <summary>
	/// Light manager modes. LightManagerModes holds the available ones (read from the configuration
	/// as a comma separated list of names), LightManagerMode the current one.
	/// </summary>
	[Flags]
	public enum MTBLightManagerModes
	{
		Normal = 0x01
	}

	/// <summary>
	/// Contrast manager modes: the available ones (ContrastManagerModes) and the current one.
	/// </summary>
	[Flags]
	public enum MTBContrastManagerModes
	{
		Motorized = 0x01
	}

	/// <summary>
	/// Contrast methods of the contrast manager: the available ones (ContrastManagerContrastMethods)
	/// and the current one.
	/// </summary>
	[Flags]
	public enum MTBContrastManagerContrastMethods
	{
		/// <summary>Bright field.</summary>
		BF = 0x01
	}

	/// <summary>
	/// Why periodic stabilizing of a focus stabilizer was switched on or off.
	/// </summary>
	public enum MTBFocusStabilizerPeriodicallyOnOffChangedReason
	{
	}

	/// <summary>
	/// Kind of the data block a focus stabilizer reads or reports.
	/// </summary>
	public enum MTBFocusStabilizerDataType
	{
	}
}
