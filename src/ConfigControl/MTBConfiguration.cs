using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Xml;
using System.Windows.Forms;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Schema;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.ConfigControl
{
	public partial class MTBConfiguration : MarshalByRefObject, IMTBConfiguration
	{
		private bool m_bIsInit;
		private MTBCtrlRoot m_MTBRoot;
		private MTBClientManager m_MTBClientMgr;
		private static string m_ConfigurationDirectory;
		private static string m_ActiveConfigurationPath;
		private List<List<int>> m_AlternativeUSBProductIDs;

		private string m_CanPort0ID = string.Empty;
		private Hashtable m_CanPorts = new Hashtable();
		private int m_CanPort0References;
		
		private string m_CanPortMonitor0ID = string.Empty;
		private Hashtable m_CanPortMonitors = new Hashtable();
		private int m_CanPortMonitor0References;

		public MTBConfiguration(MTBClientManager clientMgr)
		{
			m_MTBClientMgr = clientMgr;
		}
		
		/// <summary>
		/// Initialisation.
		/// </summary>
		public bool InitMTB(ref MTBCtrlRoot mtbRoot)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("InitMTB", "MTBConfiguration");				
			}
			
			// choose decimal separator
			System.Globalization.CultureInfo ci = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
			ci.NumberFormat.NumberGroupSeparator = ",";
			ci.NumberFormat.NumberDecimalSeparator = ".";
			Thread.CurrentThread.CurrentCulture = ci;			

			// init
			if (!m_bIsInit)
			{
				// Any root the caller passes in is disposed and replaced, so after a fresh
				// initialisation the caller's reference points to the new root.
				if (mtbRoot != null)
				{
					mtbRoot.Dispose();
					mtbRoot = null;
				}

				try 
				{
					// The order is fixed: the XML is read first, then the root is initialised,
					// connected, updated from the hardware and finalised. Each step builds on the
					// previous one.
					mtbRoot = new MTBCtrlRoot(this);
					XmlNode mtbConfiguration = ReadActiveConfigurationNode();
					mtbRoot.InitFromXML(mtbConfiguration, null);
					mtbRoot.Init();
					mtbRoot.Connect();
					mtbRoot.InitFromHardware();
					mtbRoot.FinishInitialization();
					// The root is stored only after every step has succeeded, so a failed start
					// leaves no partially connected root behind.
					m_MTBRoot = mtbRoot;
				}
				catch(Exception ex)
				{
					if (mtbRoot != null)
						mtbRoot.Dispose();
					mtbRoot = null;

					// rethrow if the active configuration is outdated
					if (ex is MTBException && ((MTBException)ex).ErrorCode == (int)MTBExceptionCode.E_OLDCONFIGURATION)
						throw ex;

					throw new MTBException(MTBResource.Instance.GetResString("errInitMTB"), MTBExceptionCode.E_INITFAILED, ex);
				}

				// Once this is set, later calls skip initialisation, return true and leave the
				// caller's mtbRoot as it was passed in.
				m_bIsInit = true;
			}
			return true;
		}

		/// <summary>
		/// Returns the init state.
		/// </summary>
		public bool IsInitialized
		{
			get{return m_bIsInit;}
		}

		/// <summary>
		/// Terminate.
		/// </summary>
		public bool DisposeMTB()
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("DisposeMTB", "MTBConfiguration");
				Trace.Indent();
			}
			
			if (m_MTBRoot != null)
			{
				m_MTBRoot.Dispose();
				m_MTBRoot = null;
			}
				
			m_bIsInit = false;

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.Unindent();
			}
			return true;
		}

		public void DisposeClient(string clientID)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("DisposeClient", "MTBConfiguration");
				Trace.Indent();
			}

			if (m_MTBRoot != null)
			{
				// The client's references in the root are released first, then its CAN port
				// connections.
				m_MTBRoot.DisposeClient(clientID);
			}

			// released all CAN servers for the given client
			DisposeCanPorts(clientID);
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.Unindent();
			}
		}

		/// <summary>
		/// Reads a xme file and returns a XmlDocument.
		/// </summary>
		private XmlDocument ReadXMLFile(string filename)
		{
			return ReadXMLFile(filename, true);
		}

		/// <summary>
		/// Reads a xme file and returns a XmlDocument.
		/// </summary>
		private XmlDocument ReadXMLFile(string filename, bool includeFiles)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("Start ReadXmlFile " + filename + ": " + DateTime.Now.ToLongTimeString(), "MTBConfiguration");
			}
			XmlReader reader = null;
			XmlDocument configFile = new XmlDocument();
			try {
				reader = XmlReader.Create(filename);

				configFile.Load(reader);
				if (includeFiles)
				{
					IncludeXMLFiles(configFile);
				}
			}
			catch (Exception ex)	// if the file could not be loaded
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFileLoad"), MTBExceptionCode.E_IOERROR, ex,
					new object[] {filename});
			}
			finally{
				if (reader != null)
				{
					reader.Close();
				}
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("  End ReadXmlFile " + filename + ": " + DateTime.Now.ToLongTimeString(), "MTBConfiguration");
			}
			return configFile;
		}

		private string ReadXMLFileString(string filename)
		{
			return ReadXMLFileString(filename, "");
		}

		/// <summary>
		/// This Method opens the given file and search for all includes within the file. 
		/// Everey match will replaced by the file content within the include.
		/// The modified content of the file will be returned. The given node
		/// simulates the structure of the XmlFile the MTBComponent- or MTBUserComponent-
		/// node should be given as:
		/// MTBComponents/MTBDevice
		/// This is important to avoid all errors caused by wrong data types.
		/// </summary>
		private string ReadXMLFileString(string filename, string parentNode)
		{
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("Start ReadXmlFileString " + filename + ": " + DateTime.Now.ToLongTimeString(), "MTBConfiguration");
			}
			StringBuilder fileContent = new StringBuilder("");
			string[] nodes = parentNode.Split(new char[]{'/'});
			int nCounter = 0;
			// With an empty parentNode the whole file is copied from the first line, and there is
			// no closing tag to stop at.
			bool bSearchParent = parentNode.Length > 0;
			string lastElem = "";
			bool bInParent = false;
			
			//reading file
			StreamReader r = new StreamReader(filename);
			try
			{
				string s;
				while ((s = r.ReadLine()) != null)
				{
					// cut all spaces and tabs at the beginning of the string
					s = s.TrimStart(new char[]{' ', '\t'});
					// remove all comments
					if (s.StartsWith("<!--"))
					{
						// Lines are skipped until one contains "-->", and that line is dropped
						// too. Only comments starting at the beginning of a trimmed line are
						// removed; a comment after other text on a line is kept.
						while (s != null && s.IndexOf("-->") == -1)
						{
							s = r.ReadLine();
						}
					}
					// search for given xml node
					else if (bSearchParent)
					{
						// match for the desired xml node followed by the next node
						if (s.StartsWith("<" + nodes[nCounter]))
						{
							// A match advances to the next segment of parentNode. Segments must
							// match in order, each on its own line start, before any content is
							// copied.
							nCounter++; // found next node to search

							// A "*" segment means everything inside the element just matched is
							// copied, up to its closing tag. Copying starts only after the segment
							// before "*" has been found.
							if (nodes[nCounter] == "*") // just go on
							{
								// one line node tag found, quit and return empty string
								if (s.EndsWith("/>"))
									break;
								lastElem = "</" + nodes[nCounter-1]; // store the closing tag as last element
								bSearchParent = false;
								bInParent = true;
							}
						}
					}
					else
					{
						// search for include
						if (s.StartsWith("<MTBInclude"))	// include found!!!!
						{
							// read filename to include
							int iValueStart = s.IndexOf("\"", s.IndexOf("File") + 1) + 1;
							int iValueEnd = s.IndexOf("\"", iValueStart + 1);
							string readFilename = s.Substring(iValueStart, iValueEnd - iValueStart);

							// read parent node
							iValueStart = s.IndexOf("\"", s.IndexOf("Parent") + 1) + 1;
							iValueEnd = s.IndexOf("\"", iValueStart + 1);
							string incParent = s.Substring(iValueStart, iValueEnd - iValueStart);
							bool bOptional = false;

							// is this an include file?
							if (s.IndexOf("Optional") != -1)
							{
								// true included
								iValueStart = s.IndexOf("\"", s.IndexOf("Optional")) + 1;
								iValueEnd = s.IndexOf("\"", iValueStart + 1);
								string optional = s.Substring(iValueStart, iValueEnd - iValueStart);
								if (string.Compare(optional, "true", true) == 0)
								{
									bOptional = true;
								}
							}

							// read included files
							try
							{
								// The file part may contain wildcards. Every matching file below
								// the configuration directory is read recursively with the
								// include's Parent path, and appended in the order
								// Directory.GetFiles returns.
								string dir = Path.GetDirectoryName(ConfigDirectory + readFilename);
								string file = Path.GetFileName(ConfigDirectory + readFilename);
								string[] filenames = Directory.GetFiles(dir, file);
								foreach (string f in filenames)
								{
									fileContent.Append(ReadXMLFileString(f, incParent));
								}
							}
							catch
							{
								// A missing directory or an unreadable include is ignored only for
								// optional includes; otherwise the exception propagates to the
								// caller.
								if (!bOptional)
								{									
									throw;
								}
							}
						}
						else if (bInParent && s.StartsWith(lastElem))
						{							
							// The closing tag of the selected parent ends reading, so anything
							// after it in the file is not returned.
							break;
						}
						else
						{
							// Lines are joined without line breaks and with leading blanks
							// removed, so the result is one continuous string.
							fileContent.Append(s);
						}
					}
				}
			}
			finally
			{
				r.Close();
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("  End ReadXmlFileString " + filename + ": " + DateTime.Now.ToLongTimeString(), "MTBConfiguration");
			}
			return fileContent.ToString();
		}

		private static void ValidationHandler(object sender, ValidationEventArgs args)
		{
			throw new MTBException(MTBResource.Instance.GetResString("errConfigFileValidate"), MTBExceptionCode.E_CONFIGFILEINVALID, 
				new object[]{args.Message});
		}

		private void IncludeXMLFiles(XmlDocument configFile)
		{			
			// read all Include nodes
			foreach (XmlNode n in configFile.SelectNodes(".//MTBInclude"))
			{
				try
				{
					// ReadXMLFile also expands includes, so nested includes are resolved
					// depth-first before the children are copied.
					XmlDocument xmlFile = ReadXMLFile(ConfigDirectory + n.Attributes["File"].InnerText);

					// read all included childs
					foreach (XmlNode child in xmlFile.SelectNodes(n.Attributes["Parent"].InnerText))
					{
						// insert the childs at the include
						n.ParentNode.InsertBefore(configFile.ImportNode(child, true), n);
					}
				}
				catch
				{
					bool bOptional = false;
					if (n.Attributes["Optional"] != null)
					{
						// Unlike the string reader, this test is case-sensitive: only exactly
						// "true" makes an include optional.
						if (n.Attributes["Optional"].InnerText == "true")
							bOptional = true;
					}
					if (!bOptional)
						throw;
				}
				finally
				{
					// delete Includenode
					n.ParentNode.RemoveChild(n);
				}
			}
		}

		/// <summary>
		/// The given Node will be saved in the chosen File.
		/// Otherwise an Exception will be thrown.
		/// </summary>
		private static void WriteXMLFile(string filename, string node)
		{
			try
			{
				XmlDocument xmlFile = new XmlDocument();
				// With no resolver, no external DTDs or entities are fetched while the string is
				// parsed.
				xmlFile.XmlResolver = null;
				xmlFile.InnerXml = node;
				xmlFile.Save(filename);
			}
			catch (Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFileSave"), MTBExceptionCode.E_SAVEFAILED,  e,
					new object[] { filename });
			}
		}

		private static string ConfigDirectory
		{
			get 
			{
				if (string.IsNullOrEmpty(m_ConfigurationDirectory))
				{
					// The trailing backslash is required because every file path in this class is
					// built by plain concatenation with this directory.
					m_ConfigurationDirectory = Application.CommonAppDataPath + "\\";
				}
				return m_ConfigurationDirectory;
			}
		}// end ConfigDirectory

		private static string ActiveConfigDirectory
		{
			get
			{
				return ConfigDirectory;
			}
		}// end ActiveConfigDirectory

		private static string ActiveConfig
		{
			get 
			{
				if (string.IsNullOrEmpty(m_ActiveConfigurationPath))
				{
					m_ActiveConfigurationPath = ActiveConfigDirectory + "Active Configuration.xml";
				}
				return m_ActiveConfigurationPath;
			}
		}// end ActiveConfig

		/// <summary>
		/// Informs the configuration about changes.
		/// </summary>
		public void OnConfigChanged()
		{
			// client event
			if (ConfigChangedEvent != null)
			{
				// call all subscriber...
				foreach (MTBConfigChangedEventHandler d in ConfigChangedEvent.GetInvocationList())
				{
					try
					{
						// Each subscriber is called separately through the helper, so a slow
						// client does not hold up the rest.
						AsyncHelper.FireAndForget("MTBServer", d, null);
					}
					catch(Exception e)
					{
						// remove broken subscriber
						ConfigChangedEvent -= d;
						AsyncHelper.TraceEventException(e, ConfigChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// Read the components configuration file and return all Nodes next to <![CDATA[type]]> and 
		/// <![CDATA[autoConfigID]]>.
		/// </summary>
		/// <exception cref="MTBException">Gets thrown if errors occur while reading the file.</exception>
		public XmlNode ReadXMLComponentsNode(string configFileName, string type, string autoConfigID)
		{
			if (string.IsNullOrEmpty(configFileName))
			{
				configFileName = ConfigDirectory + "MTBComponents.xml";
			}

			XmlTextReader r = new XmlTextReader(configFileName);
			r.XmlResolver = null;

			try
			{
				while (r.Read())
				{
					// Node =  <node type="something">-Text (?) </node>
					if (r.NodeType == XmlNodeType.Element)
					{
						// A match needs both Type and AutoConfigID to be equal (case-sensitive); a
						// Node without them does not match. Any exception while scanning ends the
						// scan silently, and the compatibility lookup below still runs.
						if (r.Name.Equals("Node") && r.GetAttribute("Type") == type 
							&& r.GetAttribute("AutoConfigID") == autoConfigID)
						{
							XmlDocument d = new XmlDocument();
							XmlNode n = d.ReadNode(r);
							// Only the Configuration/Element part of the matched Node is returned.
							// This can be null if the node has no such element.
							n = n.SelectSingleNode("/Configuration/Element");
							r.Close();
							return n;
						}
						else if (r.Name.Equals("MTBInclude"))
						{
							string filename = ConfigDirectory + r.GetAttribute("File");
							// A file that includes itself is skipped. Longer include cycles are
							// not detected by this check.
							if (configFileName != filename)
							{
								XmlNode node = ReadXMLComponentsNode(filename, type, autoConfigID);
								if (node != null)
								{
									r.Close();
									return node;
								}
							}
                        }
					}
				}
			}
			catch (System.Exception)
			{
				// empty block !
			}
			finally
			{
				r.Close();
			}

			try
			{
				// check for compatibility entry
				string compatibleID = MTBResource.Instance.ReadCompatibilityEntry(autoConfigID);
				// If the ID is not found, the lookup is repeated against the same file with the
				// compatible ID. Because that call repeats this step, chains of compatibility
				// entries are followed.
				if (compatibleID != null)
				{
					XmlNode node = ReadXMLComponentsNode(configFileName, type, compatibleID);
					if (node != null)
					{
						r.Close();
						return node;
					}
				}
			}
			catch (System.Exception)
			{
				// empty block !
			}
			finally
			{
				if (r != null)
				{
					r.Close();
				}
			}
		
			return null;
		}

		/// <summary>
		/// Read the components configuration file and return all Nodes next to <![CDATA[type]]> and 
		/// <![CDATA[autoConfigID]]>.
		/// </summary>
		/// <exception cref="MTBException">Gets thrown if errors occur while reading the file.</exception>
		public XmlNode ReadXMLComponentsNode(string configFileName, string name)
		{
			if (string.IsNullOrEmpty(configFileName))
			{
				configFileName = ConfigDirectory + "MTBComponents.xml";
			}

			// A missing components file is a normal case and yields null rather than an exception.
			if (!File.Exists(configFileName))
			{
				// no components file available
				return null;
			}

			XmlTextReader r = new XmlTextReader(configFileName);
			r.XmlResolver = null;

			try
			{
				while (r.Read())
				{
					// Node =  <node type="something">-Text (?) </node>
					if (r.NodeType == XmlNodeType.Element)
					{
						// Lookup by the Name attribute; a Node without one does not match. Includes
						// are searched depth-first, and the first match wins.
						if (r.Name.Equals("Node") && r.GetAttribute("Name") == name)
						{
							XmlDocument d = new XmlDocument();
							XmlNode n = d.ReadNode(r);
							n = n.SelectSingleNode("/Configuration/Element");
							r.Close();
							return n;
						}
						else if (r.Name.Equals("MTBInclude"))
							{
							string filename = ConfigDirectory + r.GetAttribute("File");
							if (configFileName != filename)
							{
								XmlNode node = ReadXMLComponentsNode(filename, name);
								if (node != null)
								{
									r.Close();
									return node;
								}
							}
                        }
					}
				}
			}
			catch (System.Exception)
			{
				// empty block !
			}
			finally
			{
				if (r != null)
				{
					r.Close ();
				}
			}
		
			return null;
		}

		/// <summary>
		/// read the node of the active configuration
		/// </summary>
		public XmlNode ReadActiveConfigurationNode()
		{
			// read active configuration
			XmlDocument xmlConfig = ReadXMLFile(ActiveConfig);
			// A missing root element gives null here, and the next lookup then fails into the
			// node-not-found error.
			XmlNode xmlRoot = xmlConfig["MTBConfigurations"];

			// read name of active config
			string activeConfig;
			try
			{
				activeConfig = xmlRoot["ActiveConfiguration"].InnerXml;
			}
			catch (Exception ex)	// no active configuration section...
			{
				throw new MTBException(MTBResource.Instance.GetResString("errXMLNodeNotFound"), 
					MTBExceptionCode.E_XMLNODENOTFOUND, ex, new object[] {"ActiveConfiguration"});
			}
			// test for name of the active config
			if (string.IsNullOrEmpty(activeConfig))
			{
				// mark as new configuration
				throw new MTBException(MTBResource.Instance.GetResString("errNoActiveConfiguration"), 
					MTBExceptionCode.E_NOACTIVECONFIGURATION);
			}

			// check version of assembly
			string mtbInstalledVersion;
			try
			{
				// read version from file
				mtbInstalledVersion = xmlRoot["MTBVersion"].InnerXml;
			}
			catch (Exception ex)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errOldActiveConfiguration"), MTBExceptionCode.E_OLDCONFIGURATION, ex);
			}

			// also check if the version tag is empty, which means
			// no version tag was present => old file
			if (string.IsNullOrEmpty(mtbInstalledVersion) || mtbInstalledVersion != MTBConnectionCenter.CallingAssemblyVersion)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errOldActiveConfiguration"), MTBExceptionCode.E_OLDCONFIGURATION);
			}
		
			// read active configuration
			XmlNode active;
			try
			{
				// The active name is placed directly inside the XPath literal, so a name
				// containing a single quote makes the expression invalid and ends in the
				// node-not-found error.
				active = xmlRoot.SelectSingleNode("descendant::MTBConfiguration[@Name='" + activeConfig + "']");
			}
			catch (Exception ex)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errXMLNodeNotFound"), MTBExceptionCode.E_XMLNODENOTFOUND, ex,
					new object[] {activeConfig});
			}
			if (active == null)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errXMLNodeNotFound"), 
					MTBExceptionCode.E_XMLNODENOTFOUND, new object[] {activeConfig});
			}			
			
			return active;
		}
	
		/// <summary>
		/// Reads the active Configuration.
		/// </summary>
		public string ReadActiveConfiguration()
		{
			// read active configuration
			XmlNode active = ReadActiveConfigurationNode();

			return active.OuterXml;

		}
		
		public string ReadConfiguration()
		{	
			// The active configuration file is returned whole, with comments removed and includes
			// expanded inline.
			return ReadXMLFileString(ActiveConfig);
		}
			
		public void WriteConfiguration(string configuration)
		{
			WriteXMLFile(ActiveConfig, configuration);
		}

		public string ReadComponents()
		{
			string filename = ConfigDirectory + "MTBComponents.xml";
			return ReadXMLFileString(filename);
		}

		public string ReadUserComponents()
		{
			string filename = ActiveConfigDirectory + "UserComponents.xml";
			try
			{
				return ReadXMLFileString(filename);
			}
			catch (Exception)
			{
				// When the user components file cannot be read, an empty UserComponents document
				// with no nodes is returned instead.
				return "<?xml version='1.0' encoding='utf-8'?>" + 
					"<!-- ++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++ -->" +
					"<!--                          UserComponents.xml                            -->" +
					"<!--                                                                        -->" +
					"<!--           Contains all user defined nodes for MTBComponents.xml.       -->" +
					"<!--             Copyright Example Optics Company 2003-2009                 -->" +
					"<!-- ++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++++ -->" +
					"<UserComponents Name='UserComponents'>" +
					"  <Nodes/>" +
					"</UserComponents>";
			}
		}

		public void WriteUserComponents(string components)
		{
			string filename = ActiveConfigDirectory + "UserComponents.xml";
			WriteXMLFile(filename, components);
		}

		/// <summary>
		/// Handle configuration changed.
		///	-> create new active configuration file
		/// </summary>
		public void ConfigChanged()
		{			
			// choose decimal separator
			System.Globalization.CultureInfo ci = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
			ci.NumberFormat.NumberGroupSeparator = ",";
			ci.NumberFormat.NumberDecimalSeparator = ".";
			Thread.CurrentThread.CurrentCulture = ci;
				
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(ReadActiveConfiguration());

			// OuterXml carries no XML declaration, so the first child is the configuration element
			// itself.
			XmlNode mtbConfiguration = xmlDoc.FirstChild;
				
			if (m_MTBRoot != null)
			{
				// The root is updated before clients are notified, so subscribers see the new
				// configuration state.
				m_MTBRoot.OnConfigChanged(mtbConfiguration);				
			}
			OnConfigChanged();
		}

		/// <summary>
		/// Releases (disconnect) a given client reference to a given can server.
		/// </summary>
		public void ReleaseCanServer(string clientID, string instanceID)
		{
			if (!m_MTBClientMgr.Contains(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errClientNotExists"), MTBExceptionCode.E_INVALIDARG, 
					new object[] {clientID});
			}

			// The counter is decremented on every call, including calls for a key that has no
			// stored port.
			m_CanPort0References--;
			string key = clientID + instanceID;
			// The shared port registered under m_CanPort0ID is never disconnected or removed here.
			if (key == m_CanPort0ID)
			{
				return;
			}

			// get canserver instance
			Port port = (Port)m_CanPorts[key];
			if (port != null)
			{
				port.Disconnect(0);
				// The COM reference count is driven to zero so the runtime callable wrapper lets
				// go of the COM object immediately (a managed port holds no COM reference).
				while (Marshal.IsComObject(port) && Marshal.ReleaseComObject(port) > 0){}
			}
			// Removing a key that is not present has no effect on a Hashtable.
			m_CanPorts.Remove(key);
		}

		/// <summary>
		/// Releases (disconnect) a given client reference to a given can server monitor.
		/// </summary>
		public void ReleaseCanServerMonitor(string clientID, string instanceID)
		{
			if (!m_MTBClientMgr.Contains(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errClientNotExists"), MTBExceptionCode.E_INVALIDARG, 
					new object[] {clientID});
			}

			// As with ports, the count drops before the check and the shared monitor 0 is kept.
			m_CanPortMonitor0References--;
			string key = clientID + instanceID;
			if (key == m_CanPortMonitor0ID)
			{
				return;
			}

			// get canserver instance
			CZCANSRVLib.Monitor monitor = (CZCANSRVLib.Monitor)m_CanPortMonitors[key];
			if (monitor != null)
			{
				while (Marshal.IsComObject(monitor) && Marshal.ReleaseComObject(monitor) > 0){}
				if (monitor is System.IDisposable)
					((System.IDisposable)monitor).Dispose();
			}
			m_CanPortMonitors.Remove(key);
		}

		public string ReadComponentsFile(string filename)
		{
			return (ReadXMLFile(GetComponentsFilePath(filename), false)).OuterXml;
		}

		/// <summary>
		/// Resolves the given components filename below the configuration directory.
		/// </summary>
		private static string GetComponentsFilePath(string filename)
		{
			string baseDir = Path.GetFullPath(ConfigDirectory);
			// Both paths are made absolute before comparing, so a name such as "..\x.xml" that
			// leaves the configuration directory is rejected. Because ConfigDirectory ends in a
			// backslash, only files at or below that directory pass the prefix check.
			string fullPath = Path.GetFullPath(ConfigDirectory + filename);
			if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("The file must be located in the configuration directory.", "filename");
			}
			return fullPath;
		}

		/// <summary>
		/// Writes the contents of the given Componentsfile.
		/// </summary>
		public void WriteComponentsFile(string contents, string filename)
		{
			// find new filename
			string newFilename = GetComponentsFilePath(filename);
			int count = 1;
			// The first backup is "<name>.001". If that exists, the counter goes on to ".002",
			// ".003" and so on, until a free name is found.
			string bakFilename = newFilename + string.Format(".{0:000}", count++);
			bool backupCreated = false;
			// create backup file
			if (File.Exists(newFilename))
			{
				try 
				{
					// find filename
					while (File.Exists(bakFilename))
					{
						bakFilename = newFilename + string.Format(".{0:000}", count++);
					}
					// The existing file is moved, not copied, so a failed write must move it back.
					File.Move(newFilename, bakFilename);
					backupCreated = true;
				}
				catch(Exception e)
				{
					throw new MTBException(MTBResource.Instance.GetResString("errCreateBackup"), MTBExceptionCode.E_CREATEBACKUPFAILED,  e,
						new object[] { newFilename});
				}
			}

			// write file
			try
			{
				WriteXMLFile(newFilename, contents);
			}
			catch (Exception)
			{
				if (backupCreated)
				{
					// On a failed write the backup is moved back to the original name, leaving the
					// previous file in place.
					File.Move(bakFilename, newFilename);
				}
				// rethrow exception
				throw;
			}
		}

		/// <summary>
		/// Reads the version of the given Componentsfile.
		/// </summary>
		public int GetComponentsFileVersion(string filename)
		{
			// Zero is returned when the file, the FileVersion node or a parsable integer is
			// missing.
			int fileVersion = 0;

			try
			{
				// read file version
				XmlDocument filedoc = ReadXMLFile(GetComponentsFilePath(filename), false);
				XmlNode node = filedoc.SelectSingleNode("/MTBComponents/FileVersion");
				if (node != null)
				{
					fileVersion = int.Parse(node.InnerText);
				}
			}
			catch (Exception){}

			return fileVersion;
		}

		/// <summary>
		/// Gets an array containing all alternative USBProductIDs to a given one.
		/// </summary>
		public int[] GetAlternativeUSBProductIDs(int originalProductID)
		{
			// in case we do not have a list of all alternative IDS
			// we have to create one by parsing it out from the components
			// file
			// if we have not found it, we create an empty list - otherwise
			// everytime this method is called, we have to parse the
			// components file
			if (m_AlternativeUSBProductIDs == null)
			{
				// The list is built once and kept even when it stays empty or parsing fails, so
				// the components file is not parsed again on later calls.
				m_AlternativeUSBProductIDs = new List<List<int>>();

				XmlTextReader r = new XmlTextReader(ConfigDirectory + "MTBComponents.xml");
				r.XmlResolver = null;

				try
				{
					bool bNodeFound = false;
					// Only the first USBProductIDs element is read.
					while (r.Read() && !bNodeFound)
					{
						if (r.NodeType == XmlNodeType.Element)
						{
							if (r.Name.Equals("USBProductIDs"))
							{
								XmlDocument d = new XmlDocument();
								XmlNode n = d.ReadNode(r);

								// find all XmlNodes...
								XmlNodeList nodes = n.SelectNodes("USBProductID");
								foreach (XmlNode node in nodes)
								{
									// remove all blanks
									string text = node.InnerText.Replace(" ", "");
									if (!string.IsNullOrEmpty(text))
									{
										// get list of IDs
										string[] IDs = text.Split(',');

										// create list for it and put it into the list of all alternatives
										List<int> list = new List<int>();
										foreach (string id in IDs)
										{
											// IDs are parsed as hexadecimal after blanks are
											// removed. For example, "0A, 1F" becomes the group
											// {10, 31}.
											list.Add(int.Parse(id, NumberStyles.AllowHexSpecifier));
										}
										m_AlternativeUSBProductIDs.Add(list);
									}
								}
								bNodeFound = true;
							}
						}
					}
				}
				catch (System.Exception)
				{
					// empty block !
				}
				finally
				{
					r.Close();
				}
			}

			// search for the list matching the given product ID
			foreach (List<int> list in m_AlternativeUSBProductIDs)
			{
				if (list.Contains(originalProductID))
				{
					// we have found our alternative product IDs
					return list.FindAll(delegate(int id)
						{
							return (id != originalProductID);
						}).ToArray();
				}
			}

			// nothing found -> no alternatives supported!
			return null;
		}

		#region IMTBConfiguration Members

		#region Events

        /// <summary>
        /// OS Event declaration
        /// </summary>
		public event MTBConfigChangedEventHandler ConfigChangedEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBMonitorASCIIEventHandler MonitorASCIIEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBMonitorMessageEventHandler MonitorMessageEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBMonitorPIDEventHandler MonitorPIDEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBMonitorRawDataEventHandler MonitorRawDataEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvReceivedCharEventHandler CanSrvReceivedCharEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvReceivedEventHandler CanSrvReceivedEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvReceivedSyncEventHandler CanSrvReceivedSyncEvent;
        
		/// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvReceivedCANMessageEventHandler CanSrvReceivedCANMessageEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvReceivedCANMessageEventHandler CanSrvReceivedCANMessageSyncEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvErrorNumberEventHandler CanSrvErrorNumberEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvErrorDescriptionEventHandler CanSrvErrorDescriptionEvent;

        /// <summary>
        /// OS Event declaration
        /// </summary>
        public event MTBCanSrvErrorEventHandler CanSrvErrorEvent;

		#endregion Events

		#region Methods

		/// <summary>
		/// A null lease makes this remoted object live until the process ends, instead of expiring
		/// after the default lease time.
		/// </summary>
		[SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService()
		{
			// Objektlebenszeit ist unendlich
			return null;
		}

		#endregion Methods

		#region CanSrv Monitor

		#region MonitorASCII

		void MonitorASCII (CZCom_MonitorMode MonMode, short PortNbr, 
			CZCom_Error ErrorStateNbr, string stText)
		{
			if (this.MonitorASCIIEvent != null)
			{
				// call all subscriber...
				foreach (MTBMonitorASCIIEventHandler d in MonitorASCIIEvent.GetInvocationList())
				{
					try
					{
						// The arguments are passed in the handler's parameter order; they must
						// stay in line with the delegate signature.
						AsyncHelper.FireAndForgetRaw(d, new object[] {MonMode, PortNbr,
							ErrorStateNbr, stText});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.MonitorASCIIEvent -= d;
						AsyncHelper.TraceEventException(e, this.MonitorASCIIEvent);
					}
				}
			}
		}

		#endregion MonitorASCII

		#region MonitorMessage
		
		void MonitorMessage (CZCom_MonitorMode MonMode, short PortNbr, string stTime, 
			CZCom_MessageType MsgType, short DestAddr, short SourceAddr, 
			short CmdClass, short CmdNbr, short CmdSubNbr, short sPID, object vData)
		{
			if (this.MonitorMessageEvent != null)
			{
				// call all subscriber...
				foreach (MTBMonitorMessageEventHandler d in this.MonitorMessageEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {MonMode, PortNbr, stTime,
							MsgType, DestAddr, SourceAddr, CmdClass, CmdNbr, CmdSubNbr,
							sPID, vData});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.MonitorMessageEvent -= d;
						AsyncHelper.TraceEventException(e, this.MonitorMessageEvent);
					}
				}
			}
		}

		#endregion MonitorMessage

		#region MonitorPID

		void MonitorPID(short PIDNumber)
		{
			if (this.MonitorPIDEvent != null)
			{
				// call all subscriber...
				foreach (MTBMonitorPIDEventHandler d in this.MonitorPIDEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {PIDNumber});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.MonitorPIDEvent -= d;
						AsyncHelper.TraceEventException(e, this.MonitorPIDEvent);
					}
				}
			}
		}
		#endregion MonitorPID

		#region MonitorRawData

		void MonitorRawData(CZCom_MonitorMode MonMode, short PortNbr, string stTime, 
			object vData)
		{
			if (this.MonitorRawDataEvent != null)
			{
				// call all subscriber...
				foreach (MTBMonitorRawDataEventHandler d in this.MonitorRawDataEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {MonMode, PortNbr, stTime,
							vData});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.MonitorRawDataEvent -= d;
						AsyncHelper.TraceEventException(e, this.MonitorRawDataEvent);
					}
				}
			}
		}
		#endregion MonitorRawData

		#endregion Monitor

		#region CanServer

		#region CanPort Error Event
		/// <summary>
		/// Handling of CAN Port error messages. MTB is raising an error event.
		/// </summary>
		/// <param name="ErrorNbr">The error code of this error.</param>
		/// <param name="sPID">The ID of the CanPort.</param>
		/// <param name="sError">Stringtext of the error.</param>
		void CanPortError (CZCom_Error ErrorNbr, short sPID, string sError)
		{			
			if (this.CanSrvErrorEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvErrorEventHandler d in CanSrvErrorEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {ErrorNbr, sPID, sError});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvErrorEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvErrorEvent);
					}
				}
			}
		}
		#endregion

		#region Port Error Desciption
		/// <summary>
		/// Handling of special CAN errors. MTB is raising an error event.
		/// </summary>
		/// <param name="sPID">The ID of the CanPort.</param>
		/// <param name="sError">Stringtext of the error.</param>
		void CanPortErrorDescription (short sPID, string sError)
		{ 
			if (this.CanSrvErrorDescriptionEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvErrorDescriptionEventHandler d in CanSrvErrorDescriptionEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {sPID, sError});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvErrorDescriptionEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvErrorDescriptionEvent);
					}
				}
			}
		}
		#endregion Port Error Desciption

		#region Port Error Number

		void CanPortErrorNumber (CZCom_Error ErrorNbr, short sPID)
		{		
			if (this.CanSrvErrorNumberEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvErrorNumberEventHandler d in CanSrvErrorNumberEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {ErrorNbr, sPID});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvErrorNumberEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvErrorNumberEvent);
					}
				}
			}
		}
		#endregion Port Error Number

		#region Received CAN Message

		private void CanPortReceivedCANMessageSync (CZCom_MessageType MsgType, 
			short DestAddr, short SourceAddr, short CmdClass, short CmdNbr,
			short SubNr, short sPID, object vData)
		{		
			if (this.CanSrvReceivedCANMessageSyncEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvReceivedCANMessageEventHandler d in CanSrvReceivedCANMessageSyncEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {MsgType, DestAddr,
							SourceAddr, CmdClass, CmdNbr, SubNr, sPID, vData});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvReceivedCANMessageSyncEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvReceivedCANMessageSyncEvent);
					}
				}
			}
		}
		private void CanPortReceivedCANMessage (CZCom_MessageType MsgType, 
			short DestAddr, short SourceAddr, short CmdClass, short CmdNbr,
			short SubNr, short sPID, object vData)
		{		
			if (this.CanSrvReceivedCANMessageEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvReceivedCANMessageEventHandler d in CanSrvReceivedCANMessageEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {MsgType, DestAddr, 
							SourceAddr, CmdClass, CmdNbr, SubNr, sPID, vData});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvReceivedCANMessageEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvReceivedCANMessageEvent);
					}
				}
			}
		}
		#endregion

		#region Sync Received

		/// <summary>
		/// Handling of a received message on a CAN Port.
		/// </summary>
		/// <param name="vData">Array with the Message</param>
		/// <param name="sPID">The ID of the CanPort.</param>
		void CanPortReceivedSync (object vData, short sPID)
		{
			if (this.CanSrvReceivedSyncEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvReceivedSyncEventHandler d in CanSrvReceivedSyncEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {vData, sPID});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvReceivedSyncEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvReceivedSyncEvent);
					}
				}
			}
		}
		#endregion

		#region Received
		/// <summary>
		/// Handling of a received message on a CAN Port.
		/// </summary>
		/// <param name="vData">Array with the Message</param>
		void CanPortReceived (object vData)
		{
			if (this.CanSrvReceivedEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvReceivedEventHandler d in this.CanSrvReceivedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {vData});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvReceivedEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvReceivedEvent);
					}
				}
			}
		}
		#endregion Received

		#region ReceivedChar
		/// <summary>
		/// Callbackmethode. Is called, if a Char is received on a CAN-Port-Instance.
		/// </summary>
		/// <param name="c">Chartargument from the CAN-Port-Message</param>
		void CanPortReceivedChar(short c)
		{
			if (this.CanSrvReceivedCharEvent != null)
			{
				// call all subscriber...
				foreach (MTBCanSrvReceivedCharEventHandler d in this.CanSrvReceivedCharEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(d, new object[] {c});
					}
					catch(Exception e)
					{
						// remove broken subscriber
						this.CanSrvReceivedCharEvent -= d;
						AsyncHelper.TraceEventException(e, this.CanSrvReceivedCharEvent);
					}
				}
			}
		}
		#endregion ReceivedChar

		#endregion CanPort

		#endregion
	}
}
