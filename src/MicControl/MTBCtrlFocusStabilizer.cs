/*
 * Implements a focus-stabilizer control component whose public API forwards to protected virtual
 * hooks, which here return neutral defaults (false, 0, Off, an empty array or null) so a
 * device-specific subclass supplies real behaviour. The period, on/off state, exclusive mode and
 * deviation getters read the device only when IsMonitoring is false, raise the matching change
 * event, and then store the value in a cache field; while monitoring, they return the cached field
 * without reading. The init and exclusive-mode setters check the lock before calling their hook
 * and throw MTBException when it fails. FinishInitialization must succeed before deviations can be
 * scaled, because it resolves the focus axis. Each event goes to every subscriber separately
 * through AsyncHelper, and a subscriber whose dispatch throws is unsubscribed.
 */
using System;
using System.Collections;

using ZENLELIO.MTB.Api;


namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Lock checks, monitoring state, m_Device, m_UniqueName and the command-mode table all come
    /// from MTBCtrlComponent.
    /// </summary>
    public class MTBCtrlFocusStabilizer : MTBCtrlComponent, IMTBFocusStabilizer
    {
        /// <summary>
        /// Cached periodic on/off state, paired with m_Reason; both are refreshed only by an
        /// unmonitored GetStabilizePeriodicallyOnOff.
        /// </summary>
        protected MTBOnOff m_OnOff;
        protected MTBFocusStabilizerPeriodicallyOnOffChangedReason m_Reason;
        /// <summary>
        /// Cached period, also used as the period by the one-argument StabilizePeriodically, so it
        /// stays 0 until something assigns it.
        /// </summary>
        protected uint m_Period;
        protected MTBOnOff m_ExclusiveMode;
        /// <summary>
        /// Focus axis resolved in FinishInitialization; GetDeviation dereferences it without a null
        /// check, so initialization must have succeeded first.
        /// </summary>
        protected MTBCtrlAxis m_Focus;
        /// <summary>
        /// Raw deviation in device units; it is converted to a unit only when GetDeviation is
        /// called.
        /// </summary>
        protected int m_Deviation;

        // *************************************************************************
        public MTBCtrlFocusStabilizer(MTBCtrlDevice device)
            : base(device)
        {
            // Each command name is mapped to the Synchronous mode in the base class's table of
            // available command-set modes.
            m_AvailableCmdSetModes["STABILIZENOW"] = MTBCmdSetModes.Synchronous;
            m_AvailableCmdSetModes["INITONCURRENTFOCUSPOSITION"] = MTBCmdSetModes.Synchronous;
            m_AvailableCmdSetModes["INITWITHSTABILIZINGDATA"] = MTBCmdSetModes.Synchronous;
        }


        //lint -e789 low value type can be used, not part of the TOSL Design
        // *************************************************************************
        public void OnMTBPeriodicallyOnOffChanged(MTBOnOff onOff, MTBFocusStabilizerPeriodicallyOnOffChangedReason reason)
        {
            // An event with no subscribers is null, and calling GetInvocationList on it would
            // throw.
            if (MTBPeriodicallyOnOffChangedEvent != null)
            {
                // Walking the invocation list dispatches each subscriber on its own, so a failure
                // for one does not stop delivery to the rest.
                foreach (MTBFocusStabilizerPeriodicallyOnOffChangedHandler Event in MTBPeriodicallyOnOffChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, Event, onOff, reason);
                    }
                    catch (Exception ex)
                    {
                        // Unsubscribing inside the loop is allowed because GetInvocationList
                        // returned an array snapshot, not the live delegate.
                        MTBPeriodicallyOnOffChangedEvent -= Event;
                        AsyncHelper.TraceEventException(ex, MTBPeriodicallyOnOffChangedEvent);
                    }
                }
            }
        }
        //*************************************************************************
        public void OnMTBPeriodChanged(uint period)
        {
            // The argument is compared with the cache before the caller updates it, so a repeated
            // value raises nothing: cached 30, read 30 gives no event, while read 60 raises the
            // event and the getter then stores 60.
            if (period == m_Period)
                return;
            if (MTBPeriodChangedEvent != null)
            {
                foreach (MTBFocusStabilizerPeriodChangedHandler Event in MTBPeriodChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, Event, period);
                    }
                    catch (Exception ex)
                    {
                        MTBPeriodChangedEvent -= Event;
                        AsyncHelper.TraceEventException(ex, MTBPeriodChangedEvent);
                    }
                }
            }
        }
        //*************************************************************************
        public void OnMTBDataChanged(byte[] data, MTBFocusStabilizerDataType type)
        {
            if (MTBDataChangedEvent != null)
            {
                foreach (MTBFocusStabilizerDataChangedHandler Event in MTBDataChangedEvent.GetInvocationList())
                {
                    try
                    {
                        // Unlike the other raisers, this one passes no m_UniqueName and uses
                        // FireAndForgetRaw.
                        AsyncHelper.FireAndForgetRaw(Event, data, type);
                    }
                    catch (Exception ex)
                    {
                        MTBDataChangedEvent -= Event;
                        AsyncHelper.TraceEventException(ex, MTBDataChangedEvent);
                    }
                }
            }
        }
        //*************************************************************************
        protected void OnMTBExclusiveModeChanged(MTBOnOff mode)
        {
            if (MTBExclusiveModeChangedEvent != null)
            {
                foreach (MTBFocusStabilizerExclusiveModeChangedHandler Event in MTBExclusiveModeChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, Event, mode);
                    }
                    catch (Exception ex)
                    {
                        MTBExclusiveModeChangedEvent -= Event;
                        AsyncHelper.TraceEventException(ex, MTBExclusiveModeChangedEvent);
                    }
                }
            }
        }
        //*************************************************************************
        protected void OnMTBDeviationChangedEvent(int deviation)
        {
            // Without a focus axis there are no scales to convert the deviation, so no deviation
            // event is raised at all.
            if (m_Focus == null)
                return;
            // The scaled positions are computed once and the same Hashtable is handed to every
            // subscriber.
            Hashtable ht = m_Focus.GetScaledPositions(deviation);
            if (MTBDeviationChangedEvent != null)
            {
                foreach (MTBFocusStabilizerDeviationChangedHandler Event in MTBDeviationChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, Event, ht); 
                    }
                    catch (Exception ex)
                    {
                        MTBDeviationChangedEvent -= Event;
                        AsyncHelper.TraceEventException(ex, MTBDeviationChangedEvent);
                    }
                }
            }
        }
        //lint +e789 //Warning 789: Assignment of 64-bit integral type ('long') to 32-bit integral type ('int')(MISRA -8, Essential Type Model)

        
        protected virtual MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizerPeriodicallyOnOffChangedReason reason)
        {
            // An out parameter must be assigned before returning, so the default reason is the
            // zero value of the enum.
            reason = 0;
            return MTBOnOff.Off;
        }
        
    
        /// <summary>
        /// Default hook reports failure; a subclass sends the real periodic on/off command with the
        /// given period.
        /// </summary>
        protected virtual bool StabilizePeriodicallyCmd(MTBOnOff onOff, uint period)
        {
            return false;
        }

        
        /// <summary>
        /// Default period of 0 flows into m_Period through an unmonitored Period get.
        /// </summary>
        protected virtual uint ReadPeriod()
        {
            return 0;
        }
        
        
        protected virtual bool SetPeriodCmd(uint period)
        {
            return false;
        }

        
        protected virtual bool StabilizeNowCmd(MTBCmdSetModes mode, int timeout)
        {
            return false;
        }

        
        /// <summary>
        /// The default empty array counts as failure, because every Init caller requires a non-null
        /// array of length greater than 0.
        /// </summary>
        protected virtual byte[] InitStabilizerPositionCmd(byte[] data, MTBCmdSetModes mode, int timeout)
        {
            return new byte[0];
        }
        
    
        /// <summary>
        /// Returned unchanged by GetStabilizerData, so callers receive null unless a subclass
        /// overrides it.
        /// </summary>
        protected virtual byte[] ReadStabilizerData(MTBFocusStabilizerDataType type)
        {
            return null;
        }
        
    
        /// <summary>
        /// Default deviation, which GetDeviation scales and returns like any other reading.
        /// </summary>
        protected virtual int ReadDeviation()
        {
            return Int32.MinValue;            
        }
        
        
        protected virtual bool SetExclusiveModeCmd(MTBOnOff onOff)
        {
            return false;
        }
        
        /// <summary>
        /// Reads the exlusive mode.
        /// </summary>
        /// <returns>
        /// the current exclusive mode.
        /// </returns>
        protected virtual MTBOnOff ReadExclusiveMode()
        {
            return MTBOnOff.Off;
        }


        // *************************************************************************
        public override bool FinishInitialization()
        {
            // The base class must finish first; if it fails, the focus axis is not looked up.
            if (!base.FinishInitialization()) 
                return false;

            //lint -save -e522
            m_Focus = (MTBCtrlAxis) m_Device.GetRootCtrl().GetComponentCtrl("MTBFocus");
            //lint -restore
            if (m_Focus == null) 
                return false ;
            // Initialization succeeds only when the root controller yields a component under
            // "MTBFocus" that casts to MTBCtrlAxis.
            return true ;
        }
        
        
        // *************************************************************************
        public bool StabilizePeriodically(MTBOnOff onOff)
        {
            // Uses the cached m_Period without reading the device, so call the Period getter first
            // to send the current device period.
            return StabilizePeriodicallyCmd(onOff, m_Period);
        }


        // *************************************************************************
        public bool StabilizePeriodically(MTBOnOff onOff, uint period)
        {
            return StabilizePeriodicallyCmd(onOff, period);
        }


        // *************************************************************************
        public MTBOnOff GetStabilizePeriodicallyOnOff(out MTBFocusStabilizerPeriodicallyOnOffChangedReason reason)
        {
            // While monitoring, the cached state and reason are returned with no device read and
            // no event.
            if (!IsMonitoring)
            {
                MTBFocusStabilizerPeriodicallyOnOffChangedReason readReason;
                MTBOnOff onOff = ReadStabilizePeriodically(out readReason);
                // There is no equality check here, unlike the period path, so every unmonitored
                // read raises the on/off event even when nothing changed.
                OnMTBPeriodicallyOnOffChanged(onOff, readReason);
                m_Reason = readReason;
                m_OnOff = onOff;
            }
            reason = m_Reason;
            return m_OnOff;
              
        }


        // *************************************************************************
        public uint Period
        {
            get
            {
                if (!IsMonitoring)
                {
                    uint period = ReadPeriod();
                    OnMTBPeriodChanged(period);
                    m_Period = period;
                }
                return m_Period;
            }
            set
            {
                // The bool from SetPeriodCmd is discarded, and neither m_Period nor the period
                // event changes here; the next unmonitored get reads the device.
                SetPeriodCmd(value);
            }
        }


        // *************************************************************************
        public bool StabilizeNow(MTBCmdSetModes mode)
        {
            // Overloads without a timeout pass -1 to the hook, as the Init overloads do.
            return StabilizeNowCmd(mode, -1);
        }


        // *************************************************************************
        public bool StabilizeNow(MTBCmdSetModes mode, int timeout)
        {
            return StabilizeNowCmd(mode, timeout);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(MTBCmdSetModes mode)
        {
            // Overloads without a client ID throw on any lock, while the clientID overloads throw
            // only when another client holds the lock.
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.LOCKED);
            // Passing null data selects the current-position init, whereas InitWithStabilizingData
            // passes caller bytes through the same hook.
            byte[] data = InitStabilizerPositionCmd(null, mode, -1);
            // Success means the hook returned at least one byte; null and empty arrays both yield
            // false.
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(MTBCmdSetModes mode, int timeout)
        {
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.LOCKED);
            byte[] data = InitStabilizerPositionCmd(null, mode, timeout);
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(string clientID, MTBCmdSetModes mode)
        {
            // With a client ID, the caller that holds the lock may proceed, and the error code is
            // WRONG_LOCKING_ID rather than LOCKED.
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WRONG_LOCKING_ID);
            byte[] data = InitStabilizerPositionCmd(null, mode, -1);
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(string clientID, MTBCmdSetModes mode, int timeout)
        {
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WRONG_LOCKING_ID);
            byte[] data = InitStabilizerPositionCmd(null, mode, timeout);
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(out byte[] data)
        {
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.LOCKED);
            // The out-data overloads always run synchronously and hand back whatever the hook
            // returned, including null or an empty array when the call fails.
            data = InitStabilizerPositionCmd(null, MTBCmdSetModes.Synchronous, -1);
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(out byte[] data, int timeout)
        {
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.LOCKED);
            data = InitStabilizerPositionCmd(null, MTBCmdSetModes.Synchronous, timeout);
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(string clientID, out byte[] data)
        {
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WRONG_LOCKING_ID);
            data = InitStabilizerPositionCmd(null, MTBCmdSetModes.Synchronous, -1);
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitOnCurrentFocusPosition(string clientID, out byte[] data, int timeout)
        {
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WRONG_LOCKING_ID);
            data = InitStabilizerPositionCmd(null, MTBCmdSetModes.Synchronous, timeout);
            return (data != null) && (data.Length > 0);
        }


        // *************************************************************************
        public bool InitWithStabilizingData(byte[] data, MTBCmdSetModes mode)
        {
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.LOCKED);
            // The caller's stabilizing data goes to the same hook as the current-position init,
            // and success is judged the same way.
            byte[] ret = InitStabilizerPositionCmd(data, mode, -1);
            return (ret != null) && (ret.Length > 0);
        }


        // *************************************************************************
        public bool InitWithStabilizingData(byte[] data, MTBCmdSetModes mode, int timeout)
        {
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.LOCKED);
            byte[] ret = InitStabilizerPositionCmd(data, mode, timeout);
            return (ret != null) && (ret.Length > 0);
        }


        // *************************************************************************
        public bool InitWithStabilizingData(string clientID, byte[] data, MTBCmdSetModes mode)
        {
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WRONG_LOCKING_ID);
            byte[] ret = InitStabilizerPositionCmd(data, mode, -1);
            return (ret != null) && (ret.Length > 0);
        }


        // *************************************************************************
        public bool InitWithStabilizingData(string clientID, byte[] data, MTBCmdSetModes mode, int timeout)
        {
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WRONG_LOCKING_ID);
            byte[] ret = InitStabilizerPositionCmd(data, mode, timeout);
            return (ret != null) && (ret.Length > 0);
        }


        // *************************************************************************
        public byte[] GetStabilizerData(MTBFocusStabilizerDataType type)
        {
            // Reads straight through the hook with no caching, no monitoring check and no
            // data-changed event.
            return ReadStabilizerData(type);
        }


        // *************************************************************************
        public double GetDeviation(string unit)
        {
            if (!IsMonitoring)
            {
                // Each unmonitored read raises the deviation event even when the value is
                // unchanged, because OnMTBDeviationChangedEvent does no comparison.
                int deviation = ReadDeviation();
                OnMTBDeviationChangedEvent(deviation);
                m_Deviation = deviation;
            }
            // The raw deviation is converted with the focus axis scale named by unit; when
            // monitoring, the last cached raw value is scaled.
            return m_Focus.PositionScales[unit].GetScaledValue(m_Deviation);
        }


        // *************************************************************************
        public bool SetExclusiveMode(MTBOnOff onOff)
        {
            // Exclusive mode follows the same lock rules as the Init methods and returns the
            // hook's result directly.
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.LOCKED);
            return SetExclusiveModeCmd(onOff); 
        }


        // *************************************************************************
        public bool SetExclusiveMode(string clientID, MTBOnOff onOff)
        {
            // Only a lock held by a different client blocks this call.
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.WRONG_LOCKING_ID);
            return SetExclusiveModeCmd(onOff); 
        }


        // *************************************************************************
        public MTBOnOff GetExclusiveModeOnOff()
        {
            if (!IsMonitoring)
            {
                MTBOnOff mode = ReadExclusiveMode();
                // The event is raised before the cache is updated, so subscribers see the new mode
                // while m_ExclusiveMode still holds the old one.
                OnMTBExclusiveModeChanged(mode);
                m_ExclusiveMode = mode;
            }
            return m_ExclusiveMode;
        }


        // *************************************************************************
        //
        // MTBPeriodicallyOn / OffEvent handling
        //
        public event MTBFocusStabilizerPeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;
        /// <summary>
        /// These events are raised only by the On* methods above, which run on unmonitored reads or
        /// when called from outside.
        /// </summary>
        public event MTBFocusStabilizerPeriodChangedHandler MTBPeriodChangedEvent;
        public event MTBFocusStabilizerDataChangedHandler MTBDataChangedEvent;
        public event MTBFocusStabilizerExclusiveModeChangedHandler MTBExclusiveModeChangedEvent;
        public event MTBFocusStabilizerDeviationChangedHandler MTBDeviationChangedEvent;
    }
}
