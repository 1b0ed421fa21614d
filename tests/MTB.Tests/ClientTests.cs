/*
 * Tests what MTBConnectionCenter does for clients besides the session: it logs out clients that do
 * not answer the heartbeat, takes the culture of display names from the first login, and reports
 * its version and assemblies. The heartbeat test needs ClientHeartbeatTime switched on, so it
 * builds a copy of the configuration file and runs the center in an application domain of its own.
 * The client there answers through a MarshalByRefObject; the other tests create a center in the
 * test's own domain.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.MicControl;

namespace MTB.Tests
{
	/// <summary>
	/// What MTBConnectionCenter does for its clients besides the session: heartbeat, culture of
	/// the display names and server information.
	/// </summary>
	public class ClientTests
	{
		/// <summary>
		/// Polls up to 100 times at 50 ms, about five seconds, until GetConfiguration gives null
		/// for the ID; the last check alone decides the result.
		/// </summary>
		private static bool LoggedOut(MTBConnectionCenter center, string id)
		{
			for (int i = 0; i < 100 && center.GetConfiguration(id) != null; i++)
				Thread.Sleep(50);
			return center.GetConfiguration(id) == null;
		}

		/// <summary>
		/// A client's answer to the heartbeat, reached from the server's application domain.
		/// </summary>
		private class Heartbeat : MarshalByRefObject
		{
			/// <summary>
			/// The client ID that Answer hands back; setting it to null makes every later call
			/// throw.
			/// </summary>
			public string ID;

			/// <summary>
			/// The server calls this from the other domain; it returns the ID through the out
			/// parameter, or throws while ID is null.
			/// </summary>
			public void Answer(out string id)
			{
				if (ID == null)
					throw new InvalidOperationException("gone");
				id = ID;
			}
		}

		[Fact]
		public void ClientsThatDoNotAnswerTheHeartbeatAreLoggedOut()
		{
			// The center reads ClientHeartbeatTime from the configuration file of its application
			// domain, so it runs in a domain of its own with the heartbeat switched on.
			string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Heartbeat.config");
			// Copies the test's configuration file and changes ClientHeartbeatTime from 0 to 200;
			// if that exact text is missing, Replace changes nothing and the heartbeat stays off.
			File.WriteAllText(file, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
				.Replace("\"ClientHeartbeatTime\" value=\"0\"", "\"ClientHeartbeatTime\" value=\"200\""));
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = file;
			AppDomain domain = AppDomain.CreateDomain("Heartbeat", null, setup);
			try
			{
				// The center is created inside the new domain, and the test reaches it through a
				// proxy.
				MTBConnectionCenter center = (MTBConnectionCenter)domain.CreateInstanceAndUnwrap(
					typeof(MTBConnectionCenter).Assembly.FullName, typeof(MTBConnectionCenter).FullName);
				string answering, silent;
				center.Login("en-US", out answering);
				center.Login("en-US", out silent);
				Heartbeat heartbeat = new Heartbeat();
				heartbeat.ID = answering;
				center.MTBClientHeartbeat += heartbeat.Answer;
				// The second client has no handler answering for it, so it must be logged out
				// while the answering client stays.
				Assert.True(LoggedOut(center, silent));
				Assert.NotNull(center.GetConfiguration(answering));

				// A handler that throws is dropped, and a client without answer goes.
				heartbeat.ID = null;
				// Now the handler throws, so the expected result is that the answering client is
				// logged out too.
				Assert.True(LoggedOut(center, answering));
				center.Dispose();
			}
			finally
			{
				// Unloads the domain and deletes the copy even when an assert has failed.
				AppDomain.Unload(domain);
				File.Delete(file);
			}
		}

		[Fact]
		public void DisplayNamesFollowTheCultureOfTheFirstLogin()
		{
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(
				"<Component Name='MTBObject' Class='MTBCtrlObject' MTBId='MTBObject'/>" +
				"<Component Name='MTBEyepiecePort' DisplayName='Eyepiece' DisplayName-de-DE='Okular' Class='MTBCtrlMagnificationPort' MTBId='MTBEyepiecePort'>" +
				"<ObsPredec>MTBObject</ObsPredec><Magnification>10</Magnification></Component>"));
			// Resets the culture held by MTBResource.Instance, so this test's first login is the
			// one that sets it.
			MTBResource.Instance.ResetCultureInfo();
			using (MTBConnectionCenter center = new MTBConnectionCenter())
			{
				string german, english;
				center.Login("de-DE", out german);
				center.Login("en-US", out english);
				IMTBRoot root = center.GetRoot(german);
				Assert.Equal("Okular", root.GetComponent("MTBEyepiecePort").Name);
				// MTBObject has no DisplayName attribute, and under the German root the test
				// expects the English name Specimen.
				Assert.Equal("Specimen", root.GetComponent("MTBObject").Name);
				center.Logout(german);
				center.Logout(english);

				// Both clients are logged out, so this English login is the first again and picks
				// the English name.
				center.Login("en-US", out english);
				Assert.Equal("Eyepiece", center.GetRoot(english).GetComponent("MTBEyepiecePort").Name);
				center.Logout(english);
			}
		}

		[Fact]
		public void ServerInformationNamesItsAssemblies()
		{
			using (MTBConnectionCenter center = new MTBConnectionCenter())
			{
				// MicControl.dll must be listed with the center's version, and the loaded list
				// must not end in a newline.
				Assert.Equal(MTBConnectionCenter.CallingAssemblyVersion, center.MTBVersion);
				Assert.Contains("MicControl.dll, Version=" + center.MTBVersion, center.AvailableAssemblies);
				Assert.Contains("MicControl, Version=", center.LoadedAssemblies);
				Assert.False(center.LoadedAssemblies.EndsWith("\n"));
			}
		}
	}
}
