/*
 * The server's resource table (MTBResource.resx, embedded): error messages, display names of
 * components keyed "ComponentName_" + unique name, and compatibility entries keyed
 * "Compatibility_" + auto-configuration ID. The culture of the first client that logs in selects
 * the language until the last client logs out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Access to the server's resource table.
	/// </summary>
	public class MTBResource
	{
		private const string ComponentNamePrefix = "ComponentName_";
		private const string CompatibilityPrefix = "Compatibility_";

		private static readonly MTBResource m_Instance = new MTBResource();

		private readonly ResourceManager m_ResourceManager;
		private CultureInfo m_Culture;

		private MTBResource()
		{
			m_ResourceManager = new ResourceManager("ZENLELIO.MTB.MicControl.MTBResource", typeof(MTBResource).Assembly);
		}

		public static MTBResource Instance
		{
			get { return m_Instance; }
		}

		/// <summary>
		/// True once a client culture has been set.
		/// </summary>
		public bool CultureIsSet
		{
			get { return m_Culture != null; }
		}

		/// <summary>
		/// Name of the culture in use, e.g. "de-DE"; empty while none is set. An unknown name
		/// selects the neutral resources.
		/// </summary>
		public string CultureInfoString
		{
			get { return m_Culture == null ? string.Empty : m_Culture.Name; }
			set
			{
				try
				{
					m_Culture = new CultureInfo(value ?? string.Empty);
				}
				catch (ArgumentException)
				{
					m_Culture = CultureInfo.InvariantCulture;
				}
			}
		}

		public void ResetCultureInfo()
		{
			m_Culture = null;
		}

		/// <summary>
		/// The string of key in the culture in use; the key itself when the table lacks it.
		/// </summary>
		public string GetResString(string key)
		{
			string s = m_ResourceManager.GetString(key, m_Culture);
			return s ?? key;
		}

		/// <summary>
		/// The auto-configuration ID that autoConfigID is compatible with; null when none.
		/// </summary>
		public string ReadCompatibilityEntry(string autoConfigID)
		{
			return m_ResourceManager.GetString(CompatibilityPrefix + autoConfigID, m_Culture);
		}

		/// <summary>
		/// The display name of a component; its unique name when the table lacks it.
		/// </summary>
		public string GetComponentName(string uniqueName)
		{
			string s = m_ResourceManager.GetString(ComponentNamePrefix + uniqueName, m_Culture);
			return s ?? uniqueName;
		}

		/// <summary>
		/// The unique names whose display name is name; name itself when none is.
		/// </summary>
		public string[] GetUniqueNameFromName(string name)
		{
			List<string> uniqueNames = new List<string>();
			ResourceSet set = m_ResourceManager.GetResourceSet(m_Culture ?? CultureInfo.CurrentUICulture, true, true);
			foreach (DictionaryEntry entry in set)
			{
				string key = (string)entry.Key;
				if (key.StartsWith(ComponentNamePrefix) && name == entry.Value as string)
					uniqueNames.Add(key.Substring(ComponentNamePrefix.Length));
			}
			if (uniqueNames.Count == 0)
				uniqueNames.Add(name);
			uniqueNames.Sort(StringComparer.Ordinal);
			return uniqueNames.ToArray();
		}
	}
}
