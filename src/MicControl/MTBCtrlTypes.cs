/*
 * Types shared by the devices, components and monitoring threads of the hardware model.
 */
namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Busy state of a component.
	/// </summary>
	[System.Flags]
	public enum BusyState
	{
		NotBusy = 0,
		BusyForced = 1
	}

	/// <summary>
	/// Priority of a monitoring thread; High and HighPriority name the same priority.
	/// </summary>
	public enum MTBMonitoringPriorities
	{
		Normal = 0,
		High = 1,
		HighPriority = High
	}

	/// <summary>
	/// Called by a monitoring thread on each round.
	/// </summary>
	public delegate void MTBMonitoringDelegate();

	/// <summary>
	/// Called when a monitored status bit changes.
	/// </summary>
	public delegate void MTBStatusMonitoringDelegate(int byteNr, int bitNr, bool isSet, bool wasSet);

	/// <summary>
	/// Called when a requested process ID expires.
	/// </summary>
	public delegate void ProcessIDTimeoutFunc();
}
