/*
 * Tracks whether an incubation sensor is present and notifies subscribers when that presence
 * changes. Callers read SensorIsAvailable, which polls the hardware through ReadSensorAvailable
 * only while the base class is not monitoring, and hands the fresh reading to
 * OnSensorAvailableChanged before storing it. That order matters: the change check compares the
 * new reading with the old stored value. Subscribers are kept in one multicast delegate that the
 * synchronized event accessors change and the notifier walks.
 */
using System;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Class to control a MTB 2004 / MTBCtrlIncubationSensor
    /// </summary>
    public class MTBCtrlIncubationSensor : ZENLELIO.MTB.MicControl.MTBCtrlContinual , IMTBIncubationSensor
    {
        #region Construction / Destruction

            public MTBCtrlIncubationSensor(MTBCtrlDevice device)
                : base(device)
            {

            }

        #endregion Construction / Destruction


        #region Data

            /// <summary>
            /// State whether SensorIsAvailable
            /// </summary>
            protected bool m_SensorIsAvailable;

            /// <summary>
            /// Multicast delegate that backs MTBSensorAvailableChangedEvent; it is null while
            /// nobody is subscribed.
            /// </summary>
            private MTBIncubationSensorAvailableChangedHandler m_SensorAvailableChangedHandlers;

        #endregion Data


        #region Methods

            /// <summary>
            /// Internal handler for event IMTBIncubationSensor.MTBSensorAvailableChanged
            /// </summary>
            /// <param name="available">New state of sensor availability</param>
            public void OnSensorAvailableChanged(bool available)
            {
                // Compares against the stored state, so callers must call this before they store
                // the new value, as SensorIsAvailable does; this method never updates
                // m_SensorIsAvailable itself.
                if (available == m_SensorIsAvailable)
                    return;     // no changes

                // GetInvocationList returns a snapshot array, so removing a failing handler inside
                // the loop does not disturb the enumeration. The field is read once, as other
                // threads subscribe and unsubscribe meanwhile.
                MTBIncubationSensorAvailableChangedHandler handlers = m_SensorAvailableChangedHandlers;
                if (handlers != null)
                 {
                     
                    // fire/invoke the event (call all the event handlers attached to this class)
                     foreach (MTBIncubationSensorAvailableChangedHandler eventSnk in handlers.GetInvocationList())
                     {
                         // Only exceptions thrown synchronously by FireAndForget reach this catch;
                         // the failing handler is then unsubscribed for good and the others are
                         // still called.
                         try
                         {
                             ZENLELIO.MTB.MicControl.AsyncHelper.FireAndForget(base.m_UniqueName, eventSnk, available);
                             
                         }
                         catch (System.Exception e)
                         {
                             // snk doesn't want to listen anymore ( event handler throw an exception)
                             // under the lock that the Synchronized accessors take
                             lock (this)
                                 m_SensorAvailableChangedHandlers -= eventSnk;
                             AsyncHelper.TraceEventException(e, m_SensorAvailableChangedHandlers);
                         }
                     }
                 }
             }

            /// <summary>
            /// Internal method to determine whether Sensor is available or not.
            /// </summary>
            /// <returns>Indicates if Sensor is available or not</returns>
            protected virtual bool ReadSensorAvailable()
            {
                // Base default reports no sensor; subclasses that talk to real hardware override
                // this.
                return false;
            }


            /// <summary>
            /// Indicates whether Sensor is Available or not
            /// </summary>
            public bool SensorAvailable
            {
                get { return m_SensorIsAvailable; }
                set 
                {
                    // Stores the value without raising the change event.
                    m_SensorIsAvailable = value; 
                }
            }


            /// <summary>
            /// Determine whether SensorIsAvailable or not
            /// </summary>
            /// <value>
            ///<description>
            ///<para><b>Indicates if Sensor is Available:</b></para>
            ///
            ///</description>
            ///</value>
            public bool SensorIsAvailable
            {
                get
                {
                    // While the base class is monitoring, the cached value is returned as is;
                    // otherwise the hardware is read on every get.
                    if (!IsMonitoring)
                    {
                        bool currentAvailability = this.ReadSensorAvailable();
                        OnSensorAvailableChanged(currentAvailability);
                        m_SensorIsAvailable = currentAvailability;
                    }
                    return m_SensorIsAvailable;
                }
            }

            /// <summary>
            /// Setup Available Changed event (interface method)
            /// </summary>
            /// <value>
            ///<description>
            ///<para><b>Sets Event:</b></para>
            ///
            ///</description>
            ///</value>
            public event MTBIncubationSensorAvailableChangedHandler MTBSensorAvailableChangedEvent
            {
                // Synchronized locks on this instance, so concurrent subscribe and unsubscribe
                // calls cannot lose a handler from the combined delegate.
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
                add { this.m_SensorAvailableChangedHandlers += value; }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
                remove { this.m_SensorAvailableChangedHandlers -= value; }
            }

        #endregion Methods

    }
}
