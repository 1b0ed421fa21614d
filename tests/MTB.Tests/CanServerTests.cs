/*
 * Tests how a logged-in client borrows CAN server ports and monitors through IMTBConfiguration,
 * how the borrowed objects report errors and traffic as configuration events, and how releasing or
 * logging out ends the loans. The constructor writes a one-component device configuration, creates
 * a connection center and logs in one client, whose configuration every test uses. Each test
 * borrows by client ID and port name, connects the Port itself, and then checks which sends still
 * succeed.
 */
using System;
using System.Threading;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace MTB.Tests
{
	/// <summary>
	/// CAN server ports and monitors that a client borrows from the configuration.
	/// </summary>
	public class CanServerTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own center, client
		/// and configuration.
		/// </summary>
		private readonly MTBConnectionCenter m_Center;
		private readonly IMTBConfiguration m_Configuration;
		private readonly string m_ClientID;

		public CanServerTests()
		{
			// Written before the center is created, so the device configuration is in place when
			// the center starts.
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice("<Component Name='MTBObject' Class='MTBCtrlObject' MTBId='MTBObject'/>"));
			m_Center = new MTBConnectionCenter();
			m_Center.Login("en-US", out m_ClientID);
			m_Configuration = m_Center.GetConfiguration(m_ClientID);
		}

		public void Dispose()
		{
			m_Center.Dispose();
		}

		/// <summary>
		/// Casts the borrowed object to Port and connects it over USB port 1 with baud 0 and -1 for
		/// parity and stop bits, so the tests can send on it.
		/// </summary>
		private static Port Connected(object port)
		{
			((Port)port).Connect(CZCom_PortType.eCZCom_PortType_USB, 1, 0, false, "", -1, (CZCom_Parity)(-1), (CZCom_Stopbits)(-1));
			return (Port)port;
		}

		[Fact]
		public void BorrowedPortAndMonitorForwardTheirEvents()
		{
			// Six signals, one for each of the six handlers below; Wait succeeds only after six
			// signals have come.
			CountdownEvent events = new CountdownEvent(6);
			string error = null, ascii = null;
			short pid = 0, messagePid = 0;
			m_Configuration.CanSrvErrorEvent += delegate(int number, short id, string text) { error = number + " " + id; events.Signal(); };
			m_Configuration.CanSrvErrorNumberEvent += delegate(int number, short id) { events.Signal(); };
			m_Configuration.CanSrvErrorDescriptionEvent += delegate(short id, string text) { events.Signal(); };
			m_Configuration.MonitorPIDEvent += delegate(short id) { pid = id; events.Signal(); };
			m_Configuration.MonitorASCIIEvent += delegate(int mode, short portNbr, int number, string text) { ascii = portNbr + " " + number; events.Signal(); };
			m_Configuration.MonitorMessageEvent += delegate(int mode, short portNbr, string time, int type, short dest, short source,
				short cmdClass, short cmd, short sub, short id, object data) { messagePid = id; events.Signal(); };

			Port port = Connected(m_Configuration.GetCanServer(m_ClientID, "A"));
			// Borrowing the same name a second time gives back the same Port object.
			Assert.Same(port, m_Configuration.GetCanServer(m_ClientID, "A"));
			m_Configuration.GetCanServerMonitor(m_ClientID, "A");

			short procID = port.GetProcID();
			// Proc ID 99 is not the port's own, so Send fails, and the error events are expected
			// to carry InvalidProcID and ID 99.
			Assert.False(port.Send("x", 99));
			Assert.True(port.SendMessage(CZCom_MessageType.MsgStdCan29Command, 1, 2, 3, 4, 5, procID, null));
			// The events may come on other threads, so the test waits up to five seconds before it
			// reads the captured values.
			Assert.True(events.Wait(5000));
			Assert.Equal((int)CZCom_Error.eCZCom_Error_InvalidProcID + " 99", error);
			Assert.Equal(procID, pid);
			Assert.Equal(procID, messagePid);
			// The ASCII monitor event carries port number 1 and the same InvalidProcID number.
			Assert.Equal("1 " + (int)CZCom_Error.eCZCom_Error_InvalidProcID, ascii);
			m_Center.Logout(m_ClientID);
		}

		[Fact]
		public void ReleasedLoansCloseButPortZeroStays()
		{
			Port port0 = Connected(m_Configuration.GetCanServer(m_ClientID, "0"));
			Port port1 = Connected(m_Configuration.GetCanServer(m_ClientID, "1"));
			Port port2 = Connected(m_Configuration.GetCanServer(m_ClientID, "2"));
			m_Configuration.GetCanServerMonitor(m_ClientID, "0");
			MonitorClass monitor = (MonitorClass)m_Configuration.GetCanServerMonitor(m_ClientID, "1");
			int reports = 0;
			// Counts the PID reports of monitor 1 only.
			monitor.PID += delegate(short id) { reports++; };
			short procID = port1.GetProcID();

			// Port 0 is released like port 1, yet the checks below expect it to keep sending.
			m_Configuration.ReleaseCanServer(m_ClientID, "0");
			m_Configuration.ReleaseCanServer(m_ClientID, "1");
			m_Configuration.ReleaseCanServerMonitor(m_ClientID, "1");
			Assert.True(port0.Send("x", port0.GetProcID()));
			// Port 1 no longer accepts the proc ID it had before its release.
			Assert.False(port1.Send("x", procID));
			// The count stays at one after port 1 and its monitor have both been released.
			Assert.Equal(1, reports);
			// Borrowing port 1 again gives a new Port object, not the released one.
			Assert.NotSame(port1, m_Configuration.GetCanServer(m_ClientID, "1"));

			// Logging out releases the rest.
			procID = port2.GetProcID();
			// Logout ends the loan of port 2, while port 0 still sends afterwards.
			m_Center.Logout(m_ClientID);
			Assert.False(port2.Send("x", procID));
			Assert.True(port0.Send("x", port0.GetProcID()));
		}

		[Fact]
		public void UnknownClientBorrowsNothing()
		{
			// Each of the four calls names a client that never logged in and must throw
			// E_INVALIDARG.
			foreach (Action call in new Action[] {
				delegate { m_Configuration.GetCanServer("unknown", "0"); },
				delegate { m_Configuration.GetCanServerMonitor("unknown", "0"); },
				delegate { m_Configuration.ReleaseCanServer("unknown", "0"); },
				delegate { m_Configuration.ReleaseCanServerMonitor("unknown", "0"); } })
			{
				MTBException e = Assert.Throws<MTBException>(call);
				Assert.Equal((int)MTBExceptionCode.E_INVALIDARG, e.ErrorCode);
			}
			m_Center.Logout(m_ClientID);
		}
	}
}
