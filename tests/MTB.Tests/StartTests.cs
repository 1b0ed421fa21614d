/*
 * Finds run-server.sh by walking up from the test's base directory and starts it with bash. It
 * reads the server's output until the listening line gives the URL. It then registers a TCP
 * remoting channel and uses a proxy to log in, init, get the root and read the changer's name.
 * Finally it stops the server with SIGINT and checks its last output and its exit.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Xunit;
using ZENLELIO.MTB.Api;

namespace MTB.Tests
{
	/// <summary>
	/// The host started as the README starts it, driven by a remoting client.
	/// </summary>
	public class StartTests
	{
		[Fact]
		public void RemoteClientLogsInAndReadsAComponent()
		{
			string directory = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(directory, "run-server.sh")))
				directory = Path.GetDirectoryName(directory.TrimEnd('/'));
			ProcessStartInfo start = new ProcessStartInfo("bash", "run-server.sh");
			start.WorkingDirectory = directory;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using (Process server = Process.Start(start))
			{
				try
				{
					string line;
					// Reading stops at the listening line or at end of output. Null means the
					// server ended before it listened.
					do
						line = server.StandardOutput.ReadLine();
					while (line != null && !line.StartsWith("MTB server listening on "));
					Assert.NotNull(line);
					string url = line.Substring("MTB server listening on ".Length);

					BinaryServerFormatterSinkProvider serverSinks = new BinaryServerFormatterSinkProvider();
					// The client channel also receives calls from the server, and the Full filter
					// level lets those calls carry object references.
					serverSinks.TypeFilterLevel = TypeFilterLevel.Full;
					IDictionary properties = new Hashtable();
					properties["name"] = "StartTestsClient";
					// Port 0 lets the system pick a free port.
					properties["port"] = 0;
					TcpChannel channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverSinks);
					ChannelServices.RegisterChannel(channel, false);
					try
					{
						IMTBConnection connection = (IMTBConnection)Activator.GetObject(typeof(IMTBConnection), url);
						string id;
						connection.Login("en-US", out id);
						connection.Init(id);
						IMTBRoot root = connection.GetRoot(id);
						IMTBComponent changer = root.GetComponent("MTBObjectiveChanger");
						Assert.Equal("Objective Changer", changer.Name);
						connection.Logout(id);
					}
					finally
					{
						// Unregistering frees the channel name for later registrations in the same
						// process.
						ChannelServices.UnregisterChannel(channel);
					}
				}
				finally
				{
					// SIGINT (Ctrl+C) stops the host, which shuts the model down.
					Process.Start("kill", "-INT " + server.Id).WaitForExit();
				}
				// After SIGINT, the only output left should be the stop line.
				Assert.Equal("MTB server stopped", server.StandardOutput.ReadToEnd().Trim());
				Assert.True(server.WaitForExit(10000));
			}
		}
	}
}
