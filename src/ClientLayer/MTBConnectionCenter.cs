/*
 * Remoting entry point through which clients register, obtain the shared hardware root, and are
 * released. Login issues a GUID client ID. Init starts the hardware model on a pool thread, and
 * GetRoot or Logout collects the result of that start; GetRoot can also start the model
 * synchronously, and it marks its caller as the mic-control client. DisposeMTB tears the model
 * down only when no mic-control client remains, and a timer-driven heartbeat logs out clients that
 * do not answer. Most entry points are Synchronized on the instance, and two manual-reset events
 * keep start and disposal apart.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using ZENLELIO.MTB.ConfigControl;
using ZENLELIO.MTB.MicControl;

namespace ZENLELIO.MTB.ClientLayer
{
    /// <summary>
    /// Summary description for MTBConnection.
    /// </summary>
    public class MTBConnectionCenter : MarshalByRefObject,
        ZENLELIO.MTB.Api.IMTBConnection, ZENLELIO.MTB.Api.IMTBClientHeartbeat, IDisposable
    {
        #region Members
        private MTBClientManager m_MTBClientMgr;
        private MTBConfiguration m_MTBConfiguration;
        private MTBCtrlRoot m_MTBRoot;
        private MTBUtil m_MTBUtil;
        /// <summary>
        /// Points to the most recently constructed instance; the static ShutDownMTB reaches the
        /// server state through this field.
        /// </summary>
        private static MTBConnectionCenter m_ConnectionCenterSingleton;
        /// <summary>
        /// Stays null when the configured heartbeat time is zero or negative.
        /// </summary>
        private System.Timers.Timer m_HeartbeatTimer;
        /// <summary>
        /// A non-null value means that an asynchronous start begun by Init has not yet been
        /// collected by GetRoot or Logout. Calling EndInvoke on m_StartMTBAsyncResult yields the
        /// result of StartMTB.
        /// </summary>
        private StartMTBAsyncDelegate m_StartMTBAsync;
        private IAsyncResult m_StartMTBAsyncResult;
        /// <summary>
        /// StartMTB resets this event while it runs and DisposeMTB resets m_DisposeMTBEvent; each
        /// method waits on the other's event, so a start and a disposal never overlap.
        /// </summary>
        private ManualResetEvent m_StartMTBEvent;
        private ManualResetEvent m_DisposeMTBEvent;
        #endregion

        /// <summary>
        /// initializes the connection center object, should be called
        /// from MTBServer.dll
        /// </summary>
		public MTBConnectionCenter()
		{
            m_MTBClientMgr = new MTBClientManager();

			// create MTBConfiguration
			m_MTBConfiguration = new MTBConfiguration(m_MTBClientMgr);

			// create MTBUtil
			m_MTBUtil = new MTBUtil();

			m_ConnectionCenterSingleton = this;

			// Timer.Interval is in milliseconds. A missing or non-numeric setting makes
			// double.Parse throw, so the constructor fails.
			string sHeartbeatTime = ConfigurationManager.AppSettings["ClientHeartbeatTime"];
			double heartbeatTime = double.Parse(sHeartbeatTime);
			if (heartbeatTime > 0)
			{
				m_HeartbeatTimer = new System.Timers.Timer();
				m_HeartbeatTimer.Enabled = true;
				m_HeartbeatTimer.Interval = heartbeatTime;
				m_HeartbeatTimer.Elapsed += new ElapsedEventHandler(OnHeartbeatTimerElapsed);
			}

			// Both events start signaled so that the first StartMTB or DisposeMTB does not block.
			m_StartMTBEvent   = new ManualResetEvent(true);
			m_DisposeMTBEvent = new ManualResetEvent(true);
		}

		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, 
			Flags=System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
		public override object InitializeLifetimeService() 
		{
			// Returning null gives the remoting lease no expiry, so this hub stays reachable for
			// as long as the server process runs.
			return null;
		}

        #region MTB debugging
        /// Summary
        /// This will be the main switch for tracing
        public static System.Diagnostics.TraceSwitch MTBTraceSwitch
        {
            get { return m_MTBTraceSwitch; }
        }
        /// <summary>
        /// A static TraceSwitch whose level comes from the application configuration under the name
        /// "MTBTraceSwitch". The reflector and the hub check its TraceVerbose and TraceInfo levels.
        /// </summary>
        static System.Diagnostics.TraceSwitch m_MTBTraceSwitch =
               new System.Diagnostics.TraceSwitch(
                    "MTBTraceSwitch",
                    "Tracing the entire MTB server.");
        #endregion

        #region IMTBConnection events

        /// <summary>
        /// is raised to notify the clients that the mtb connection can be established
        /// </summary>
        public void OnMTBConnectionPossible()
        {
            // invoke all event target in an extra thread
            // that's also important because Server.DCA nedds always && no Race Condition && a possible ShutDown!
            if(m_MTBConnectionPossibleEvent != null)
            {
                // Subscribers are started one by one, so a failure in one does not stop the others
                // from being notified.
                foreach(ZENLELIO.MTB.Api.MTBConnectionPossibleHandler current in m_MTBConnectionPossibleEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget("MTBServer", current);
                    }
                    catch(Exception exc)
                    {
                        // A subscriber whose call could not be started is unsubscribed, so later
                        // notifications skip it.
                        m_MTBConnectionPossibleEvent -= current;
                        AsyncHelper.TraceEventException(exc, m_MTBConnectionPossibleEvent);
                    }
                }
            }
        }

        /// <summary>
        /// is raised to notify the clients that the configuration has changed
        /// </summary>
        /// <param name="componentNames">a string array containing the names of the ompononents that were removed</param>
        public void OnMTBConfigMismatch(Array componentNames)
        {
            // invoke all event target in an extra thread
            // that's also important because Server.DCA nedds always && no Race Condition && a possible ShutDown!
            if(m_MTBConfigMismatchEvent != null)
            {
                foreach(ZENLELIO.MTB.Api.MTBConfigMismatchHandler current in m_MTBConfigMismatchEvent.GetInvocationList())
                {
                    try
                    {
                        // The names array is wrapped as the single argument of the handler call.
                        AsyncHelper.FireAndForget("MTBServer", current, new object[1] { componentNames });
                    }
                    catch(Exception exc)
                    {
                        m_MTBConfigMismatchEvent -= current;
                        AsyncHelper.TraceEventException(exc, m_MTBConfigMismatchEvent);
                    }
                }
            }
        }
        #endregion

        #region Handle MTB Server development client

        // Shut down mtb in case of non regular program termination
        // (e.g. aborted or killed by XML port)
        public static void ShutDownMTB()
        {
            if (MTBTraceSwitch.TraceVerbose)
            {
                Trace.Indent();
                Trace.WriteLine("ShutDownMTB", "MTBConnectionCenter");
                Trace.Unindent();
            }
            // Nothing happens when no instance has been constructed yet. The clients are dropped
            // first, so a mic-control client still registered does not keep the model alive.
            if (m_ConnectionCenterSingleton != null)
            {
                m_ConnectionCenterSingleton.m_MTBClientMgr.Dispose();
                m_ConnectionCenterSingleton.DisposeMTB();
            }
        }
        #endregion

        #region MTB

        /// <summary>
        /// initializes mtb
        /// </summary>
		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		protected bool StartMTB()
		{
			bool bUpdated = false;
			try
			{
				// Resetting the event marks a start as running; DisposeMTB waits on it.
				m_StartMTBEvent.Reset();
				// Waits for any running disposal to finish, so the model is not built while it is
				// still being torn down.
				m_DisposeMTBEvent.WaitOne();
			
				// InitMTB fills m_MTBRoot through the ref argument. Its boolean result is passed
				// back to Init and GetRoot, which clear the root when it is false.
				bUpdated = m_MTBConfiguration.InitMTB(ref m_MTBRoot);
				// Prunes components and devices whose configuration changed and tells the clients,
				// before any client receives the root.
				ValidateMTBInit();
			}
			catch
			{
				// On any failure the half-built model is torn down, the root is cleared and the
				// exception is rethrown to the caller, or to EndInvoke for an asynchronous start.
				m_MTBConfiguration.DisposeMTB();
				m_MTBRoot = null;

				throw;
			}
			finally
			{
				// Set in the finally block, so a disposal waiting on this event resumes on success
				// and on failure alike.
				m_StartMTBEvent.Set();
			}

            // This line is reached only on success, after the catch has rethrown any failure.
            m_MTBRoot.SetClientManager(m_MTBClientMgr);
			return bUpdated;
		}
		
        /// <summary>
        /// disposes mtb
        /// </summary>
		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		protected void DisposeMTB()
		{
			if (MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("DisposeMTB", "MTBConnectionCenter");
				Trace.Indent();
			}

			try
			{
				// Marks a disposal as running and waits for any running start to end.
				m_DisposeMTBEvent.Reset();
				m_StartMTBEvent.WaitOne();

				// The early returns below still pass through the finally block, so
				// m_DisposeMTBEvent is always set again.
				if (m_MTBRoot == null)
					return;

				lock (m_MTBClientMgr.SyncRoot)
				{
					// While a client that obtained the root through GetRoot is still registered,
					// the hardware model is kept.
					if (m_MTBClientMgr.HasMicCtrlClient())
						return;
				}

				// The flag is read before the root is released, because it is no longer reachable
				// afterwards.
				bool sendExtendedMTBConnectionPossibleEvent = m_MTBRoot.ConfigurationHasChanged;

				m_MTBConfiguration.DisposeMTB();

				m_MTBRoot = null;

				// forward the possible extended MTBConnectionPossible event
				// so the clients get notified for not correct restorations and have to restart
				if(sendExtendedMTBConnectionPossibleEvent)
					OnMTBConnectionPossible();

                System.GC.Collect();    // start garbage collection to free RemoteProxies prior sending new wakeup-events
                Thread.Sleep(100);      // wait 100ms and let the GC do it's work
			}
			finally
			{
				m_DisposeMTBEvent.Set();
			}

			if (MTBTraceSwitch.TraceVerbose)
				Trace.Unindent();
		}
		
        /// <summary>
        /// validates mtb configuration
        /// </summary>
		private void ValidateMTBInit()
		{	
			if (m_MTBRoot.ConfigurationHasChanged)
			{	
				ArrayList removeDevices = new ArrayList();
				ArrayList delComponentNames = new ArrayList();
				
				// check all devices for configuration changes
				for (int iDevice=0; iDevice<m_MTBRoot.GetDeviceCount(); iDevice++)
				{
					// Component IDs are gathered first and removed only after the loop, so the
					// component indices stay valid while the loop runs.
					ArrayList removeComponents = new ArrayList();
					
					MTBCtrlDevice devCtrl = m_MTBRoot.GetDeviceCtrl(iDevice);

					// check every component for configuration changes
					// and remove all changed and unsupported components
					for (int iComponent = 0; iComponent < devCtrl.GetComponentCount(); iComponent++)
					{
						MTBCtrlComponent compCtrl = devCtrl.GetComponentCtrl(iComponent);

						// A changed component is reported to clients under its name, as if it had
						// been removed, and it is taken out of the light path at once.
						if (compCtrl.ConfigurationHasChanged)
						{
							// add the name to the string array, which is passed
							// with the MTBConfigMismatchEvent, as all changes
							// within the components area are notified like as
							// the componenet removed.
							delComponentNames.Add(compCtrl.Name);

							// wait with removing the component until removing of the
							// deviec, because removing a component can change the
							// collection of devices!!!!!!
							removeComponents.Add(compCtrl.ID);

							// remove all nodes which represent the component within
							// the light path
							compCtrl.RemoveLightPathNode();
						}
					}

					// if no component got removed by the component loop
					// above but the device itself has changed, add the
					// device name to the list of deleted components
					if (removeComponents.Count == 0 && devCtrl.ConfigurationHasChanged)
					{
						// add the name to the string array, which is passed
						// with the MTBConfigMismatchEvent, as all changes
						// within the components area are notified like as
						// the componenet removed.
						delComponentNames.Add(devCtrl.Name);

						// add this device to the list of devices to remove
						removeDevices.Add(iDevice);
					}
					
					// remove all corrupt (i.e. changed or unsupported) components
					// either now or before removing the device
					for (int i = 0; i < removeComponents.Count; i++)
						devCtrl.RemoveComponent((string)removeComponents[i]);
					
					// after removing all invalid components, the device
					// has to be removed, too, if no component is left
					// (unless the device itself is already listed)
					if (devCtrl.GetComponentCount() == 0 && !removeDevices.Contains(iDevice))
						// add this device to the list of devices to remove
						removeDevices.Add(iDevice);

					// The device flag is cleared whether the device stays or goes.
					devCtrl.ConfigurationHasChanged = false;
				}
				
				// remove all corrupt (i.e. changed or unsupported) devices
				// from the end of the list (highest indices first)
				for (int i = removeDevices.Count - 1; i >= 0; i--)
					m_MTBRoot.RemoveDevice((int)removeDevices[i]);

				// Devices are removed highest index first; for example, [1, 3] removes 3 and then
				// 1, so index 1 still refers to the right device. Clearing the root flag keeps
				// GetRoot from rejecting the root as ConfigInvalid. The mismatch event is then
				// raised with the collected names as a string array, even when the list is empty.
				m_MTBRoot.ConfigurationHasChanged = false;
				
				// forward the event so the clients get notified for not
				// correct restorations and have to restart
				OnMTBConfigMismatch(delComponentNames.ToArray(typeof(string)));
			}
		}
        #endregion

        #region Heartbeat
        protected void OnMTBClientHeartbeat()
		{
			lock (m_MTBClientMgr.SyncRoot)
			{
				// With no clients registered, no handler is called.
				if (m_MTBClientMgr.Count == 0)
					return;
			}

			ArrayList removeClient = new ArrayList();

			// With no heartbeat subscriber at all, no client can answer, so every registered
			// client is logged out.
			if (m_MTBClientHeartbeatEvent == null)
			{	// No one has implemented the event => all logged in clients will be removed
				if (MTBTraceSwitch.TraceVerbose)
					Trace.WriteLine("### Heartbeat: Event not implemented, so all clients will be removed! ###");

				lock (m_MTBClientMgr.SyncRoot)
				{
					foreach (DictionaryEntry de in m_MTBClientMgr)
					{
						MTBClient client = (MTBClient)de.Value;
						removeClient.Add(client.ID);
					}
				}
			}
			else
			{
				ArrayList answerHeartbeat = new ArrayList();

				// The handler's out parameter is written back into oArgs[0], which then holds the
				// ID of the answering client.
				object [] oArgs = new object[] {string.Empty};

				// Loop through all event clients
				foreach (Api.MTBClientHeartbeatHandler aHandler in m_MTBClientHeartbeatEvent.GetInvocationList())
				{
					try
					{
						// Each handler is called synchronously through reflection, so one slow
						// client delays the whole heartbeat round.
						aHandler.Method.Invoke(aHandler.Target, oArgs);
						answerHeartbeat.Add((string)oArgs[0]);
					}
					catch	
					{	// remove event handler!
						if (MTBTraceSwitch.TraceVerbose)
							Trace.WriteLine("### Heartbeat failed for a client (exception thrown)! ###");

						// A handler that throws is unsubscribed, and its client is then logged out
						// below because its ID is missing from the answers.
						// The event accessors are Synchronized on this instance, so the removal
						// takes the same lock.
						lock (this)
							m_MTBClientHeartbeatEvent -= aHandler;
					}
				}

				lock (m_MTBClientMgr.SyncRoot)
				{
					foreach (DictionaryEntry de in m_MTBClientMgr)
					{
						MTBClient client = (MTBClient)de.Value;
						// Clients whose ID no handler returned are collected here. The lock covers
						// only this enumeration, not the logouts.
						if (!answerHeartbeat.Contains(client.ID))
						{	// Did not answer => client will be removed!
							if (MTBTraceSwitch.TraceVerbose)
								Trace.WriteLine(string.Format("### Heartbeat failed for client {0} (did not answer)! ###", client.ID));

							removeClient.Add(client.ID);
						}
					}
				}
			}

			// Remove all clients, which may not be connected any more
			foreach (string ID in removeClient)
			{
				if (MTBTraceSwitch.TraceVerbose)
					Trace.WriteLine(string.Format("### Heartbeat: Start removing client {0}! ###", ID));
				
				// Logout runs after the enumeration has finished, because it removes entries from
				// the client dictionary, and removing entries while enumerating it would throw.
				Logout(ID);
			}
		}

		private void OnHeartbeatTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// System.Timers.Timer raises Elapsed on a thread-pool thread, not on a thread of the
			// caller.
			OnMTBClientHeartbeat();
		}

        #endregion

        static public string CallingAssemblyVersion
        {
            get
            {
                // Reads the file-version resource of the assembly that contains this class.
                string MTBAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(MTBAssemblyPath);

                return fvi.FileVersion;
            }
        }

        #region ZENLELIO.MTB.Api.IMTBConnection Members

        /// <summary>
        /// Handles login process for clients
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
		public void Login(string culture, out string ID)
		{
			if (MTBTraceSwitch.TraceVerbose)
				Trace.WriteLine("Login " + DateTime.Now, "MTBConnectionCenter");

            // setting the servers culture information is already set at
            // startup, i.e. changing client cultures doesn't propagate!

            if(!MTBResource.Instance.CultureIsSet)
            {
                // Only the first login after startup, or after the last logout, sets the server
                // culture; the cultures sent by later clients are ignored.
                MTBResource.Instance.CultureInfoString = culture;
            }

			lock (m_MTBClientMgr.SyncRoot)
			{
				// The new ID is a fresh GUID string, so it does not collide with any existing key.
				m_MTBClientMgr.CreateClient (out ID);
			}

			if (MTBTraceSwitch.TraceInfo)
				Debug.WriteLine("MTB server: client logged in.");
		}

        /// <summary>
        /// Handles logout for clients
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
		public void Logout(string ID)
        {
			if (MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("Logout", "MTBConnectionCenter");
				Trace.WriteLine("Client with ID " + ID + " starts to lock out.");
			}
			// A start begun by Init is collected first: the method polls every 10 ms until the
			// start completes, and a false result clears the root. Monitor.Wait gives up the
			// instance lock meanwhile (lock makes sure it is held, as Mono's remoting calls the
			// method without it), so the pending StartMTB can take it; another caller may
			// collect the start in that time.
			while (m_StartMTBAsync != null && !m_StartMTBAsyncResult.IsCompleted)
				lock (this) System.Threading.Monitor.Wait(this, 10);
			if ( m_StartMTBAsync != null)
			{
				// EndInvoke also rethrows any exception raised by StartMTB, so Logout can fail
				// here; the start counts as collected all the same.
				try
				{
					if (! m_StartMTBAsync.EndInvoke(m_StartMTBAsyncResult))
						m_MTBRoot = null;
				}
				finally
				{
					m_StartMTBAsync = null;
				}
			}

			lock (m_MTBClientMgr.SyncRoot)
			{
			    // The client is removed before DisposeMTB runs, so a departing mic-control client
			    // no longer blocks the teardown.
			    m_MTBClientMgr.DisposeClient (ID);
			}

            // dispose all client specific objects
			m_MTBConfiguration.DisposeClient(ID);

            AsyncHelper.DisposeClient(ID);

            // The model is kept while another mic-control client remains registered.
            DisposeMTB();
			// Once the last client has gone, the culture is reset so that the next Login can set
			// it again.
			if (m_MTBClientMgr.Count == 0)
				// Client initialized resource to no value => restore original resource info:
				MTBResource.Instance.ResetCultureInfo();

			System.Diagnostics.Trace.Flush();

			if (MTBTraceSwitch.TraceInfo)
				Debug.WriteLine("MTB server: client logged out.");
		}

        /// <summary>
        /// Returns an instance of MTBRoot specific to the
        /// given client.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.Synchronized)]
        public void Init(string ID)
		{
			if (MTBTraceSwitch.TraceVerbose)
				Trace.WriteLine("Init", "MTBConnectionCenter");


			// Does nothing when the model already exists or a start is still pending, so repeated
			// Init calls start the model at most once.
			if (m_MTBRoot != null)
				return;
			
            if(m_StartMTBAsync != null)
                return;

            lock (m_MTBClientMgr.SyncRoot)
            {
                // "MTBServer" always passes this check, because MTBClientManager.Contains treats
                // it as registered.
                if(!m_MTBClientMgr.Contains (ID))
				    throw new Api.MTBException(MTBResource.Instance.GetResString("errClientNotExists"),
					    Api.MTBExceptionCode.ClientNotExists, ID);
            }

            try
            {
                m_StartMTBAsync = new StartMTBAsyncDelegate (StartMTB);
                // StartMTB runs on a thread-pool thread; its result is collected later by GetRoot
                // or Logout through EndInvoke.
                m_StartMTBAsyncResult = m_StartMTBAsync.BeginInvoke (null, null);
				System.Threading.Thread.Sleep (50);
            }
            catch
			{
				m_MTBRoot = null;
				m_StartMTBAsync = null;
				throw;
			}
		}

        /// Return the MTBRoot object
		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		public Api.IMTBRoot GetRoot(string ID)
		{
			if (MTBTraceSwitch.TraceVerbose)
				Trace.WriteLine("GetRoot", "MTBConnectionCenter");
			
			lock(m_MTBClientMgr.SyncRoot)
			{
				if(!m_MTBClientMgr.Contains (ID))
					throw new Api.MTBException(MTBResource.Instance.GetResString("errClientNotExists"),
						Api.MTBExceptionCode.ClientNotExists, ID);
			}

			// A root that still carries the changed flag is refused with ConfigInvalid.
			if (m_MTBRoot != null && m_MTBRoot.ConfigurationHasChanged)
				throw new Api.MTBException(MTBResource.Instance.GetResString("errConfigInvalid"),
					Api.MTBExceptionCode.ConfigInvalid);

			// Starting with true means that, when no asynchronous start is pending and no root
			// exists, StartMTB is run synchronously below.
			bool bUpdated = true;
			try
			{
				// Monitor.Wait gives up the instance lock while polling (lock makes sure it is
				// held, as Mono's remoting calls the method without it), so the pending StartMTB
				// can take it; another caller may collect the start in that time.
				while (m_StartMTBAsync != null && !m_StartMTBAsyncResult.IsCompleted)
					lock (this) System.Threading.Monitor.Wait(this, 10);
				if (m_StartMTBAsync != null)
				{
					// When the pending start returns false, the root is cleared, and because
					// bUpdated is now false, no synchronous start is attempted; the caller
					// receives null.
					if (! (bUpdated = m_StartMTBAsync.EndInvoke(m_StartMTBAsyncResult)))
						m_MTBRoot = null;
			
					m_StartMTBAsync = null;
				}

				if (m_MTBRoot == null)
				{
					if (bUpdated)
					{
						if (! (bUpdated = StartMTB()))
							m_MTBRoot = null;
					}
				}
				// The client that obtains the root becomes the mic-control client, and from then
				// on DisposeMTB keeps the model alive while it is logged in.
				if (m_MTBRoot != null) // now not null -> clientId = Mic Control
				{
					m_MTBClientMgr.SetMicCtrlClient(ID);
				}
			}
			catch
			{
				// On any failure the root and the pending start are both dropped, so the next Init
				// or GetRoot starts the model from scratch.
				m_MTBRoot = null;
				m_StartMTBAsync = null;
				throw;
			}
			
			System.Diagnostics.Trace.Flush();
			return m_MTBRoot;
		}

		public void Close()
		{
		}

		/// <summary>
		/// Returns the MTB configuration
		/// </summary>
		public ZENLELIO.MTB.Api.IMTBConfiguration GetConfiguration(string ID)
		{
			// Unregistered IDs get null; every registered client shares the same configuration
			// object.
			lock (m_MTBClientMgr.SyncRoot)
			{
				if(m_MTBClientMgr.Contains (ID))
					return m_MTBConfiguration;
				else
					return null;
			}
		}
		
		/// <summary>
		/// Returns the MTB firmware settings
		/// </summary>
		public ZENLELIO.MTB.Api.IMTBFwSettings GetFwSettings(string ID)
		{
			return null;
		}

		/// <summary>
		/// Returns the MTB mics util
		/// </summary>
		public ZENLELIO.MTB.Api.IMTBUtil GetUtil(string ID)
		{
			lock (m_MTBClientMgr.SyncRoot)
			{
				if(m_MTBClientMgr.Contains (ID))
					return m_MTBUtil;
				else
					return null;
			}
		}

		/// <summary>
		/// Returns the MTB Monitor.
		/// </summary>
		public ZENLELIO.MTB.Api.IMTBMonitor GetMTBMonitor(string ID)
		{
			lock (m_MTBClientMgr.SyncRoot)
			{
				if(m_MTBClientMgr.Contains (ID))
					return MTBMonitor.Instance;
				else
					return null;
			}
		}
		#endregion

        #region properties

		public string ID
		{
			get
			{
				return "";
			}
		}

		public string MTBVersion
		{
            get { return CallingAssemblyVersion; }
        }

		public string AvailableAssemblies
		{
			get
			{
				StringBuilder assemblies = new StringBuilder();

                string MTBPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				// Lists the version of every DLL in the server's own directory, one per line.
				string[] DLLs = System.IO.Directory.GetFileSystemEntries(MTBPath, "*.dll");

				foreach (string DLL in DLLs)
				{
					FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(DLL);
					assemblies.Append(System.IO.Path.GetFileName(fvi.FileName) + ", Version=" + fvi.FileVersion + "\r\n");
				}
				// Each line ends in CRLF; these two characters are cut from the end of the last
				// line.
				assemblies.Remove(assemblies.Length - 2, 2);
				return assemblies.ToString();
			}
		}

		public string LoadedAssemblies
		{
			get
			{
				StringBuilder loadedAssemblies = new StringBuilder();
				System.Reflection.Assembly[] assemblies = System.AppDomain.CurrentDomain.GetAssemblies();
				foreach (System.Reflection.Assembly assembly in assemblies)
					loadedAssemblies.Append (assembly.ToString() + "\r\n");

				// As in AvailableAssemblies, the trailing CRLF of the last entry is removed.
				loadedAssemblies.Remove(loadedAssemblies.Length - 2, 2);
				return loadedAssemblies.ToString();
			}
		}

		#endregion

		#region delegates & events

        //declare an delegate variable
		private ZENLELIO.MTB.Api.MTBConnectionPossibleHandler m_MTBConnectionPossibleEvent;
		//declare events
		public event ZENLELIO.MTB.Api.MTBConnectionPossibleHandler MTBConnectionPossibleEvent
		{
			// The Synchronized accessors lock the instance, the same monitor that StartMTB, Login
			// and the other Synchronized members use.
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add{ m_MTBConnectionPossibleEvent += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{ m_MTBConnectionPossibleEvent -= value; }
		}

		//declare an delegate variable
		private ZENLELIO.MTB.Api.MTBConfigMismatchHandler m_MTBConfigMismatchEvent;
		//declare events
		public event ZENLELIO.MTB.Api.MTBConfigMismatchHandler MTBConfigMismatchEvent
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add{ m_MTBConfigMismatchEvent += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{ m_MTBConfigMismatchEvent -= value; }
		}

		//declare an delegate variable
		private ZENLELIO.MTB.Api.MTBClientHeartbeatHandler m_MTBClientHeartbeatEvent;
		//declare events
		public event ZENLELIO.MTB.Api.MTBClientHeartbeatHandler MTBClientHeartbeat
		{
			// The heartbeat handlers stored in m_MTBClientHeartbeatEvent are called on each timer
			// tick. A handler that throws is removed by OnMTBClientHeartbeat.
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add{ m_MTBClientHeartbeatEvent += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{ m_MTBClientHeartbeatEvent -= value; }
		}
		#endregion
		
		#region IDisposable Members

		protected virtual void Dispose(bool disposing)
		{
			if (MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("Dispose", "MTBCConnectionCenter");
				Trace.Indent();
			}

			// DisposeMTB runs before the events are closed, because it waits on m_StartMTBEvent,
			// and after the clients are dropped, because a mic-control client keeps the model.
			if(disposing)
			{
				// Dispose managed resources
                m_MTBClientMgr.Dispose();
                DisposeMTB();
				m_DisposeMTBEvent.Close();
				m_StartMTBEvent.Close();
				if (m_HeartbeatTimer != null)
					m_HeartbeatTimer.Close();
			}

			if (MTBTraceSwitch.TraceVerbose)
				Trace.Unindent();
		}

		public void Dispose() 
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}

	/// <summary>
	/// Registered clients, keyed by their GUID string. Callers lock SyncRoot around reads and
	/// changes.
	/// </summary>
	public class MTBClientManager : DictionaryBase, System.IDisposable 
	{
		public MTBClient this[string key] 
        {
			// For an unknown key the inner Hashtable returns null, so the cast yields null rather
			// than throwing.
			get{ return (MTBClient)this.Dictionary[key]; }
			set{ this.Dictionary[key] = value; }
		}

        #region IDictionary Members

		public bool Contains(string key)
		{
			// "MTBServer" counts as registered although it is never stored, so ID checks pass for
			// it.
			if (key == "MTBServer")
				return true;
			
            return this.Dictionary.Contains(key);
		}

		public void Remove(string key)
		{
			// disposes all open operations (implementation of MTBClient.Dispose)
			this.DisposeClient(key);
		}

        #endregion

        #region SyncRoot wrapper

        /// <summary>
        /// Exposes the inner dictionary's lock object, so the hub and this class guard the same
        /// collection.
        /// </summary>
        public object SyncRoot { get { return this.Dictionary.SyncRoot; } }

        #endregion

        #region Client creation & disposal

        public void CreateClient (out string ID)
        {
            MTBClient newClient = new MTBClient ();
            newClient.ID = System.Guid.NewGuid ().ToString ();
            ID = newClient.ID;
            this.Dictionary.Add (ID, newClient);
        }

        public void DisposeClient (string ID)
        {
            this.Dictionary.Remove (ID);
        }

        public void SetMicCtrlClient(string ID)
        {
            // ID must be registered; for an unknown ID the indexer returns null and setting the
            // flag throws.
            this [ID].IsMicControl = true;
        }

        public bool HasMicCtrlClient()
        {
            // True as soon as any registered client has been marked as mic control by GetRoot.
            foreach (DictionaryEntry entry in this.Dictionary)
            {
                MTBClient client = (MTBClient)entry.Value;
                if (client.IsMicControl)
                    return true;
            }
            return false;
        }

        #endregion
        
        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
		{
			// Disposing only empties the collection.
			Clear();
		}

		public void Dispose() 
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		public ICollection Keys
		{
			get
			{
				// Keys and Values are the inner dictionary's collections, not copies.
				return this.Dictionary.Keys;
			}
		}

		public ICollection Values
		{
			get
			{
				return this.Dictionary.Values;
			}
		}
	}
}
