/*
 * Tests the configuration files that a client reads and writes through IMTBConfiguration: the
 * active configuration with comments removed and includes expanded, the error codes of a faulty
 * active configuration, the components and user components files, numbered backups of written
 * components files and the lookup of a components node. The constructor writes a device
 * configuration and installs the components files before it creates the center. Dispose logs out,
 * disposes the center and deletes the files the tests may have written, so every test starts from
 * the installed files.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace MTB.Tests
{
	/// <summary>
	/// The configuration files a client reads and writes through IMTBConfiguration.
	/// </summary>
	public class ConfigurationTests : IDisposable
	{
		private readonly MTBConnectionCenter m_Center;
		private readonly IMTBConfiguration m_Configuration;
		private readonly string m_ClientID;

		public ConfigurationTests()
		{
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice("<Component Name='MTBObject' Class='MTBCtrlObject' MTBId='MTBObject'/>"));
			// Puts in place the components files that the component tests below read.
			TestConfiguration.InstallComponents();
			m_Center = new MTBConnectionCenter();
			m_Center.Login("en-US", out m_ClientID);
			m_Configuration = m_Center.GetConfiguration(m_ClientID);
		}

		public void Dispose()
		{
			m_Center.Logout(m_ClientID);
			m_Center.Dispose();
			// Mine.xml* also matches the numbered backups Mine.xml.001 and up; a pattern that
			// matches nothing deletes nothing.
			foreach (string pattern in new[] { "MTBComponents.xml", "UserComponents.xml", "Included.xml", "Mine.xml*" })
				foreach (string file in Directory.GetFiles(TestConfiguration.Directory, pattern))
					File.Delete(file);
		}

		/// <summary>
		/// Path of a file in the test configuration directory.
		/// </summary>
		private static string InDirectory(string name)
		{
			return Path.Combine(TestConfiguration.Directory, name);
		}

		[Fact]
		public void ActiveConfigurationIsReadWithoutCommentsAndWithIncludes()
		{
			// The active configuration is expected to begin with the Test configuration and its
			// dummy device.
			Assert.StartsWith("<MTBConfiguration Name=\"Test\"><Devices><Device Name=\"MTBDummyDevice\"", m_Configuration.ReadActiveConfiguration());

			// The include pulls in the Device child of this file's Devices element.
			File.WriteAllText(InDirectory("Included.xml"), "<Devices>\n  <Device Name='Included'/>\n</Devices>\n");
			string active = File.ReadAllText(InDirectory("Active Configuration.xml"));
			// Adds a comment, an include of Included.xml and an optional include of a file that
			// does not exist; the test expects the optional include to cause no error.
			m_Configuration.WriteConfiguration(active.Replace("<Devices>", "<Devices><!-- a comment -->" +
				"<MTBInclude File='Included.xml' Parent='Devices/*'/><MTBInclude File='Missing\\Devices.xml' Parent='Devices/*' Optional='true'/>"));
			// ReadConfiguration gives the file with the comment and both include elements gone and
			// the included device, still in its single quotes, placed in front of the dummy
			// device.
			string configuration = m_Configuration.ReadConfiguration();
			Assert.DoesNotContain("comment", configuration);
			Assert.DoesNotContain("MTBInclude", configuration);
			Assert.Contains("<Devices><Device Name='Included'/><Device Name=\"MTBDummyDevice\"", configuration);
			// The model reads the same file with the include expanded.
			Assert.Contains("<Device Name=\"Included\" />", m_Configuration.ReadActiveConfiguration());
		}

		[Fact]
		public void FaultyActiveConfigurationsEndInTheirOwnErrors()
		{
			string path = InDirectory("Active Configuration.xml");
			string active = File.ReadAllText(path);
			string version = "<MTBVersion>" + MTBConnectionCenter.CallingAssemblyVersion + "</MTBVersion>";

			// An empty ActiveConfiguration name is expected to give E_NOACTIVECONFIGURATION.
			File.WriteAllText(path, active.Replace("<ActiveConfiguration>Test<", "<ActiveConfiguration><"));
			MTBException e = Assert.Throws<MTBException>(() => m_Configuration.ReadActiveConfiguration());
			Assert.Equal((int)MTBExceptionCode.E_NOACTIVECONFIGURATION, e.ErrorCode);

			// A name that no configuration in the file has is expected to give E_XMLNODENOTFOUND.
			File.WriteAllText(path, active.Replace("<ActiveConfiguration>Test<", "<ActiveConfiguration>Other<"));
			e = Assert.Throws<MTBException>(() => m_Configuration.ReadActiveConfiguration());
			Assert.Equal((int)MTBExceptionCode.E_XMLNODENOTFOUND, e.ErrorCode);

			// Without the MTBVersion element the file counts as old and gives E_OLDCONFIGURATION.
			File.WriteAllText(path, active.Replace(version, ""));
			e = Assert.Throws<MTBException>(() => m_Configuration.ReadActiveConfiguration());
			Assert.Equal((int)MTBExceptionCode.E_OLDCONFIGURATION, e.ErrorCode);

			// The start hands an outdated configuration on as it is.
			File.WriteAllText(path, active.Replace(version, "<MTBVersion>0.9</MTBVersion>"));
			// Building the root passes the same E_OLDCONFIGURATION on, where version 0.9 is
			// expected to give that code.
			e = Assert.Throws<MTBException>(() => m_Center.GetRoot(m_ClientID));
			Assert.Equal((int)MTBExceptionCode.E_OLDCONFIGURATION, e.ErrorCode);
		}

		[Fact]
		public void ComponentsFilesAreReadAndUserComponentsWritten()
		{
			// The components file comes back with its XML declaration and without comments.
			string components = m_Configuration.ReadComponents();
			Assert.StartsWith("<?xml", components);
			Assert.Contains("<Node Type=\"Objective\" AutoConfigID=\"420150\"", components);
			Assert.DoesNotContain("<!--", components);

			Assert.Contains("<UserComponents Name='UserComponents'>", m_Configuration.ReadUserComponents());
			// The written user components come back re-serialized, with the attribute in double
			// quotes.
			m_Configuration.WriteUserComponents("<UserComponents Name='Mine'><Nodes/></UserComponents>");
			Assert.Contains("<UserComponents Name=\"Mine\">", m_Configuration.ReadUserComponents());

			// The installed file has version 1; a missing file gives 0 and does not throw.
			Assert.Equal(1, m_Configuration.GetComponentsFileVersion("MTBComponents.xml"));
			Assert.Equal(0, m_Configuration.GetComponentsFileVersion("Missing.xml"));
			// 0x0A01 has the single alternative 0x0A02; an ID with no entry gives null, not an
			// empty array.
			Assert.Equal(new[] { 0x0A02 }, m_Configuration.GetAlternativeUSBProductIDs(0x0A01));
			Assert.Null(m_Configuration.GetAlternativeUSBProductIDs(0x0B01));
		}

		[Fact]
		public void ComponentsFileIsWrittenWithNumberedBackups()
		{
			// Three writes to one file: each later write keeps the content before it as the next
			// numbered backup, so version 2 ends in .001, version 3 in .002, and version 4 is
			// current.
			m_Configuration.WriteComponentsFile("<MTBComponents><FileVersion>2</FileVersion></MTBComponents>", "Mine.xml");
			m_Configuration.WriteComponentsFile("<MTBComponents><FileVersion>3</FileVersion></MTBComponents>", "Mine.xml");
			m_Configuration.WriteComponentsFile("<MTBComponents><FileVersion>4</FileVersion></MTBComponents>", "Mine.xml");
			Assert.Contains("<FileVersion>4</FileVersion>", m_Configuration.ReadComponentsFile("Mine.xml"));
			Assert.Contains("<FileVersion>2</FileVersion>", File.ReadAllText(InDirectory("Mine.xml.001")));
			Assert.Contains("<FileVersion>3</FileVersion>", File.ReadAllText(InDirectory("Mine.xml.002")));

			// A failed write puts the file back.
			MTBException e = Assert.Throws<MTBException>(() => m_Configuration.WriteComponentsFile("<MTBComponents>", "Mine.xml"));
			Assert.Equal((int)MTBExceptionCode.E_SAVEFAILED, e.ErrorCode);
			Assert.Equal(4, m_Configuration.GetComponentsFileVersion("Mine.xml"));
			Assert.False(File.Exists(InDirectory("Mine.xml.003")));

			// A name that leads out of the directory is refused with ArgumentException, both for
			// reading and for writing.
			Assert.Throws<ArgumentException>(() => m_Configuration.ReadComponentsFile("../Mine.xml"));
			Assert.Throws<ArgumentException>(() => m_Configuration.WriteComponentsFile("<MTBComponents/>", "../Mine.xml"));
		}

		[Fact]
		public void ComponentsNodeIsFoundByTypeAndIDOrCompatibleIDOrName()
		{
			// With null for the file, the node is looked up in the installed components by type
			// and ID.
			XmlNode node = m_Configuration.ReadXMLComponentsNode(null, "Objective", "420150");
			Assert.Equal("Objective10x", node.Attributes["Name"].Value);
			// 420151 is compatible with 420150 (resource table).
			node = m_Configuration.ReadXMLComponentsNode(null, "Objective", "420151");
			Assert.Equal("Objective10x", node.Attributes["Name"].Value);
			// 420152 has no node and no compatibility entry, and 420150 under the type Changer
			// matches nothing.
			Assert.Null(m_Configuration.ReadXMLComponentsNode(null, "Objective", "420152"));
			Assert.Null(m_Configuration.ReadXMLComponentsNode(null, "Changer", "420150"));

			// The two-argument form finds the node by a name text instead of by type and ID.
			node = m_Configuration.ReadXMLComponentsNode(null, "Plan 40x/0.75");
			Assert.Equal("Objective40x", node.Attributes["Name"].Value);
			Assert.Null(m_Configuration.ReadXMLComponentsNode(null, "Plan 63x"));
			// A components file that does not exist gives null, not an exception.
			Assert.Null(m_Configuration.ReadXMLComponentsNode(InDirectory("Missing.xml"), "Plan 40x/0.75"));
		}
	}
}
