/*
 * Holds the identity of a remotely shared component: its configuration XML, its unique name and
 * its display name, all read from one XML node. InitFromXML fills these fields. When it is given
 * an earlier instance, it also sets the changed flag if the unique name differs, and the flag
 * stays set until a caller clears it through the property. Init, InitFromHardware and
 * FinishInitialization do nothing here and report success, so derived components can override
 * them. Returning a null lease keeps remote proxies from expiring, and Dispose only writes trace
 * output.
 */
using System;
using System.Xml;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Summary description for MTBCtrlIdent.
	/// </summary>
	public abstract class MTBCtrlIdent : MarshalByRefObject, ZENLELIO.MTB.Api.IMTBIdent, IDisposable
	{
		protected string m_sConfigurationXML;
		protected string m_sName;
		protected bool m_ConfigurationHasChanged;

		protected string m_UniqueName;
		public MTBCtrlIdent()
		{
		}

		public MTBCtrlIdent(MTBCtrlIdent source)
		{
			// Copies the configuration and both names from source; the changed flag is not copied
			// and starts false. string.Copy throws ArgumentNullException if any of these source
			// fields is null, e.g. for a source that never went through InitFromXML.
			m_sConfigurationXML= string.Copy(source.m_sConfigurationXML);
			m_sName= string.Copy(source.m_sName);
			m_UniqueName= string.Copy(source.m_UniqueName);
		}
		
		~MTBCtrlIdent()
		{
			// The finalizer passes false, so derived classes skip their managed cleanup and only
			// the trace step runs.
			Dispose(false);		
		}

		/// <summary>
		/// Overrides the lease whose lifetime service is used to control 
		/// the lifetime strategy of a remote object.
		/// </summary>
		/// <returns>Null it causes the remoting runtime to use an infinite 
		/// lifetime for this remote object.</returns>
		[System.Security.Permissions.SecurityPermissionAttribute
			(System.Security.Permissions.SecurityAction.LinkDemand, 
			Flags=System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
		public override Object InitializeLifetimeService()
		{
			// we need an infinite lifetime for objects
			return null;
		}


		public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			// A null node leaves every field, and the changed flag, exactly as they were.
			if (node == null)
				return;

			// configuration reading and configuration check

			if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("InitFromXML","MTBCtrlIdent");
				System.Diagnostics.Trace.Indent();
			}

			// Any failure while reading becomes an MTBException with code ConfigurationFileError,
			// keeping the original as the inner exception; its context text uses Name, which at
			// that point still holds the value from before this call.
			try 
			{
				// The whole element is kept as text, so GetConfiguration can return it unchanged
				// later.
				m_sConfigurationXML= node.OuterXml;
				// If the Name attribute is missing, the indexer returns null, and the resulting
				// NullReferenceException is caught below and rethrown as a configuration file
				// error.
				m_UniqueName = node.Attributes["Name"].InnerXml; // mandatory for unambiguous access

				// UserName (e.g. displayable name of component) 
				XmlNode n = node.Attributes["DisplayName-" + MTBResource.Instance.CultureInfoString];
				// Lookup order: first the culture-specific attribute (for a culture string X, the
				// attribute DisplayName-X), then plain DisplayName, then the resource file keyed
				// by the unique name.
				if (n == null)
					n = node.Attributes["DisplayName"];
				
				if (n != null)
				{
					m_sName = n.InnerXml;
				}
				else
				{
					// get all names from resource file for generic devices
					m_sName = MTBResource.Instance.GetComponentName(m_UniqueName);
				}
				if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
					System.Diagnostics.Trace.WriteLine("-->"+m_UniqueName,"MTBCtrlIdent");
			}
			catch (Exception e) 
			{
				// for error handling every message is built on other level upwards!
				throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errConfigFile"), ZENLELIO.MTB.Api.MTBExceptionCode.ConfigurationFileError, e, "Ident \"" + Name + "\"");
			}

			// Only the unique names are compared. Once the flag is true it is neither tested again
			// nor cleared here, so a change found in any earlier call stays reported until
			// ConfigurationHasChanged is set false.
			if ((toCompare != null) &&
				(!m_ConfigurationHasChanged) && 
				(!m_UniqueName.Equals(toCompare.m_UniqueName)))
			{
				m_ConfigurationHasChanged = true;
			} 

			if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				System.Diagnostics.Trace.Unindent();
		}

		public virtual void Init() { } // eventually to be overridden

		public virtual bool InitFromHardware() 
		{ 	
			return true;
		} // eventually to be overridden

		public virtual bool FinishInitialization()
		{
			return true;
		}

		/// <summary>
		/// Writes a trace information for a configuration mismatch
		/// </summary>
		/// <param name="val">the config item</param>
		/// <param name="got">the value from the mtbCtrlIdent object</param>
		/// <param name="want">the value from the config module</param>
		public void TraceConfigChanged(string val, string got, string want)
		{
			// Does nothing unless verbose tracing is on, so callers can report every mismatch
			// without any cost in normal runs.
			if (!ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				return;

			System.Diagnostics.Trace.WriteLine("Config mismatch in " + this + " ("+ Name + "): '" + val + "' wanted: " + want + ", got: "+ got);
		}

		/// <summary>
		/// Get configuration
		/// </summary>
		/// <returns>the configuration of the ressource as XML string</returns>
		public string GetConfiguration() 
		{
			return m_sConfigurationXML;
		}

		// properties
		/// <summary>
		/// Name / description of the component
		/// </summary>
		public string Name 
		{ 
			get { return m_sName; }
		}
		/// <summary>
		/// Is true, when the mtbctrlbase object has different properties and values as the often tinier ConfigurationModule
		/// </summary>
		public bool ConfigurationHasChanged 
		{ 
			get { return m_ConfigurationHasChanged; }
			set { m_ConfigurationHasChanged = value; }
		}

		/// <summary>
		/// Unique name of the component, single point of access
		/// </summary>
		public string UniqueName 
		{ 
			get { return m_UniqueName; } 
		}

// methods for disposing
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("Dispose " + m_sName,"MTBCtrlIdent");
				System.Diagnostics.Trace.Indent();
			}
			if (ZENLELIO.MTB.ClientLayer.MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				System.Diagnostics.Trace.Unindent();
		}

		public void Dispose()
		{
			// Runs the managed cleanup path, then suppresses the finalizer so that Dispose(false)
			// does not run a second time.
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
