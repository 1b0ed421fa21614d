/*
 * Keeps a pool of bus process IDs taken from a Port so that clients can borrow and return them
 * without asking the server each time. GetFromServer fills the pool up front, RequestID reuses a
 * free pooled ID or fetches a new one, ReleaseID marks it free again, and ReleaseToServer gives
 * every ID back to the port. IDs requested with a nonzero timeout are counted in
 * m_NumOfExpiringIDs; while that count is positive a repeating timer checks each such ID and frees
 * it once its timeout has passed, calling the client's callback. The timer runs on another thread,
 * so the pool dictionary is the lock object for every change.
 */
using System;
using CZCANSRVLib;
using System.Collections.Generic;
using System.Diagnostics;


namespace ZENLELIO.MTB.MicControl
{
    public class ProcessIDs
    {

        #region Constants

        /// <summary>
        /// Number of IDs GetFromServer tries to fetch, and the dictionary's starting capacity; the
        /// pool can grow past it when RequestID fetches more.
        /// </summary>
        internal const int NUMOFPIDS = 5;
        /// <summary>
        /// Timer period in milliseconds, so an expired ID is freed up to about 200 ms after its
        /// timeout passes.
        /// </summary>
        internal const int TIMEOUTINTERVAL = 200;

        #endregion Constants


        #region Data

        private Dictionary<short, ProcessID> m_ProcessIDs;
        private Port m_CanPort;
        private System.Timers.Timer m_TimeoutTimer;
        /// <summary>
        /// Count of IDs handed out with a nonzero timeout and not yet freed; the timer is enabled
        /// only while it is positive.
        /// </summary>
        private int m_NumOfExpiringIDs;

        #endregion Data


        #region Construction / Destruction

        public ProcessIDs()
        {
            m_ProcessIDs = new Dictionary<short, ProcessID>(NUMOFPIDS);
            m_TimeoutTimer = new System.Timers.Timer(TIMEOUTINTERVAL);
            // System.Timers.Timer repeats by default and raises Elapsed on a thread-pool thread,
            // which is why OnTimeoutTimerElapsed takes the same lock as the request methods.
            m_TimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimeoutTimerElapsed);
        }

        public ProcessIDs(Port canPort) : this()
        {
            GetFromServer(canPort);
        }

        #endregion
    

        #region Methods
        public void GetFromServer(Port canPort)
        {
            m_CanPort = canPort;

            // Get ProcessIDs
            for (int idCount = 0; idCount < NUMOFPIDS; idCount++)
            {

                short newPID = canPort.GetProcID();
                // A zero ID from the port means no more IDs are available; the pool keeps whatever
                // was fetched so far, possibly none.
                if (newPID == 0)
                {
                    // can process IDs exhausted
                    return;
                }
                ProcessID newProcessID = new ProcessID(newPID);
                // Dictionary.Add throws if the port returns an ID that is already in the pool.
                m_ProcessIDs.Add(newPID, newProcessID);

            }

        }
        public void ReleaseToServer()
        {

          // Stopped first so no timeout check runs while the pool is being emptied.
          m_TimeoutTimer.Enabled = false;

          lock (m_ProcessIDs)
          {
            foreach (KeyValuePair<short, ProcessID> keyValPair in m_ProcessIDs)
            {
              m_CanPort.ReleaseProcID(keyValPair.Value.Value);
            }
            m_ProcessIDs.Clear();
            // Resets the expiry count to match the now empty pool, under the same lock as
            // RequestID counts; a later RequestID fetches new IDs from the port.
            m_NumOfExpiringIDs = 0;
          }

      }

      /// <summary>
      /// Request by server
      /// </summary>
      public short RequestID()
      {
        // No timeout, callback, client or tag, so this ID never expires and never enables the
        // timer.
        return this.RequestID(0, null, string.Empty, null);
      }

      /// <summary>
      /// Request by client (optional with timeout for automatically release)
      /// </summary>
      public short RequestID(int timeout, ProcessIDTimeoutFunc timeoutFunc, string clientID, object tag)
      {
        short requestedPID = 0;

        lock (m_ProcessIDs)
        {
          // Check if previously allocated id is available again
          foreach (KeyValuePair<short, ProcessID> keyValPair in m_ProcessIDs)
          {
            // Reuses the first free ID in dictionary order; Request stamps a new request time, so
            // any earlier timeout restarts.
            if (!keyValPair.Value.IsRequested)
            {
              keyValPair.Value.Request(timeout, timeoutFunc, clientID, tag);
              requestedPID = keyValPair.Value.Value;
              break;
            }

          }

          // Zero means no free pooled ID; the port is asked next and may return 0 too, which is
          // passed back to the caller as failure.
          if (requestedPID == 0)
          {
            // No suitable allocated id found, get new one
            requestedPID = m_CanPort.GetProcID();


            if (requestedPID != 0)
            {
              ProcessID processID = new ProcessID(requestedPID, true, timeout, timeoutFunc, clientID, tag);
              m_ProcessIDs.Add(requestedPID, processID);
            }
          }

          // Only granted IDs with a timeout are counted, so the timer never runs for IDs that
          // cannot expire.
          if (requestedPID != 0 && timeout != 0)
          {
            m_NumOfExpiringIDs++;
          }

          if (m_NumOfExpiringIDs > 0)
          {
            m_TimeoutTimer.Enabled = true;
          }

        }


        return requestedPID;

      }

      public void ReleaseID(short ID)
      {
        ProcessID processID;

        lock (m_ProcessIDs)
        {
          // Unknown IDs and IDs that are already free are ignored, so releasing twice does not
          // decrement the count twice.
          if (m_ProcessIDs.TryGetValue(ID, out processID))
          {
            if (processID.IsRequested)
            {
              processID.IsRequested = false;
              if (processID.Timeout != 0)
              {
                m_NumOfExpiringIDs--;
              }
            }
          }

          // Also runs when no ID matched, which keeps the timer off whenever nothing can expire.
          if (m_NumOfExpiringIDs <= 0)
          {
            m_TimeoutTimer.Enabled = false;
          }


        }
      }

            private void OnTimeoutTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
            {
                lock (m_ProcessIDs)
                {
                    foreach (KeyValuePair<short, ProcessID> keyValPair in m_ProcessIDs)
                    {
                        // Free IDs and IDs without a timeout are skipped; for example, an ID
                        // requested with timeout 1000 at time T is freed on the first tick at or
                        // after T plus 1000 ms.
                        if (keyValPair.Value.IsRequested && keyValPair.Value.Timeout != 0)
                        {
                            // The callback runs on the timer thread while the pool lock is held,
                            // so other requests and releases wait until it returns.
                            if (keyValPair.Value.CheckTimeouted())
                            {
                                // Timeout was reached and TimeoutFunc called
                                m_NumOfExpiringIDs--;
                            }
                        }
                    }

                    if (m_NumOfExpiringIDs <= 0)
                    {
                        m_TimeoutTimer.Enabled = false;
                    }

                }
            }
            // check if client has already requested a process id
            public bool RequestedForClient(string clientID)
            {
                lock (m_ProcessIDs)
                {
                    foreach (KeyValuePair<short, ProcessID> keyValPair in m_ProcessIDs)
                    {
                        // A null or empty client ID never matches, so server requests made through
                        // RequestID() never count as client requests.
                        if (keyValPair.Value.IsRequested && !string.IsNullOrEmpty(keyValPair.Value.ClientID) && keyValPair.Value.ClientID == clientID)
                        {
                            return true;
                        }
                    }
                }
                return false;

            }

            public void SetTag(short ID, object tag)
            {
                ProcessID processID;
                // An unknown ID is ignored; the tag is stored whether or not the ID is currently
                // requested.
                lock (m_ProcessIDs)
                {
                    if (m_ProcessIDs.TryGetValue(ID, out processID))
                    {
                        processID.Tag = tag;
                    }
                }
            }

            public object GetTag(short ID)
            {
                ProcessID processID;
                lock (m_ProcessIDs)
                {
                    if (m_ProcessIDs.TryGetValue(ID, out processID))
                    {
                        return processID.Tag;
                    }
                }
                // Null both for an unknown ID and for an ID whose tag is null.
                return null;
            }

        #endregion Methods
    }

    #region Helper class
    /// <summary>
    /// One pooled process ID together with its current borrower: request state, timeout, expiry
    /// callback, client name, tag and the time of the last change of request state.
    /// </summary>
    internal class ProcessID
    {
        #region Data

        private short m_Value;
        private bool m_IsRequested;
        private int m_Timeout;
        // Method to be called when timeout elapsed
        private ProcessIDTimeoutFunc m_TimeoutFunc;
        // Time stamp when process ID was requested
        private DateTime m_RequestTime;
        private string m_ClientID;
        private object m_Tag;
        #endregion Data

        #region Construction / Destruction
        public ProcessID(short value)
        {
            m_Value = value;
        }
        public ProcessID(short value, bool isRequested, int timeout, ProcessIDTimeoutFunc timeoutFunc, string clientID, object tag)
            : this(value)
        {
            // Goes through the property setter so the request time is stamped when the pool adds
            // an already requested ID.
            IsRequested = isRequested;
            Timeout = timeout;
            TimeoutFunc = timeoutFunc;
            ClientID = clientID;
            Tag = tag;
        }
        #endregion Construction / Destruction

        #region Properties

        // Process ID
        public short Value
        {
            get { return m_Value; }
        }

        // Client / Server requests Process ID
        public bool IsRequested
        {
            get { return m_IsRequested; }
            // Every assignment stamps the current time, including setting false, so the stamp
            // records the last change of request state.
            set
            {
                // Save time stamp if process ID is requested
                m_RequestTime = DateTime.Now;
                m_IsRequested = value;
            }
        }

        public int Timeout
        {
            get { return m_Timeout; }
            set { m_Timeout = value; }
        }

        // Method to be called when timeout elapsed
        public ProcessIDTimeoutFunc TimeoutFunc
        {
            get { return m_TimeoutFunc; }
            set { m_TimeoutFunc = value; }
        }

        public string ClientID
        {
            get { return m_ClientID; }
            set { m_ClientID = value; }
        }

        public object Tag
        {
            get { return m_Tag; }
            set { m_Tag = value; }
        }
        #endregion Properties

        #region Methods
        public void Request(int timeout, ProcessIDTimeoutFunc timeoutFunc, string clientID, object tag)
        {
            // Set first so the time stamp that CheckTimeouted measures from is taken at the moment
            // of the request.
            IsRequested = true;
            Timeout = timeout;
            TimeoutFunc = timeoutFunc;
            ClientID = clientID;
            Tag = tag;
        }

        // Check if timeout elapsed and call TimeoutFunc if applicable
        // returns TRUE if timeout elapsed and TimeoutFunc was called
        // returns FALSE if timeout was not elapsed
        public bool CheckTimeouted()
        {

            // Example: with Timeout 500 and a request at time T, this stays false until T plus 500
            // ms; a zero timeout would be true at once, which is why the caller skips such IDs.
            if (m_RequestTime + TimeSpan.FromMilliseconds(m_Timeout) <= DateTime.Now)
            {
                // Writes the field directly so the request time is left untouched; a nonzero
                // timeout needs a non-null callback, since the callback is invoked without a
                // check.
                m_IsRequested = false;
                m_TimeoutFunc();
                return true;
            }
            return false;
        }
        #endregion Methods
    }
    #endregion Helper class
}
