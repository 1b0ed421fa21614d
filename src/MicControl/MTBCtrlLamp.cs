/*
 * Lamp control built on continual-position control, adding cached 3200K, on/off and remote states,
 * a light path location and an active flag. Each setter checks the active flag, then the
 * capability flag, then the lock, and hands the request to a virtual command hook. Each getter
 * reads hardware through a virtual read hook only when monitoring is off, raises the matching
 * change event and then caches the value. Change events go to each subscriber separately through
 * AsyncHelper.FireAndForget. SetActive switches the active flag and can take over another lamp's
 * cached state, re-announcing it to subscribers.
 */
using System;
using System.Diagnostics;
using System.Xml;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// generic interface to control a lamp
    /// </summary>
    public class MTBCtrlLamp : MTBCtrlContinual, IMTBLamp
    {
        #region private/protected members

        /// <summary>
        /// Capability flags exposed by Has3200K, HasOnOff and HasRemote. They default to true. When
        /// one is false, the matching setters return false and the getters return Off without
        /// touching hardware.
        /// </summary>
        protected bool m_Has3200K = true;
        protected bool m_HasOnOff = true;
        protected bool m_HasRemote = true;

        /// <summary>
        /// Cached lamp states. On*Changed compares incoming values with these to suppress duplicate
        /// events. Remote starts On, the others Off.
        /// </summary>
        protected MTBOnOff m_3200K = MTBOnOff.Off;
        protected MTBOnOff m_OnOff = MTBOnOff.Off;
        protected MTBOnOff m_Remote = MTBOnOff.On;
        /// <summary>
        /// Kept as Transmit unless InitFromXML finds a LightPathLocation element.
        /// </summary>
        protected MTBLightPathLocations m_LightPathLocation = MTBLightPathLocations.Transmit;

        /// <summary>
        /// Gate for the whole lamp. While false, change notifications are dropped and the public
        /// getters and setters throw NotActive. SetActive and the IsActive setter write it.
        /// </summary>
        protected bool m_IsActive = true;

        #endregion


        #region constructors
         
        /// <summary>
        /// constructor
        /// </summary>
        public MTBCtrlLamp(MTBCtrlDevice device)
            :
            base(device)
        {
            // Records Async as the set mode for the 3200K and on/off commands in the table
            // inherited from the base class.
            m_AvailableCmdSetModes["SET3200K"] = MTBCmdSetModes.Async;
            m_AvailableCmdSetModes["SETONOFF"] = MTBCmdSetModes.Async;
        }

        #endregion


        #region public methods

        /// <summary>
        /// Raises the 3200K event without comparing against the cached value. SetActive relies on
        /// this to re-announce a taken-over state even when it matches.
        /// </summary>
        public void On3200KChangedForced(MTBOnOff onOff)
        {
            if (!m_IsActive)
                return;

            if (null != MTB3200KChangedEvent)
            {
                // Walking the invocation list dispatches each subscriber on its own, so one that
                // fails does not stop the rest. Removing it inside the loop is allowed because
                // GetInvocationList returns an array snapshot.
                foreach (MTBLamp3200KChangedHandler singlecast in MTB3200KChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, singlecast, onOff);
                    }
                    catch (Exception e)
                    {
                        // A subscriber whose dispatch throws is unsubscribed. The exception is
                        // then traced together with the remaining subscriber list.
                        MTB3200KChangedEvent -= singlecast;
                        AsyncHelper.TraceEventException(e, MTB3200KChangedEvent);
                    }

                }
            }
        }
        /// <summary>
        /// called if lamp voltage changed
        /// </summary>
        public void On3200KChanged(MTBOnOff onOff)
        {
            if (!m_IsActive)
                return;

            // Suppresses duplicates but does not update m_3200K. Callers must store the new value
            // afterwards, as Get3200K does.
            if (onOff == m_3200K)
                return;

            On3200KChangedForced(onOff);
        }

        /// <summary>
        /// Same dispatch pattern as On3200KChangedForced, for on/off subscribers.
        /// </summary>
        public void OnOnOffChangedForced(MTBOnOff onOff)
        {
            if (!m_IsActive)
                return;

            if (null != MTBOnOffChangedEvent)
            {
                foreach (MTBLampOnOffChangedHandler singlecast in MTBOnOffChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, singlecast, onOff);
                    }
                    catch (Exception e)
                    {
                        MTBOnOffChangedEvent -= singlecast;
                        AsyncHelper.TraceEventException(e, MTBOnOffChangedEvent);
                    }

                }
            }
        }
        /// <summary>
        /// called if lamp on/off status changed
        /// </summary>
        public void OnOnOffChanged(MTBOnOff onOff)
        {
            if (!m_IsActive)
                return;

            // Example: cached Off, hardware reports On, so the event fires with On and GetOnOff
            // then caches On. The next read of On matches and fires nothing.
            if (onOff == m_OnOff)
                return;

            OnOnOffChangedForced(onOff);
        }
        /// <summary>
        /// Same dispatch pattern, for remote-mode subscribers.
        /// </summary>
        public void OnRemoteChangedForced(MTBOnOff onOff)
        {
            if (!m_IsActive)
                return;

            if (null != MTBRemoteChangedEvent)
            {
                foreach (MTBLampRemoteChangedHandler singlecast in MTBRemoteChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, singlecast, onOff);
                    }
                    catch (Exception e)
                    {
                        MTBRemoteChangedEvent -= singlecast;
                        AsyncHelper.TraceEventException(e, MTBRemoteChangedEvent);
                    }

                }
            }
        }
        /// <summary>
        /// called if lamp remote status changed
        /// </summary>
        public void OnRemoteChanged(MTBOnOff onOff)
        {
            if (!m_IsActive)
                return;

            if (onOff == m_Remote)
                return;

            OnRemoteChangedForced(onOff);
        }

        /// <summary>
        /// Not gated by m_IsActive, since it announces that flag's transition. It compares against
        /// the still-unchanged m_IsActive, so SetActive must call it before assigning the new
        /// value.
        /// </summary>
        public void OnActiveChanged(bool active)
        {
            if (active == m_IsActive)
                return;

            if (null != MTBActiveChangedEvent)
            {
                foreach (MTBLampActiveChangedHandler singlecast in MTBActiveChangedEvent.GetInvocationList())
                {
                    try
                    {
                        // Subscribers receive the new active state.
                        AsyncHelper.FireAndForget(m_UniqueName, singlecast, active);
                    }
                    catch (Exception e)
                    {
                        MTBActiveChangedEvent -= singlecast;
                        AsyncHelper.TraceEventException(e, MTBActiveChangedEvent);
                    }

                }
            }
        }

        /// <summary>
        /// Command hooks. Here they always return false, so the public setters report failure
        /// unless a derived class overrides them.
        /// </summary>
        protected virtual bool Set3200KCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }
        protected virtual bool SetOnOffCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }
        protected virtual bool SetRemoteCmd(MTBOnOff onOff)
        {
            return false;
        }

        /// <summary>
        /// Read hooks. Here they always return Off, so a non-monitoring getter without an override
        /// reports Off and caches it.
        /// </summary>
        protected virtual MTBOnOff Read3200K()
        {
            return MTBOnOff.Off;
        }
        protected virtual MTBOnOff ReadOnOff()
        {
            return MTBOnOff.Off;
        }
        protected virtual MTBOnOff ReadRemote()
        {
            return MTBOnOff.Off;
        }


        /// <summary>
        /// Gets or sets state of lamp (property).
        /// </summary>
        public MTBOnOff OnOff
        {
            get { return m_OnOff; }
            // Writes only the cache: no event, no hardware command, no active check.
            set { m_OnOff = value; }
        }
        /// <summary>
        /// Gets or sets state of 3200 K mode (property). If the 3200K mode is not supported, position always 
        /// stays OFF.
        /// </summary>
        public MTBOnOff _3200K
        {
            get { return m_3200K; }
            // Like OnOff, writing here changes only the cache.
            set { m_3200K = value; }
        }
        /// <summary>
        /// Gets or sets the remote mode state (property).
        /// </summary>
        public MTBOnOff Remote
        {
            get { return m_Remote; }
            set { m_Remote = value; }
        }

        /// <summary>
        /// sets the active state and takes over the state of the last valid lamp
        /// </summary>
        public void SetActive(bool active, MTBCtrlLamp lastValidLamp)
        {
            // Must run before m_IsActive changes, because OnActiveChanged compares against the old
            // flag to decide whether to fire.
            OnActiveChanged(active);

            m_IsActive = active;

            //generate events for all monitoring subscribers only once!

            if (null != lastValidLamp)
            {
                // Snapshot of the other lamp's cached position and states, taken before anything
                // on this lamp changes.
                int oldPos = lastValidLamp.m_Position;
                MTBOnOff old_3200K = lastValidLamp.m_3200K;
                MTBOnOff old_onoff = lastValidLamp.m_OnOff;
                MTBOnOff old_remote = lastValidLamp.m_Remote;

                // Forced variants skip the equality check, so subscribers hear every taken-over
                // value. When active is false, the forced state methods return at their gate and
                // fire nothing, yet the values below are still copied.
                OnPositionChangedForced(oldPos);
                On3200KChangedForced(old_3200K);
                OnOnOffChangedForced(old_onoff);
                OnRemoteChangedForced(old_remote);

                // The cache is assigned only after the events. Here that ordering does not matter,
                // because the forced variants never read the cache.
                m_Position = oldPos;
                m_3200K = old_3200K;
                m_OnOff = old_onoff;
                m_Remote = old_remote;
            }
        }

        #endregion


        #region public overwrites

        //intialization from xml-file
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // A missing node leaves the configuration untouched.
            if (node == null)
                return;

            // Verbose tracing brackets the lamp part with an indent that is undone at the end.
            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
            {
                Trace.WriteLine("InitFromXML", "MTBCtrlLamp");
                Trace.Indent();
            }

            //base class
            base.InitFromXML(node, toCompare);

            //lamp

            try
            {
                // The element is optional. Trailing spaces and commas are trimmed, and parsing
                // ignores case, so "transmit ," yields Transmit.
                XmlNode subnode = node["LightPathLocation"]; //backward compatibility
                if(null != subnode)
                    m_LightPathLocation = (MTBLightPathLocations)Enum.Parse(typeof(MTBLightPathLocations), subnode.InnerXml.TrimEnd(new char[] { ' ', ',' }), true);
            }
            catch (Exception e)
            {
                // Any parse failure becomes a config-file MTBException naming the lamp.
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFile, e, 
                    new object[] { "Lamp \"" + Name + "\"" });
            }

            // Compared only when no earlier difference was found. toCompare must be an
            // MTBCtrlLamp, or the cast throws InvalidCastException.
            if ((null != toCompare) && (!m_ConfigurationHasChanged))
            {
                MTBCtrlLamp lamp = (MTBCtrlLamp)toCompare;

                if (m_LightPathLocation != lamp.m_LightPathLocation)
                    m_ConfigurationHasChanged = true;
            }

            if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
                Trace.Unindent();
        }

        /// <summary>
        /// While inactive, position notifications from the device are dropped instead of reaching
        /// the base handlers.
        /// </summary>
        public override void OnPositionChanged(int position)
        {
            if (!m_IsActive)
                return;

            base.OnPositionChanged(position);
        }

        public override void OnTargetPositionChanged(int targetPosition)
        {
            if (!m_IsActive)
                return;

            base.OnTargetPositionChanged(targetPosition);
        }

        public override void OnPositionSettled(int position)
        {
            if (!m_IsActive)
                return;

            base.OnPositionSettled(position);
        }

        public override void OnHWLimitReached(bool state, MTBLimits limit)
        {
            if (!m_IsActive)
                return;

            base.OnHWLimitReached(state, limit);
        }

        /// <summary>
        /// Reading a position on an inactive lamp throws NotActive instead of returning a value.
        /// </summary>
        public override double GetPosition(string unit)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            return base.GetPosition(unit);
        }

        /// <summary>
        /// Each SetPosition overload adds the same NotActive check before delegating to the base
        /// class.
        /// </summary>
        public override bool SetPosition(string clientID, double position, string unit, MTBCmdSetModes mode)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            return base.SetPosition(clientID, position, unit, mode);
        }

        public override bool SetPosition(string clientID, double position, string unit, MTBCmdSetModes mode, int timeout)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            return base.SetPosition(clientID, position, unit, mode, timeout);
        }

        public override bool SetPosition(double position, string unit, MTBCmdSetModes mode)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            return base.SetPosition(position, unit, mode);
        }

        public override bool SetPosition(double position, string unit, MTBCmdSetModes mode, int timeout)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            return base.SetPosition(position, unit, mode, timeout);
        }

        #endregion


        #region IMTBLamp

        /// <summary>
        /// Read-only. Only code that sets m_Has3200K changes the answer.
        /// </summary>
        public bool Has3200K
        {
            get
            {
                return m_Has3200K;
            }
        }

        public bool HasOnOff
        {
            get
            {
                return m_HasOnOff;
            }
        }

        public bool HasRemote
        {
            get
            {
                return m_HasRemote;
            }
        }


        /// <summary>
        /// Check order: inactive throws, an unsupported feature returns false quietly, a lock
        /// throws, and only then is the command issued.
        /// </summary>
        public bool Set3200K(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_Has3200K)
                return false;

            // Overloads without a client ID refuse whenever the lamp is locked at all.
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return Set3200KCmd(onOff, mode, timeout);
        }

        public bool Set3200K(MTBOnOff onOff, MTBCmdSetModes mode)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_Has3200K)
                return false;

            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            // Overloads without a timeout pass -1 to the command hook.
            return Set3200KCmd(onOff, mode, -1);
        }

        public bool Set3200K(string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_Has3200K)
                return false;

            // Overloads with a client ID refuse only when another client holds the lock. The lock
            // owner may still set the value.
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);

            return Set3200KCmd(onOff, mode, timeout);
        }

        public bool Set3200K(string clientID, MTBOnOff onOff, MTBCmdSetModes mode)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_Has3200K)
                return false;

            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);

            return Set3200KCmd(onOff, mode, -1);
        }

        /// <summary>
        /// Unsupported 3200K always reads as Off, even if m_3200K holds On.
        /// </summary>
        public MTBOnOff Get3200K()
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_Has3200K)
                return MTBOnOff.Off;

            // While monitoring, the cached value is returned without a hardware read.
            if (!IsMonitoring)
            {
                MTBOnOff mtbOnOff = Read3200K();
                // Called before caching, so the comparison inside sees the previous value. Storing
                // first would suppress the event.
                On3200KChanged(mtbOnOff);
                m_3200K = mtbOnOff;
            }
            return m_3200K;
        }


        /// <summary>
        /// Same check order and lock handling as Set3200K, routed to SetOnOffCmd.
        /// </summary>
        public bool SetOnOff(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasOnOff)
                return false;

            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return SetOnOffCmd(onOff, mode, timeout);
        }

        public bool SetOnOff(MTBOnOff onOff, MTBCmdSetModes mode)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasOnOff)
                return false;

            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return SetOnOffCmd(onOff, mode, -1);
        }

        public bool SetOnOff(string clientID, MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasOnOff)
                return false;

            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);

            return SetOnOffCmd(onOff, mode, timeout);
        }

        public bool SetOnOff(string clientID, MTBOnOff onOff, MTBCmdSetModes mode)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasOnOff)
                return false;

            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);

            return SetOnOffCmd(onOff, mode, -1);
        }

        /// <summary>
        /// Same read-compare-cache sequence as Get3200K, for the on/off state.
        /// </summary>
        public MTBOnOff GetOnOff()
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasOnOff)
                return MTBOnOff.Off;

            if (!IsMonitoring)
            {
                MTBOnOff mtbOnOff = ReadOnOff();
                OnOnOffChanged(mtbOnOff);
                m_OnOff = mtbOnOff;
            }
            return m_OnOff;
        }


        /// <summary>
        /// Remote has no mode or timeout. Otherwise the checks match the other setters.
        /// </summary>
        public bool SetRemote(MTBOnOff onOff)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasRemote)
                return false;

            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.Locked);

            return SetRemoteCmd(onOff);
        }

        /// <summary>
        /// Lock-owner variant: fails only when another client holds the lock.
        /// </summary>
        public bool SetRemote(string clientID, MTBOnOff onOff)
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasRemote)
                return false;

            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WrongLockingID);

            return SetRemoteCmd(onOff);
        }

        /// <summary>
        /// Same read-compare-cache sequence for remote mode. An unsupported remote reads as Off.
        /// </summary>
        public MTBOnOff GetRemote()
        {
            if (!m_IsActive)
                throw new MTBException(MTBResource.Instance.GetResString("errNotActive"), MTBExceptionCode.NotActive);

            if (!m_HasRemote)
                return MTBOnOff.Off;

            if (!IsMonitoring)
            {
                MTBOnOff mtbOnOff = ReadRemote();
                OnRemoteChanged(mtbOnOff);
                m_Remote = mtbOnOff;
            }
            return m_Remote;
        }


        /// <summary>
        /// Read-only. It can only come from the default or from InitFromXML.
        /// </summary>
        public MTBLightPathLocations LightPathLocation
        {
            get
            {
                return m_LightPathLocation;
            }
        }

        public bool IsActive
        {
            get
            {
                return m_IsActive;
            }
            // Sets the flag directly, without raising MTBActiveChangedEvent and without taking
            // over any state, unlike SetActive.
            set
            {
                m_IsActive = value;
            }
        }

        /// <summary>
        /// Occured when lamp changed its 3200K voltage mode.
        /// </summary>
        public event MTBLamp3200KChangedHandler MTB3200KChangedEvent;

        /// <summary>
        /// Occured when lamp changed its On/Off state.
        /// </summary>
        public event MTBLampOnOffChangedHandler MTBOnOffChangedEvent;

        /// <summary>
        /// Occured when lamp changed its remote mode state.
        /// </summary>
        public event MTBLampRemoteChangedHandler MTBRemoteChangedEvent;

        /// <summary>
        /// Occured when the lamp active state changed.
        /// </summary>
        public event MTBLampActiveChangedHandler MTBActiveChangedEvent;

        #endregion
    }
}
