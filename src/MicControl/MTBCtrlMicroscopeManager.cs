/*
 * Keeps a cached, event-raising view of microscope-wide settings: parfocal correction, light
 * manager and contrast manager modes, dazzle protection, condenser focusing, current feed,
 * load-work coupling and programmable keys. Each setting has a protected virtual Read/Set pair
 * that subclasses override to talk to the device; the base versions do nothing and return fixed
 * defaults. A getter reads from the device only when IsMonitoring is false. It then passes the
 * value to an On...Event helper, which fires subscribers only if the value differs from the cached
 * field, and only after that stores the value. Setters only send a command and never touch the
 * cache. InitFromXML loads the light manager modes from configuration, and FinishInitialization
 * resolves the focus component afterwards.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Setting state lives in protected fields so subclasses can set the Has... flags and cached
	/// values; the public API and IMTBKeyFunctions are served from the same object.
	/// </summary>
	public class MTBCtrlMicroscopeManager : MTBCtrlComponent, IMTBMicroscopeManager, IMTBKeyFunctions
	{
		/// <summary>
		/// False unless a subclass sets it. While false, ParfocalCorrection reads as Off and
		/// ignores writes. FinishInitialization can reset it to false.
		/// </summary>
		protected bool m_HasParfocalCorrection = false;
		/// <summary>
		/// Cached parfocal state; it is overwritten on each non-monitoring read, after the change
		/// event has compared against it.
		/// </summary>
		protected MTBOnOff m_ParfocalCorrectionOnOff = MTBOnOff.Off;
		
		/// <summary>
		/// Filled by InitFromXML from a comma-separated name list. The LightManagerMode setter uses
		/// only its enum type for validation.
		/// </summary>
		protected MTBLightManagerModes m_LightManagerModes;
		/// <summary>
		/// Cached current light manager mode; OnMTBLightManagerModeChangedEvent compares incoming
		/// values against it.
		/// </summary>
		protected MTBLightManagerModes m_LightManagerMode =MTBLightManagerModes.Normal;

		/// <summary>
		/// Gate for LightManagerTemporaryOnOff; while false the getter yields Off and the setter
		/// does nothing.
		/// </summary>
		protected bool m_HasLightManagerTemporaryOnOff = false;
		protected MTBOnOff m_LightManagerTemporaryOnOff = MTBOnOff.Off;
		
		/// <summary>
		/// Gate for DazzleProtectionOnOff, with the same Off/no-op behaviour as the other Has...
		/// flags.
		/// </summary>
		protected bool m_HasDazzleProtection = false;
		protected MTBOnOff m_DazzleProtectionOnOff = MTBOnOff.Off;
		
		/// <summary>
		/// Returned as-is by ContrastManagerModes; its enum type is what the ContrastManagerMode
		/// setter validates against.
		/// </summary>
		protected MTBContrastManagerModes m_ContrastManagerModes = MTBContrastManagerModes.Motorized;
		protected MTBContrastManagerModes m_ContrastManagerMode = MTBContrastManagerModes.Motorized;

        /// <summary>
        /// Plural field: the set of contrast methods, refreshed by the
        /// ContrastManagerContrastMethods getter. The singular field below holds the current
        /// method.
        /// </summary>
        protected MTBContrastManagerContrastMethods m_ContrastManagerContrastMethods = MTBContrastManagerContrastMethods.BF;
        protected MTBContrastManagerContrastMethods m_ContrastManagerContrastMethod = MTBContrastManagerContrastMethods.BF;
		
		/// <summary>
		/// Set by FinishInitialization to the device's focus component; it stays null if parfocal
		/// correction was never flagged.
		/// </summary>
		protected MTBCtrlComponent m_Focus;

		/// <summary>
		/// Zero means no keys: KeyFunctions then returns null, and GetKeyLabel returns empty for
		/// any index at or above this count.
		/// </summary>
		protected int m_KeyCount = 0;
		protected bool m_HasLabeling = false;
		/// <summary>
		/// Label cache indexed by key. GetKeyLabel assigns through the ArrayList indexer, so
		/// entries up to KeyCount-1 must already exist. The list starts empty here.
		/// </summary>
		protected System.Collections.ArrayList m_KeyLabels = new System.Collections.ArrayList();
		
		/// <summary>
		/// Gate for CondenserFocusingOnOff.
		/// </summary>
		protected bool m_HasCondenserFocusing = false;
		protected MTBOnOff m_CondenserFocusingOnOff = MTBOnOff.Off;
		
		/// <summary>
		/// Gate for CurrentFeedOnOff.
		/// </summary>
		protected bool m_HasCurrentFeedOnOff = false;
		protected MTBOnOff m_CurrentFeedOnOff = MTBOnOff.Off;
		
		/// <summary>
		/// Gate for LoadWorkCouplingOnOff; HasLoadWorkCouplingOnOff exposes it.
		/// </summary>
		protected bool m_HasLoadWorkCoupling = false;
		protected MTBOnOff m_LoadWorkCouplingOnOff = MTBOnOff.Off;

		/// <summary>
		/// Multicast delegates backing the public events below. They are combined and split only
		/// inside synchronized add/remove accessors, or by the helpers when a subscriber fails.
		/// </summary>
		private MTBParfocalCorrectionChangedHandler m_ParfocalCorrectionChangedHandlers;
		private MTBLightManagerModeChangedHandler m_LightManagerModeChangedHandlers;
		private MTBLightManagerTemporaryOnOffChangedHandler m_LightManagerTemporaryOnOffChangedHandlers;
		private MTBDazzleProtectionOnOffChangedHandler m_DazzleProtectionOnOffChangedHandlers;
		private MTBContrastManagerContrastMethodsChangedHandler m_ContrastManagerContrastMethodsChangedHandlers;
		private MTBContrastManagerContrastMethodChangedHandler m_ContrastManagerContrastMethodChangedHandlers;
		private MTBContrastManagerModeChangedHandler m_ContrastManagerModeChangedHandlers;
		private MTBCondenserFocusingOnOffChangedHandler m_CondenserFocusingOnOffChangedHandlers;
		private MTBCurrentFeedOnOffChangedHandler m_CurrentFeedOnOffChangedHandlers;
		private MTBLoadWorkCouplingOnOffChangedHandler m_LoadWorkCouplingOnOffChangedHandlers;
		private MTBKeyFunctionsExecuteHandler m_KeyFunctionsExecuteHandlers;
		private MTBKeyFunctionsLabelChangedHandler m_KeyFunctionsLabelChangedHandlers;

		#region MTBEvent helper methods

		/// <summary>
		/// Fires only on a real change. If the cache is Off and On arrives, subscribers are
		/// notified. A second On returns early, because the caller has stored On by then. The
		/// caller must therefore call this before updating m_ParfocalCorrectionOnOff.
		/// </summary>
		protected void OnMTBParfocalCorrectionChangedEvent(MTBOnOff onOff)
		{
			if (onOff == this.m_ParfocalCorrectionOnOff)
				return;
			
			if (m_ParfocalCorrectionChangedHandlers != null)
			{
				// GetInvocationList returns a snapshot array, so removing a subscriber inside the
				// loop builds a new delegate and does not disturb this iteration.
				foreach (MTBParfocalCorrectionChangedHandler c in m_ParfocalCorrectionChangedHandlers.GetInvocationList())
				{
					try
					{
						// Each subscriber is handed to AsyncHelper.FireAndForget separately with
						// the component's unique name, so one subscriber failing does not stop the
						// others being fired.
						AsyncHelper.FireAndForget(this.m_UniqueName, c, onOff);
					}
					catch (Exception e)
					{
						// If dispatching a subscriber throws, that subscriber is unhooked for good
						// and the exception is traced together with the remaining handlers.
						m_ParfocalCorrectionChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_ParfocalCorrectionChangedHandlers);
					}
				}
			}
		}
		
		/// <summary>
		/// Same compare-then-fire pattern, keyed on the cached light manager mode.
		/// </summary>
		protected void OnMTBLightManagerModeChangedEvent(MTBLightManagerModes mode)
		{
			if (mode == this.m_LightManagerMode)
				return;

			if (m_LightManagerModeChangedHandlers != null)
			{
				foreach (MTBLightManagerModeChangedHandler c in m_LightManagerModeChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, mode);
					}
					catch (Exception e)
					{
						m_LightManagerModeChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_LightManagerModeChangedHandlers);
					}
				}
			}
		}
	
		/// <summary>
		/// Same pattern for the temporary light manager switch; it compares against
		/// m_LightManagerTemporaryOnOff.
		/// </summary>
		protected void OnMTBLightManagerTemporaryOnOffChangedEvent(MTBOnOff onOff)
		{
			if (onOff == this.m_LightManagerTemporaryOnOff)
				return;

			if (m_LightManagerTemporaryOnOffChangedHandlers != null)
			{
				foreach (MTBLightManagerTemporaryOnOffChangedHandler c in m_LightManagerTemporaryOnOffChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, onOff);
					}
					catch (Exception e)
					{
						m_LightManagerTemporaryOnOffChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_LightManagerTemporaryOnOffChangedHandlers);
					}
				}
			}
		}
	
		/// <summary>
		/// Same pattern for dazzle protection.
		/// </summary>
		protected void OnMTBDazzleProtectionOnOffChangedEvent(MTBOnOff onOff)
		{
			if (onOff == this.m_DazzleProtectionOnOff)
				return;
			
			if (m_DazzleProtectionOnOffChangedHandlers != null)
			{
				foreach (MTBDazzleProtectionOnOffChangedHandler c in m_DazzleProtectionOnOffChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, onOff);
					}
					catch (Exception e)
					{
						m_DazzleProtectionOnOffChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_DazzleProtectionOnOffChangedHandlers);
					}
				}
			}
		}
		
		/// <summary>
		/// Same pattern for the contrast manager mode.
		/// </summary>
		protected void OnMTBContrastManagerModeChangedEvent (MTBContrastManagerModes mode)
		{
			if (mode == this.m_ContrastManagerMode)
				return;
			
			if (m_ContrastManagerModeChangedHandlers != null)
			{
				foreach (MTBContrastManagerModeChangedHandler c in m_ContrastManagerModeChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, mode);
					}
					catch (Exception e)
					{
						m_ContrastManagerModeChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_ContrastManagerModeChangedHandlers);
					}
				}
			}

        }

        /// <summary>
        /// Compares the whole methods value against the cached set, so any difference in the value
        /// fires once.
        /// </summary>
        protected void OnMTBContrastManagerContrastMethodsChangedEvent (MTBContrastManagerContrastMethods methods)
        {
            if (methods == this.m_ContrastManagerContrastMethods)
                return;

            if (m_ContrastManagerContrastMethodsChangedHandlers != null)
            {
                foreach (MTBContrastManagerContrastMethodsChangedHandler c in m_ContrastManagerContrastMethodsChangedHandlers.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(this.m_UniqueName, c, methods);
                    }
                    catch (Exception e)
                    {
                        m_ContrastManagerContrastMethodsChangedHandlers -= c;
                        AsyncHelper.TraceEventException(e, m_ContrastManagerContrastMethodsChangedHandlers);
                    }
                }
            }

        }

        /// <summary>
        /// Same pattern for the single current contrast method, compared against
        /// m_ContrastManagerContrastMethod.
        /// </summary>
        protected void OnMTBContrastManagerContrastMethodChangedEvent (MTBContrastManagerContrastMethods method)
        {
            if (method == this.m_ContrastManagerContrastMethod)
                return;

            if (m_ContrastManagerContrastMethodChangedHandlers != null)
            {
                foreach (MTBContrastManagerContrastMethodChangedHandler c in m_ContrastManagerContrastMethodChangedHandlers.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(this.m_UniqueName, c, method);
                    }
                    catch (Exception e)
                    {
                        m_ContrastManagerContrastMethodChangedHandlers -= c;
                        AsyncHelper.TraceEventException(e, m_ContrastManagerContrastMethodChangedHandlers);
                    }
                }
            }

        }

		
		/// <summary>
		/// Has no change check: every call fires, even when the same key index arrives twice in a
		/// row.
		/// </summary>
		protected void OnMTBKeyFunctionsExecuteEvent(int keyIndex)
		{
			if (m_KeyFunctionsExecuteHandlers != null)
			{
				foreach (MTBKeyFunctionsExecuteHandler c in m_KeyFunctionsExecuteHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, keyIndex);
					}
					catch (Exception e)
					{
						m_KeyFunctionsExecuteHandlers -= c;
						AsyncHelper.TraceEventException(e, m_KeyFunctionsExecuteHandlers);
					}
				}
			}
		}
		
		/// <summary>
		/// The comparison is only made when the index lies inside the cache. With an empty list and
		/// keyIndex 2, the event always fires. String == compares by value, so an identical label
		/// is suppressed.
		/// </summary>
		protected void OnMTBKeyFunctionsLabelChangedEvent(int keyIndex, String label)
		{
			if (keyIndex < this.m_KeyLabels.Count && label == (string)this.m_KeyLabels[keyIndex])
				return;
			
			if (m_KeyFunctionsLabelChangedHandlers != null)
			{
				foreach (MTBKeyFunctionsLabelChangedHandler c in m_KeyFunctionsLabelChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, keyIndex, label);
					}
					catch (Exception e)
					{
						m_KeyFunctionsLabelChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_KeyFunctionsLabelChangedHandlers);
					}
				}
			}
		}
	
		/// <summary>
		/// Same pattern for condenser focusing.
		/// </summary>
		protected void OnMTBCondenserFocusingChangedEvent(MTBOnOff onOff)
		{
			if (onOff == this.m_CondenserFocusingOnOff)
				return;
			
			if (m_CondenserFocusingOnOffChangedHandlers != null)
			{
				foreach (MTBCondenserFocusingOnOffChangedHandler c in m_CondenserFocusingOnOffChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, onOff);
					}
					catch (Exception e)
					{
						m_CondenserFocusingOnOffChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_CondenserFocusingOnOffChangedHandlers);
					}
				}
			}
		}
	
		/// <summary>
		/// Same pattern for current feed.
		/// </summary>
		protected void OnMTBCurrentFeedChangedEvent(MTBOnOff onOff)
		{
			if (onOff == this.m_CurrentFeedOnOff)
				return;
			
			if (m_CurrentFeedOnOffChangedHandlers != null)
			{
				foreach (MTBCurrentFeedOnOffChangedHandler c in m_CurrentFeedOnOffChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, onOff);
					}
					catch (Exception e)
					{
						m_CurrentFeedOnOffChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_CurrentFeedOnOffChangedHandlers);
					}
				}
			}
		}
		
		/// <summary>
		/// Same pattern for load-work coupling; note that this helper's name has no Event suffix.
		/// </summary>
		protected void OnMTBLoadWorkCouplingOnOffChanged (MTBOnOff onOff)
		{
			if (onOff == this.m_LoadWorkCouplingOnOff)
				return;
			
			if (m_LoadWorkCouplingOnOffChangedHandlers != null)
			{
				foreach (MTBLoadWorkCouplingOnOffChangedHandler c in m_LoadWorkCouplingOnOffChangedHandlers.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForget(this.m_UniqueName, c, onOff);
					}
					catch (Exception e)
					{
						m_LoadWorkCouplingOnOffChangedHandlers -= c;
						AsyncHelper.TraceEventException(e, m_LoadWorkCouplingOnOffChangedHandlers);
					}
				}
			}
		}

		#endregion
		
		#region protected methods

		/// <summary>
		/// Hardware hooks. Set...Cmd sends a value, and Read... fetches the live one. Base versions
		/// are no-ops returning Off, Normal, Motorized, BF or empty, so a subclass without
		/// overrides always reports these defaults.
		/// </summary>
		protected virtual void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff) {}
		protected virtual MTBOnOff ReadParfocalCorrectionOnOff() {return MTBOnOff.Off;}
		
		protected virtual void SetLightManagerModeCmd(MTBLightManagerModes mode) {}
		protected virtual MTBLightManagerModes ReadLightManagerMode() {return MTBLightManagerModes.Normal;}
		
		protected virtual void SetLightManagerTemporaryOnOffCmd(MTBOnOff onOff) {}
		protected virtual MTBOnOff ReadLightManagerTemporaryOnOff() {return MTBOnOff.Off;}
		
		protected virtual void SetDazzleProtectionOnOffCmd(MTBOnOff onOff) {}
		protected virtual MTBOnOff ReadDazzleProtectionOnOff() {return MTBOnOff.Off;}
		
		/// <summary>
		/// The Contrast manager hooks follow the same defaults; the ContrastManagerModes property
		/// reads the field rather than calling ReadContrastManagerModes.
		/// </summary>
		protected virtual MTBContrastManagerModes ReadContrastManagerModes() { return MTBContrastManagerModes.Motorized; }
		protected virtual void SetContrastManagerModeCmd(MTBContrastManagerModes mode) {}
		protected virtual MTBContrastManagerModes ReadContrastManagerMode() { return MTBContrastManagerModes.Motorized; }

        protected virtual MTBContrastManagerContrastMethods ReadContrastManagerContrastMethods() { return MTBContrastManagerContrastMethods.BF; }
        protected virtual void SetContrastManagerContrastMethodCmd(MTBContrastManagerContrastMethods method) {}
		protected virtual MTBContrastManagerContrastMethods ReadContrastManagerContrastMethod() { return MTBContrastManagerContrastMethods.BF; }
		
		/// <summary>
		/// Key hooks take a zero-based key index, matching the range check in GetKeyLabel.
		/// </summary>
		protected virtual void SetKeyLabelCmd(int keyIndex,string label) {}
		protected virtual string ReadKeyLabel (int keyIndex) { return string.Empty; }
		
		protected virtual void SetCondenserFocusingOnOffCmd(MTBOnOff onOff) {}
		protected virtual MTBOnOff ReadCondenserFocusingOnOff() {return MTBOnOff.Off;}

		protected virtual void SetCurrentFeedOnOffCmd(MTBOnOff onOff) {}
		protected virtual MTBOnOff ReadCurrentFeedOnOff() {return MTBOnOff.Off;}
		
		protected virtual void SetLoadWorkCouplingOnOffCmd(MTBOnOff onOff) {}
		protected virtual MTBOnOff ReadLoadWorkCouplingOnOff() {return MTBOnOff.Off;}
		
		#endregion
		
		/// <summary>
		/// Only forwards the device to the base component; all settings keep their field defaults
		/// until configuration or a subclass changes them.
		/// </summary>
		public MTBCtrlMicroscopeManager(MTBCtrlDevice device)
			: base(device)
		{}
		
		/// <summary>
		/// A null node returns before base initialization runs. Otherwise the base reads its part
		/// of the node first, then this class parses the LightManagerModes element.
		/// </summary>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null)
				return;
			
			// Indent and Unindent are paired around the parse so verbose trace output of nested
			// components is nested under this one.
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.WriteLine("InitFromXML", "MTBCtrlMicroscopeManager");
				System.Diagnostics.Trace.Indent();
			}

			base.InitFromXML(node, toCompare);

			try
			{	
				// If the LightManagerModes element is absent, the indexer yields null and InnerXml
				// throws. That exception, like a parse error, is rethrown below as a configuration
				// error.
				String lmModes = node["LightManagerModes"].InnerXml;
				// Only trailing spaces and commas are removed. For example, "Normal, " becomes
				// "Normal" before parsing, because a dangling comma would make Enum.Parse fail.
				lmModes = lmModes.TrimEnd(new[] { ' ', ',' });
				// Parsing ignores case, and a comma-separated list of names is combined into one
				// value by Enum.Parse.
				this.m_LightManagerModes = (MTBLightManagerModes)Enum.Parse(typeof(MTBLightManagerModes), lmModes, true);
			}
			catch (Exception e)
			{
				// The inner exception is kept, and the component name is passed as the message
				// argument.
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),MTBException.MTB_ERR_CONFIG_FILE, e, new object[]{"MTBCtrlMicroscopeManager"});
			}
			
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				System.Diagnostics.Trace.Unindent();
			}
		}
		
		/// <summary>
		/// Runs after all components exist, so the focus component can be looked up. Parfocal
		/// correction is turned off when no MTBFocus component is found. This method always returns
		/// true.
		/// </summary>
		public override bool FinishInitialization()
		{
			if (this.m_HasParfocalCorrection)
			{
				if ((m_Focus = m_Device.Root.GetComponentCtrl("MTBFocus")) == null)
					this.m_HasParfocalCorrection = false;
			}

			return true;
		}

		public bool HasParfocalCorrection
		{
			get{return this.m_HasParfocalCorrection;}
		}
		
		/// <summary>
		/// The getter pattern shared by every switch: gate on the Has flag, refresh from the device
		/// unless monitoring, fire on change, then cache.
		/// </summary>
		public MTBOnOff ParfocalCorrection
		{
			get
			{
				if (!this.m_HasParfocalCorrection)
					return MTBOnOff.Off;

				// While monitoring, the cached value is returned without touching the device, so
				// it is only as fresh as the last update of the field.
				if (!IsMonitoring)
				{
					MTBOnOff oo = ReadParfocalCorrectionOnOff();
					OnMTBParfocalCorrectionChangedEvent(oo);
					this.m_ParfocalCorrectionOnOff = oo;
				}
				return this.m_ParfocalCorrectionOnOff;
			}
			set
			{
				if (!this.m_HasParfocalCorrection)
					return ;

				// Only the command is sent. The cached value and the event change on a later
				// non-monitoring read.
				SetParfocalCorrectionOnOffCmd(value);
			}
		}
		
		public MTBLightManagerModes LightManagerModes
		{
			get{return this.m_LightManagerModes;}
		}

		/// <summary>
		/// Not gated by a Has flag; light manager mode is always readable.
		/// </summary>
		public MTBLightManagerModes LightManagerMode
		{
			get
			{
				if (!IsMonitoring)
				{
					MTBLightManagerModes lmm = ReadLightManagerMode();
					OnMTBLightManagerModeChangedEvent(lmm);
					this.m_LightManagerMode = lmm;
				}
				return this.m_LightManagerMode;
			}
			set
			{
				// Enum.IsDefined takes the enum type of m_LightManagerModes. A value that is not a
				// single defined member, such as an OR of two modes, raises MTBException with the
				// general command error code.
				if (!Enum.IsDefined(this.m_LightManagerModes.GetType(), value))
					throw new MTBException(MTBResource.Instance.GetResString("errCommand"),MTBException.MTB_ERR_COMMAND,new Object[]{MTBResource.Instance.GetResString("lmModeNotAvailable")});
				
				SetLightManagerModeCmd(value);
			}
		}

		public bool HasLightManagerTemporaryOnOff
		{
			get{return this.m_HasLightManagerTemporaryOnOff;}
		}
		
		/// <summary>
		/// Same gated read-refresh-cache pattern as ParfocalCorrection.
		/// </summary>
		public MTBOnOff LightManagerTemporaryOnOff
		{
			get
			{
				if (!this.m_HasLightManagerTemporaryOnOff)
					return MTBOnOff.Off;

				if (!IsMonitoring)
				{
					MTBOnOff oo = ReadLightManagerTemporaryOnOff();
					OnMTBLightManagerTemporaryOnOffChangedEvent(oo);
					this.m_LightManagerTemporaryOnOff = oo;
				}
				return this.m_LightManagerTemporaryOnOff;
			}
			set
			{
				if (!this.m_HasLightManagerTemporaryOnOff)
					return;

				SetLightManagerTemporaryOnOffCmd(value);
			}
		}

		public bool HasDazzleProtection
		{
			get{return this.m_HasDazzleProtection;}
		}
		
		/// <summary>
		/// Same gated pattern, backed by ReadDazzleProtectionOnOff and SetDazzleProtectionOnOffCmd.
		/// </summary>
		public MTBOnOff DazzleProtectionOnOff
		{
			get
			{
				if (!this.m_HasDazzleProtection)
					return MTBOnOff.Off;

				if (!IsMonitoring)
				{
					MTBOnOff oo = ReadDazzleProtectionOnOff();
					OnMTBDazzleProtectionOnOffChangedEvent(oo);
					this.m_DazzleProtectionOnOff = oo;
				}
				return this.m_DazzleProtectionOnOff;
			}
			set
			{
				if (!this.m_HasDazzleProtection)
					return ;
				
				SetDazzleProtectionOnOffCmd(value);
			}
		}

		public MTBContrastManagerModes ContrastManagerModes
		{
			get{return this.m_ContrastManagerModes;}
		}

		/// <summary>
		/// Ungated, like LightManagerMode; it refreshes through ReadContrastManagerMode unless
		/// monitoring.
		/// </summary>
		public MTBContrastManagerModes ContrastManagerMode
		{
			get
			{
				if (!IsMonitoring)
				{
					MTBContrastManagerModes cmm = ReadContrastManagerMode();
					OnMTBContrastManagerModeChangedEvent(cmm);
					this.m_ContrastManagerMode = cmm;
				}
				return this.m_ContrastManagerMode;
			}
			set
			{
				// Same validation as the light manager setter, but it throws with the
				// contrast-manager-specific error code.
				if (!Enum.IsDefined(this.m_ContrastManagerModes.GetType(), value))
					throw new MTBException(MTBResource.Instance.GetResString("errCommand"),MTBException.MTB_ERR_CONTRAST_MANAGER_COMMAND,new Object[]{MTBResource.Instance.GetResString("cmModeNotAvailable")});
				
				SetContrastManagerModeCmd(value);
			}
		}

        /// <summary>
        /// Read-only: it refreshes the set of contrast methods from the device unless monitoring,
        /// and fires the plural event on a change.
        /// </summary>
        public MTBContrastManagerContrastMethods ContrastManagerContrastMethods
        {
            get
            {
                if (!IsMonitoring)
                {
                    MTBContrastManagerContrastMethods cmc = ReadContrastManagerContrastMethods();
                    OnMTBContrastManagerContrastMethodsChangedEvent(cmc);
                    this.m_ContrastManagerContrastMethods = cmc;
                }
                return this.m_ContrastManagerContrastMethods;
            }
        }

        /// <summary>
        /// The setter does no validation and passes the value straight to
        /// SetContrastManagerContrastMethodCmd.
        /// </summary>
        public MTBContrastManagerContrastMethods ContrastManagerContrastMethod
        {
			get
			{
				if (!IsMonitoring)
				{
					MTBContrastManagerContrastMethods cmc= ReadContrastManagerContrastMethod();
					OnMTBContrastManagerContrastMethodChangedEvent(cmc);
					this.m_ContrastManagerContrastMethod = cmc;
				}
				return this.m_ContrastManagerContrastMethod;
			}
			set
			{
				SetContrastManagerContrastMethodCmd(value);
			}
		}

		/// <summary>
		/// Exposes this object's IMTBKeyFunctions implementation only when keys exist; callers must
		/// handle null when KeyCount is zero.
		/// </summary>
		public IMTBKeyFunctions KeyFunctions
		{
			get
			{
				if (this.m_KeyCount == 0)
					return null;
				return this;
			}
		}
		
		public bool HasCondenserFocusing
		{
			get{return this.m_HasCondenserFocusing;}
		}
		
		/// <summary>
		/// Same gated pattern as the other on/off switches.
		/// </summary>
		public MTBOnOff CondenserFocusingOnOff
		{
			get
			{
				if (!this.m_HasCondenserFocusing)
					return MTBOnOff.Off;

				if (!IsMonitoring)
				{
					MTBOnOff oo = ReadCondenserFocusingOnOff();
					OnMTBCondenserFocusingChangedEvent(oo);
					this.m_CondenserFocusingOnOff = oo;
				}
				return this.m_CondenserFocusingOnOff;
			}
			set
			{
				if (!this.m_HasCondenserFocusing)
					return ;

				SetCondenserFocusingOnOffCmd(value);
			}
		}
		
		public bool HasCurrentFeedOnOff
		{
			get{return this.m_HasCurrentFeedOnOff;}
		}
		
		/// <summary>
		/// Same gated pattern, backed by the current feed hooks.
		/// </summary>
		public MTBOnOff CurrentFeedOnOff
		{
			get
			{
				if (!this.m_HasCurrentFeedOnOff)
					return MTBOnOff.Off;

				if (!IsMonitoring)
				{
					MTBOnOff oo = ReadCurrentFeedOnOff();
					OnMTBCurrentFeedChangedEvent(oo);
					this.m_CurrentFeedOnOff = oo;
				}
				return this.m_CurrentFeedOnOff;
			}
			set
			{
				if (!this.m_HasCurrentFeedOnOff)
					return ;

				SetCurrentFeedOnOffCmd(value);
			}
		}
		
		public bool HasLoadWorkCouplingOnOff
		{
			get{return this.m_HasLoadWorkCoupling;}
		}

		/// <summary>
		/// Same gated pattern, backed by the load-work coupling hooks.
		/// </summary>
		public MTBOnOff LoadWorkCouplingOnOff
		{
			get
			{
				if (!this.m_HasLoadWorkCoupling)
					return MTBOnOff.Off;

				if (!IsMonitoring)
				{
					MTBOnOff oo = ReadLoadWorkCouplingOnOff();
					OnMTBLoadWorkCouplingOnOffChanged(oo);
					this.m_LoadWorkCouplingOnOff = oo;
				}
				return this.m_LoadWorkCouplingOnOff;
			}
			set
			{
				if (!this.m_HasLoadWorkCoupling)
					return ;
				
				SetLoadWorkCouplingOnOffCmd(value);
			}
		}
		
		#region Events

		/// <summary>
		/// Synchronized accessors lock on the instance, so concurrent subscribe and unsubscribe
		/// calls cannot lose a combined delegate.
		/// </summary>
		public event MTBParfocalCorrectionChangedHandler MTBParfocalCorrectionChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_ParfocalCorrectionChangedHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_ParfocalCorrectionChangedHandlers -= value;}
		}
		
		public event MTBLightManagerModeChangedHandler MTBLightManagerModeChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_LightManagerModeChangedHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_LightManagerModeChangedHandlers -= value;}
		}

		public event MTBLightManagerTemporaryOnOffChangedHandler MTBLightManagerTemporaryOnOffChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_LightManagerTemporaryOnOffChangedHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_LightManagerTemporaryOnOffChangedHandlers -= value;}
		}
		
		public event MTBDazzleProtectionOnOffChangedHandler MTBDazzleProtectionOnOffChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_DazzleProtectionOnOffChangedHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_DazzleProtectionOnOffChangedHandlers -= value;}
		}

        public event MTBContrastManagerContrastMethodsChangedHandler MTBContrastManagerContrastMethodsChangedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {m_ContrastManagerContrastMethodsChangedHandlers +=  value;}

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {m_ContrastManagerContrastMethodsChangedHandlers -= value;}
        }

        public event MTBContrastManagerContrastMethodChangedHandler MTBContrastManagerContrastMethodChangedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {m_ContrastManagerContrastMethodChangedHandlers +=  value;}

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {m_ContrastManagerContrastMethodChangedHandlers -= value;}
        }

        public event MTBContrastManagerModeChangedHandler MTBContrastManagerModeChangedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {m_ContrastManagerModeChangedHandlers +=  value;}

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {m_ContrastManagerModeChangedHandlers -= value;}
        }

        public event MTBCondenserFocusingOnOffChangedHandler MTBCondenserFocusingOnOffChangedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {m_CondenserFocusingOnOffChangedHandlers +=  value;}

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {m_CondenserFocusingOnOffChangedHandlers -= value;}
        }
		
		public event MTBCurrentFeedOnOffChangedHandler MTBCurrentFeedOnOffChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_CurrentFeedOnOffChangedHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_CurrentFeedOnOffChangedHandlers -= value;}
		}
		
		public event MTBLoadWorkCouplingOnOffChangedHandler MTBLoadWorkCouplingOnOffChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_LoadWorkCouplingOnOffChangedHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_LoadWorkCouplingOnOffChangedHandlers -= value;}
		}

		#endregion
		
		#region Implementation of IMTBKeyFunctions interface
		
		public int KeyCount
		{
			get{return this.m_KeyCount;}
		}

		public bool HasKeyLabeling
		{
			get{return this.m_HasLabeling;}
		}
		
		/// <summary>
		/// No labeling or range check is made here; the index and label go straight to
		/// SetKeyLabelCmd.
		/// </summary>
		public void SetKeyLabel (int keyIndex,string label)
		{
			SetKeyLabelCmd(keyIndex, label);
		}

		/// <summary>
		/// Returns empty when labeling is unsupported or the index is at or above KeyCount. A
		/// negative index reaches the ArrayList indexer, which throws ArgumentOutOfRangeException.
		/// </summary>
		public string GetKeyLabel(int keyIndex)
		{
			if (!this.m_HasLabeling)
				return string.Empty;

			if (keyIndex >= this.m_KeyCount)
				return string.Empty;

			if (!IsMonitoring)
			{
				String label = ReadKeyLabel(keyIndex);
				OnMTBKeyFunctionsLabelChangedEvent(keyIndex, label);
				// Stored after the event helper has run, so the helper compares against the
				// previous label.
				this.m_KeyLabels[keyIndex] = label;
			}
			return (String)this.m_KeyLabels[keyIndex];
		}

		/// <summary>
		/// Subscribers are dispatched through OnMTBKeyFunctionsExecuteEvent, which fires on every
		/// call.
		/// </summary>
		public event MTBKeyFunctionsExecuteHandler MTBKeyFunctionsExecuteEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_KeyFunctionsExecuteHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_KeyFunctionsExecuteHandlers -= value;}
		}
		
		public event MTBKeyFunctionsLabelChangedHandler MTBKeyFunctionsLabelChangedEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{m_KeyFunctionsLabelChangedHandlers += value;}

			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{m_KeyFunctionsLabelChangedHandlers -= value;}
		}

		#endregion
	}
}
