/*
 * STAND-IN for the CAN server, the driver program that connects the host to the microscope bus
 * (not rebuilt here). This file holds its types: the enums, the event delegate types and the
 * interfaces Port and Monitor. PortClass.cs and MonitorClass.cs hold the classes behind them.
 * Only what the server code uses is declared, written from its call sites:
 *  - CZCom_PortType, CZCom_Parity, CZCom_Stopbits: the names MTBCtrlDevice.InitFromXML uses.
 *    The device keeps parity and stop bits as int and uses -1 for "not configured"; such a value
 *    (not a member of the enum) means "the port's default" to Connect.
 *  - CZCom_MessageType: the two command types MTBCtrlComponent.SendMessage sends.
 *  - CZCom_Error, CZCom_MonitorMode: only the values the stand-in itself reports.
 *  - The delegate types have the parameter lists of the handlers in MTBConfiguration.cs
 *    (CanPort*, Monitor*) and MTBCtrlDevice.cs (OnCanMessageReceived(Sync), OnCanError).
 */
using System;

namespace CZCANSRVLib
{
    /// <summary>How a Port reaches the bus. None: no port at all (the dummy device).</summary>
    public enum CZCom_PortType
    {
        eCZCom_PortType_None = 0,
        eCZCom_PortType_RS232 = 1,
        eCZCom_PortType_USB = 2,
        eCZCom_PortType_USB_HID = 3,
        eCZCom_PortType_Ethernet = 4
    }

    /// <summary>Parity of a serial (RS232) port.</summary>
    public enum CZCom_Parity
    {
        eCZCom_PARITY_NONE = 0,
        eCZCom_PARITY_ODD = 1,
        eCZCom_PARITY_EVEN = 2,
        eCZCom_PARITY_MARK = 3,
        eCZCom_PARITY_SPACE = 4
    }

    /// <summary>Stop bits of a serial (RS232) port.</summary>
    public enum CZCom_Stopbits
    {
        eCZCom_ONE_STOPBIT = 0,
        eCZCom_ONEPOINTFIVE_STOPBIT = 1,
        eCZCom_TWO_STOPBIT = 2
    }

    /// <summary>Framing of a message on the bus.</summary>
    public enum CZCom_MessageType
    {
        MsgStdCan11Command = 0,
        MsgStdCan29Command = 1
    }

    /// <summary>Error numbers the server reports.</summary>
    public enum CZCom_Error
    {
        /// <summary>No error (used for ordinary traffic shown by a Monitor).</summary>
        eCZCom_Error_None = 0,
        /// <summary>A message carried a process ID that its port has not handed out.</summary>
        eCZCom_Error_InvalidProcID = 1
    }

    /// <summary>Direction of the traffic a Monitor reports.</summary>
    public enum CZCom_MonitorMode
    {
        /// <summary>Sent from the host to the bus.</summary>
        eCZCom_MonitorMode_Send = 0,
        /// <summary>Received from the bus (the stand-in has no bus, so it never reports this).</summary>
        eCZCom_MonitorMode_Receive = 1
    }

    #region Port event delegates

    /// <summary>An error on a port: error number, process ID concerned, description.</summary>
    public delegate void PortErrorEventHandler(CZCom_Error errorNbr, short procID, string error);

    /// <summary>An error on a port: process ID concerned and description.</summary>
    public delegate void PortErrorDescriptionEventHandler(short procID, string error);

    /// <summary>An error on a port: error number and process ID concerned.</summary>
    public delegate void PortErrorNumberEventHandler(CZCom_Error errorNbr, short procID);

    /// <summary>A CAN message received for one of the port's process IDs.</summary>
    public delegate void PortReceivedCANMessageEventHandler(CZCom_MessageType msgType,
        short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr,
        short procID, object data);

    /// <summary>A received message (raw data) for a process ID, raised synchronously.</summary>
    public delegate void PortReceivedSyncEventHandler(object data, short procID);

    /// <summary>A received message (raw data).</summary>
    public delegate void PortReceivedEventHandler(object data);

    /// <summary>A received character.</summary>
    public delegate void PortReceivedCharEventHandler(short c);

    #endregion

    #region Monitor event delegates

    /// <summary>Text traffic (or an error) seen on a port.</summary>
    public delegate void MonitorASCIIEventHandler(CZCom_MonitorMode monMode, short portNbr,
        CZCom_Error errorStateNbr, string text);

    /// <summary>A CAN message seen on a port.</summary>
    public delegate void MonitorMessageEventHandler(CZCom_MonitorMode monMode, short portNbr,
        string time, CZCom_MessageType msgType, short destAddr, short sourceAddr,
        short cmdClass, short cmdNbr, short cmdSubNbr, short procID, object data);

    /// <summary>A process ID handed out by a port.</summary>
    public delegate void MonitorPIDEventHandler(short pidNumber);

    /// <summary>Raw bytes seen on a port.</summary>
    public delegate void MonitorRawDataEventHandler(CZCom_MonitorMode monMode, short portNbr,
        string time, object data);

    #endregion

    /// <summary>
    /// A connection of the host to the bus. Created with new PortClass(); see PortClass for what
    /// the stand-in does.
    /// </summary>
    public interface Port
    {
        /// <summary>Opens the port with the given settings (see PortClass.Connect).</summary>
        void Connect(CZCom_PortType portType, int portNo, int baud, bool rtsCts, string addr,
            int dataBits, CZCom_Parity parity, CZCom_Stopbits stopBits);

        /// <summary>Closes the port; callers pass 0.</summary>
        void Disconnect(int reserved);

        /// <summary>Hands out a process ID not in use on this port; 0 when none is left.</summary>
        short GetProcID();

        /// <summary>Takes back a process ID handed out by GetProcID.</summary>
        void ReleaseProcID(short procID);

        /// <summary>Sends a text message; true when it was sent.</summary>
        bool Send(string message, short procID);

        /// <summary>Sends a command message to a node; true when it was sent.</summary>
        bool SendMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, short procID, object data);

        /// <summary>Sends a command message to a subbus address behind a node; true when sent.</summary>
        bool SendMessageSubbus(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short subbusAddr, short cmdClass, short cmdNr, short cmdSubNr, short procID, object data);

        /// <summary>Sends a CAN29 request and waits for the answer; true when one came.</summary>
        bool SendReadCan29Msg(short destAddr, short sourceAddr, short cmdClass, short cmdNr,
            short cmdSubNr, object data, out object answer, short procID, int timeout);

        /// <summary>Sends a CAN29 request to a subbus address and waits for the answer; true when one came.</summary>
        bool SendReadCan29MsgSubbus(short subbusAddr, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, object data, out object answer,
            short procID, int timeout);

        /// <summary>Sends a CAN11 text query and waits for the answer; true when one came.</summary>
        bool SendReadCan11Msg(short destAddr, short sourceAddr, string query, out string answer,
            short procID);

        /// <summary>Sends a CAN11 text query to a subbus address and waits for the answer; true when one came.</summary>
        bool SendReadCan11MsgSubbus(short destAddr, short sourceAddr, short subbusAddr,
            string query, out string answer, short procID);

        event PortErrorEventHandler Error;
        event PortErrorDescriptionEventHandler ErrorDescription;
        event PortErrorNumberEventHandler ErrorNumber;
        event PortReceivedCANMessageEventHandler ReceivedCANMessage;
        event PortReceivedCANMessageEventHandler ReceivedCANMessageSync;
        event PortReceivedSyncEventHandler ReceivedSync;
        event PortReceivedEventHandler Received;
        event PortReceivedCharEventHandler ReceivedChar;
    }

    /// <summary>
    /// A watcher of the server's traffic. Created with new MonitorClass(); see MonitorClass for
    /// what the stand-in reports.
    /// </summary>
    public interface Monitor
    {
        event MonitorASCIIEventHandler ASCII;
        event MonitorMessageEventHandler Message;
        event MonitorPIDEventHandler PID;
        event MonitorRawDataEventHandler RawData;
    }
}
