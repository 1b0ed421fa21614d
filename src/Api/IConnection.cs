/*
 * The entry point of the server (IMTBConnection, served by MTBConnectionCenter) and what it hands
 * out besides the root: the configuration, utilities, the monitor and the firmware settings.
 * A client logs in, gets its client ID and passes that ID to the other calls.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// Login and access to the hardware model (MTBConnectionCenter).
	/// </summary>
	public interface IMTBConnection
	{
		/// <summary>
		/// Raised when the hardware model can be (re)connected.
		/// </summary>
		event MTBConnectionPossibleHandler MTBConnectionPossibleEvent;

		/// <summary>
		/// Raised with the names of the components dropped because the configuration did not
		/// match the hardware.
		/// </summary>
		event MTBConfigMismatchHandler MTBConfigMismatchEvent;

		void OnMTBConnectionPossible();

		void OnMTBConfigMismatch(Array componentNames);

		/// <summary>
		/// Logs a client in; the first client's culture sets the server's culture.
		/// </summary>
		void Login(string culture, out string ID);

		void Logout(string ID);

		/// <summary>
		/// Starts building the hardware model in the background.
		/// </summary>
		void Init(string ID);

		/// <summary>
		/// The root of the hardware model (built now if Init was not called).
		/// </summary>
		IMTBRoot GetRoot(string ID);

		void Close();

		/// <summary>
		/// The configuration, or null for an unknown client.
		/// </summary>
		IMTBConfiguration GetConfiguration(string ID);

		IMTBFwSettings GetFwSettings(string ID);

		IMTBUtil GetUtil(string ID);

		IMTBMonitor GetMTBMonitor(string ID);

		string ID
		{
			get;
		}

		/// <summary>
		/// File version of the server.
		/// </summary>
		string MTBVersion
		{
			get;
		}

		/// <summary>
		/// The assemblies in the server's directory with their versions, one per line.
		/// </summary>
		string AvailableAssemblies
		{
			get;
		}

		/// <summary>
		/// The assemblies loaded by the server, one per line.
		/// </summary>
		string LoadedAssemblies
		{
			get;
		}
	}

	/// <summary>
	/// Heartbeat of the clients (MTBConnectionCenter): a client that does not answer with its ID
	/// is logged out.
	/// </summary>
	public interface IMTBClientHeartbeat
	{
		event MTBClientHeartbeatHandler MTBClientHeartbeat;
	}

	/// <summary>
	/// The configuration files of the server and the CAN server events (MTBConfiguration).
	/// </summary>
	public interface IMTBConfiguration
	{
		event MTBConfigChangedEventHandler ConfigChangedEvent;

		event MTBMonitorASCIIEventHandler MonitorASCIIEvent;

		event MTBMonitorMessageEventHandler MonitorMessageEvent;

		event MTBMonitorPIDEventHandler MonitorPIDEvent;

		event MTBMonitorRawDataEventHandler MonitorRawDataEvent;

		event MTBCanSrvReceivedCharEventHandler CanSrvReceivedCharEvent;

		event MTBCanSrvReceivedEventHandler CanSrvReceivedEvent;

		event MTBCanSrvReceivedSyncEventHandler CanSrvReceivedSyncEvent;

		event MTBCanSrvReceivedCANMessageEventHandler CanSrvReceivedCANMessageEvent;

		event MTBCanSrvReceivedCANMessageEventHandler CanSrvReceivedCANMessageSyncEvent;

		event MTBCanSrvErrorNumberEventHandler CanSrvErrorNumberEvent;

		event MTBCanSrvErrorDescriptionEventHandler CanSrvErrorDescriptionEvent;

		event MTBCanSrvErrorEventHandler CanSrvErrorEvent;

		bool IsInitialized
		{
			get;
		}

		bool DisposeMTB();

		void DisposeClient(string clientID);

		void OnConfigChanged();

		/// <summary>
		/// The Configuration/Element node of the components file entry with the given type and
		/// auto configuration ID (or a compatible one), or null.
		/// </summary>
		XmlNode ReadXMLComponentsNode(string configFileName, string type, string autoConfigID);

		/// <summary>
		/// The Configuration/Element node of the components file entry with the given name, or null.
		/// </summary>
		XmlNode ReadXMLComponentsNode(string configFileName, string name);

		XmlNode ReadActiveConfigurationNode();

		string ReadActiveConfiguration();

		string ReadConfiguration();

		void WriteConfiguration(string configuration);

		string ReadComponents();

		string ReadUserComponents();

		void WriteUserComponents(string components);

		/// <summary>
		/// Applies a changed active configuration and notifies the clients.
		/// </summary>
		void ConfigChanged();

		/// <summary>
		/// Lends the client a CAN server port (CZCANSRVLib.Port) under its ID and an instance ID;
		/// its events come through the CanSrv* events.
		/// </summary>
		object GetCanServer(string clientID, string instanceID);

		/// <summary>
		/// Lends the client a CAN server monitor (CZCANSRVLib.Monitor); its reports come through the
		/// Monitor* events.
		/// </summary>
		object GetCanServerMonitor(string clientID, string instanceID);

		void ReleaseCanServer(string clientID, string instanceID);

		void ReleaseCanServerMonitor(string clientID, string instanceID);

		string ReadComponentsFile(string filename);

		void WriteComponentsFile(string contents, string filename);

		int GetComponentsFileVersion(string filename);

		/// <summary>
		/// The USB product IDs that may stand in for the given one, or null.
		/// </summary>
		int[] GetAlternativeUSBProductIDs(int originalProductID);
	}

	/// <summary>
	/// Utilities of the server (MTBUtil).
	/// </summary>
	public interface IMTBUtil
	{
	}

	/// <summary>
	/// Monitor of the server (MTBMonitor).
	/// </summary>
	public interface IMTBMonitor
	{
	}

	/// <summary>
	/// Firmware settings.
	/// </summary>
	public interface IMTBFwSettings
	{
	}
}
