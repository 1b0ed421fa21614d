/*
 * The server's start: publishes MTBConnectionCenter on a TCP remoting channel bound to 127.0.0.1
 * and runs until stopped (Ctrl+C / SIGINT or SIGTERM). A sample configuration is installed into the
 * configuration directory when none is there.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Windows.Forms;
using Mono.Unix;
using Mono.Unix.Native;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.Server
{
	internal static class Program
	{
		private static int Main()
		{
			int port = int.Parse(ConfigurationManager.AppSettings["RemotingPort"]);

			InstallConfiguration();

			BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
			serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
			IDictionary properties = new Hashtable();
			properties["port"] = port;
			properties["bindTo"] = "127.0.0.1";
			ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);

			MTBConnectionCenter connectionCenter = new MTBConnectionCenter();
			RemotingServices.Marshal(connectionCenter, "MTBConnectionCenter");

			UnixSignal[] stopSignals = new UnixSignal[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };

			Console.WriteLine("MTB server listening on tcp://127.0.0.1:{0}/MTBConnectionCenter", port);
			UnixSignal.WaitAny(stopSignals);

			MTBConnectionCenter.ShutDownMTB();
			Console.WriteLine("MTB server stopped");
			return 0;
		}

		/// <summary>
		/// Copies the sample configuration files that the configuration directory lacks.
		/// </summary>
		private static void InstallConfiguration()
		{
			string sampleDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration");
			foreach (string sample in Directory.GetFiles(sampleDirectory, "*.xml"))
			{
				string target = Path.Combine(Application.CommonAppDataPath, Path.GetFileName(sample));
				if (!File.Exists(target))
				{
					File.Copy(sample, target);
					Console.WriteLine("installed " + target);
				}
			}
		}
	}
}
