using System.IO;
using System.Windows.Forms;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

// The server keeps its state in statics (configuration directory, resource culture), so the tests
// run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MTB.Tests
{
	/// <summary>
	/// Writes the active configuration that the server reads, into the server's configuration
	/// directory.
	/// </summary>
	internal static class TestConfiguration
	{
		public static string Directory
		{
			get { return Application.CommonAppDataPath; }
		}

		/// <summary>
		/// Writes an active configuration whose single MTBConfiguration holds the given devices.
		/// </summary>
		public static void WriteDevices(string devicesXml)
		{
			File.WriteAllText(Path.Combine(Directory, "Active Configuration.xml"),
				"<?xml version='1.0' encoding='utf-8'?><MTBConfigurations>" +
				"<ActiveConfiguration>Test</ActiveConfiguration><MTBVersion>" +
				ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.CallingAssemblyVersion + "</MTBVersion>" +
				"<MTBConfiguration Name='Test'><Devices>" + devicesXml + "</Devices></MTBConfiguration></MTBConfigurations>");
		}

		/// <summary>
		/// Copies the components file shipped with the sample configuration into the directory.
		/// </summary>
		public static void InstallComponents()
		{
			File.Copy(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Configuration", "MTBComponents.xml"),
				Path.Combine(Directory, "MTBComponents.xml"), true);
		}

		/// <summary>
		/// Logs a client in and gets the root as a client does.
		/// </summary>
		public static IMTBRoot Start(MTBConnectionCenter center, out string id)
		{
			center.Login("en-US", out id);
			center.Init(id);
			return center.GetRoot(id);
		}

		/// <summary>
		/// A dummy device (no port) holding the given components.
		/// </summary>
		public static string DummyDevice(string componentsXml)
		{
			return "<Device Name='MTBDummyDevice' Class='MTBCtrlDevice' External='false' CanNode='' PortType='None' PortNo='0' PortBaudAddr='' RTSCTS='false'>" +
				"<SimulationMode>false</SimulationMode><Components>" + componentsXml + "</Components></Device>";
		}

		/// <summary>
		/// An objective element at the given slot.
		/// </summary>
		public static string Objective(int position, double magnification)
		{
			return string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"<Element Name='Objective{0}' Class='MTBCtrlObjective' Position='{0}'><Magnification>{1}</Magnification>" +
				"<Aperture>0.5</Aperture><Immersion></Immersion><Contrast></Contrast><WorkingDistance></WorkingDistance><Features></Features></Element>",
				position, magnification);
		}
	}
}
