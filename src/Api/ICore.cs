/*
 * Interfaces of the core of the hardware model: identity, shared access (locking, monitoring,
 * busy state), the root, devices, components, light path nodes and changers. Each interface
 * declares the public members its class adds to the class it derives from; members that use
 * types of the server itself are not part of the API.
 */
using System;
using System.Threading;
using System.Xml;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// Identity of a shared object, read from its configuration node (MTBCtrlIdent).
	/// </summary>
	public interface IMTBIdent
	{
		void Init();

		bool InitFromHardware();

		bool FinishInitialization();

		/// <summary>
		/// Writes a trace line for a configuration mismatch (only with verbose tracing).
		/// </summary>
		void TraceConfigChanged(string val, string got, string want);

		/// <summary>
		/// The configuration node of the object as XML text.
		/// </summary>
		string GetConfiguration();

		/// <summary>
		/// Display name.
		/// </summary>
		string Name
		{
			get;
		}

		/// <summary>
		/// True when the configuration differs from the one the object was built from.
		/// </summary>
		bool ConfigurationHasChanged
		{
			get;
			set;
		}

		/// <summary>
		/// Unique name, the single point of access.
		/// </summary>
		string UniqueName
		{
			get;
		}
	}

	/// <summary>
	/// Shared access to an object: one client may lock it, any number may monitor it
	/// (MTBCtrlBase).
	/// </summary>
	public interface IMTBBase : IMTBIdent
	{
		event MTBBaseErrorHandler MTBErrorEvent;

		event MTBBaseLockingChangedHandler MTBLockingChangedEvent;

		event MTBBaseMonitoringChangedHandler MTBMonitoringChangedEvent;

		event MTBBaseBusyChangedHandler MTBBusyChangedEvent;

		string LockerClientID
		{
			get;
			set;
		}

		/// <summary>
		/// Releases the lock and the monitoring of a client that goes away.
		/// </summary>
		void DisposeClient(string clientID);

		bool RegisterClientMonitoring(string clientID);

		bool UnregisterClientMonitoring(string clientID);

		void OnMTBError(int code, string msg);

		void OnMTBLockingChanged(bool started);

		void OnMTBBusyChanged(bool busy);

		/// <summary>
		/// True while at least one client monitors.
		/// </summary>
		bool IsMonitoring
		{
			get;
		}

		bool IsMonitoringForClient(string clientID);

		/// <returns>false if the client monitors already</returns>
		bool StartMonitoring(string clientID);

		/// <returns>true when the last monitoring client left</returns>
		bool StopMonitoring(string clientID);

		/// <summary>
		/// True if locked for any client.
		/// </summary>
		bool IsLocked
		{
			get;
			set;
		}

		bool IsLockedForClient(string clientID);

		bool IsLockedForOtherClient(string clientID);

		/// <returns>false if the client holds the lock already</returns>
		bool Lock(string clientID);

		/// <returns>false if the client did not hold the lock</returns>
		bool Unlock(string clientID);

		/// <summary>
		/// Waits until the hardware is ready.
		/// </summary>
		/// <param name="timeout">in ms</param>
		bool WaitReady(int timeout);

		/// <summary>
		/// Busy state; false while nobody monitors.
		/// </summary>
		bool IsBusy
		{
			get;
		}
	}

	/// <summary>
	/// Root of the hardware model, holding the devices (MTBCtrlRoot).
	/// </summary>
	public interface IMTBRoot : IMTBBase
	{
		event MTBRootConfigChangedHandler MTBConfigChanged;

		bool Connect();

		bool Disconnect();

		/// <summary>
		/// Compares the new configuration node with the model and reports the changed components.
		/// </summary>
		void OnConfigChanged(XmlNode node);

		void RemoveDevice(int ix);

		int GetDeviceCount();

		IMTBDevice GetDevice(int n);

		/// <summary>
		/// The component with the given ID in any device, or null.
		/// </summary>
		IMTBComponent GetComponent(string ID);
	}

	/// <summary>
	/// A device (one controller on the bus) holding components (MTBCtrlDevice).
	/// </summary>
	public interface IMTBDevice : IMTBBase
	{
		bool Connect();

		bool Disconnect();

		int CanNodeAddress
		{
			get;
		}

		bool Simulated
		{
			get;
		}

		short CanProcID
		{
			get;
		}

		void StopMonitoringInternal(string monitorID);

		float ApplicationVersion
		{
			get;
		}

		void RemoveComponent(string compID);

		IMTBComponent GetComponent(string ID);

		int GetComponentCount();

		IMTBComponent GetComponent(int index);

		IMTBRoot GetRoot();

		string ServerName
		{
			get;
		}

		bool IsExternal
		{
			get;
		}

		/// <summary>
		/// Sends a message to the device and waits for the answer.
		/// </summary>
		bool SendRead(string message, out string answer);

		bool Send(string message);

		void DoMonitoring();

		string GetApplicationName();

		string GetApplicationVersion();

		string GetApplicationDate();

		string GetBIOSName();

		string GetBIOSVersion();

		string GetBIOSDate();

		string GetCPUType(bool subBus);

		string GetSerialNumber();
	}

	/// <summary>
	/// A component of a device (MTBCtrlComponent).
	/// </summary>
	public interface IMTBComponent : IMTBBase
	{
		string ID
		{
			get;
		}

		/// <summary>
		/// CAN ID, -1 if not defined.
		/// </summary>
		int CanID
		{
			get;
		}

		string ObservationPredID
		{
			get;
			set;
		}

		string ReflLightPredID
		{
			get;
			set;
		}

		string TransmLightPredID
		{
			get;
			set;
		}

		/// <summary>
		/// Takes the component out of all light paths.
		/// </summary>
		void RemoveLightPathNode();

		void OnPositionChanged(int position);

		void UpdatePosition(int position);

		void OnPositionSettled(int position);

		void UpdateSettled(int position);

		AutoResetEvent SettledEvent
		{
			get;
		}

		bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, object data);

		bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, short? procID, object data);

		bool SendReadMessage(short cmdClass, short cmdNr, short cmdSubNr, object data, out object answer);

		IMTBDevice GetDevice();

		/// <summary>
		/// Timeout of synchronous commands in ms.
		/// </summary>
		int SyncTimeout
		{
			get;
			set;
		}

		MTBMotorization Motorization
		{
			get;
		}

		IMTBLightPathNode ObservationPathNode
		{
			get;
		}

		IMTBLightPathNode ReflectedLightPathNode
		{
			get;
		}

		IMTBLightPathNode TransmittedLightPathNode
		{
			get;
		}

		/// <summary>
		/// The command modes the component supports for a function (e.g. "SetPosition").
		/// </summary>
		MTBCmdSetModes AvailableCmdSetModes(string functionName);

		void DoStatusMonitoring();

		void DoStatusByteMonitoring(int byteNr, int bitNr, bool isSet, bool wasSet);

		void DoPositionChangedMonitoring();

		void DoMotorMoveMonitoring();
	}

	/// <summary>
	/// Node of a light path: one predecessor and any number of successors (MTBLightPathNode).
	/// </summary>
	public interface IMTBLightPathNode : IMTBIdent
	{
		/// <summary>
		/// Unlinks the node, joining its successors to its predecessor.
		/// </summary>
		void Remove();

		/// <summary>
		/// The preceding component, or null.
		/// </summary>
		IMTBComponent Predecessor
		{
			get;
		}

		IMTBComponent[] Successors
		{
			get;
		}

		bool[] SuccessorIsInLight
		{
			get;
		}
	}

	/// <summary>
	/// Changer (turret, slider) with elements at positions 1..MaxPosition (MTBCtrlChanger).
	/// </summary>
	public interface IMTBChanger : IMTBComponent
	{
		event MTBChangerPositionChangedHandler MTBPositionChangedEvent;

		event MTBChangerTargetPositionChangedHandler MTBTargetPositionChangedEvent;

		event MTBChangerPositionSettledHandler MTBPositionSettledEvent;

		/// <summary>
		/// Raised before the elements change; the server waits for the handlers.
		/// </summary>
		event MTBChangerElementConfigurationChangedHandler MTBElementConfigurationChangedEvent;

		event MTBChangerElementConfigurationFinishedHandler MTBElementConfigurationFinishedEvent;

		void OnTargetPositionChanged(short targetPosition);

		void OnElementConfigurationChanged();

		void OnElementConfigurationFinished();

		short Position
		{
			get;
		}

		short MinPosition
		{
			get;
		}

		short MaxPosition
		{
			get;
		}

		int GetElementCount();

		/// <summary>
		/// The element at index n (0-based).
		/// </summary>
		IMTBChangerElement GetElement(int n);

		bool SetPosition(short position, MTBCmdSetModes mode, int timeout);

		bool SetPosition(short position, MTBCmdSetModes mode);

		bool SetPosition(string clientID, short position, MTBCmdSetModes mode, int timeout);

		bool SetPosition(string clientID, short position, MTBCmdSetModes mode);

		/// <summary>
		/// The unique name for a name, or the candidates separated by semicolons.
		/// </summary>
		string GetUniqueNameFromName(string name);
	}

	/// <summary>
	/// Element at one position of a changer (MTBCtrlChangerElement).
	/// </summary>
	public interface IMTBChangerElement : IMTBIdent
	{
		/// <summary>
		/// Position of the element in its changer.
		/// </summary>
		int Position
		{
			get;
		}

		/// <summary>
		/// Kind of the element, e.g. "MTBObjective".
		/// </summary>
		string ElementType
		{
			get;
		}
	}
}
