using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Runtime.Remoting;
using System.Threading;
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
	#region class MTBCtrlChanger
	/// <summary>
	/// Ist die Basis-Klasse für alle Changer (Revolver).
	/// 
	/// Die folgenden Member werden in einer Instanz einer Changer-Klasse gefüllt:
	/// 	m_Position;
	///		m_SettledPosition;
	///		m_SettledEvent;
	///		m_TargetPosition;
	/// </summary>
	public class MTBCtrlChanger : MTBCtrlComponent, IMTBChanger
	{

		#region events
		/// <summary>
		/// MTBPositionChangedEvent Delegation.
		/// </summary>
		public event MTBChangerPositionChangedHandler MTBPositionChangedEvent;
		
		/// <summary>
		/// MTBTargetPositionChangedEvent Delegation.
		/// </summary>
		public event MTBChangerTargetPositionChangedHandler MTBTargetPositionChangedEvent;

		/// <summary>
		/// MTBPositionSettledEvent Delegation.
		/// </summary>
		public event MTBChangerPositionSettledHandler MTBPositionSettledEvent;

		/// <summary>
		/// MTBElementConfigurationChangedEvent Delegation.
		/// </summary>
		public event MTBChangerElementConfigurationChangedHandler MTBElementConfigurationChangedEvent;

		/// <summary>
		/// MTBElementConfigurationFinishedEvent Delegation.
		/// </summary>
		public event MTBChangerElementConfigurationFinishedHandler MTBElementConfigurationFinishedEvent;

		#endregion

		#region members
		/// <summary>
		/// Position-Count-Member (1..x)
		/// </summary>
		protected short m_MaxPosition;
		
		/// <summary>
		/// Array der Revolver-Elemente.
		/// </summary>
		protected MTBCtrlChangerElement[] m_Elements;
		#endregion

		#region con-/destructor
		/// <summary>
		/// Konstruktor der MTBCtrlChanger-Klasse.
		/// </summary>
		/// <param name="device">device</param>
		public MTBCtrlChanger(MTBCtrlDevice device) : base(device)
		{
			// -1 means no configuration has been loaded yet; InitFromXML sets the real count.
			m_MaxPosition = -1;
			//MTBCmdSetModes für SETPOSITION-Kommando festlegen
			m_AvailableCmdSetModes["SETPOSITION"] = (MTBCmdSetModes.mtbAsync | MTBCmdSetModes.mtbBlock);
		}
		#endregion

		#region public methods
		/// <summary>
		/// On position changed.
		/// </summary>
		/// <param name="position">the position.</param>
		public override void OnPositionChanged(int position)
		{
			// Events fire only on a real change; the short cast in the event payload assumes
			// positions fit in 16 bits.
			if (position == m_Position)
			{
				// Gleiche Position wie zuvor --> nichts wurde geändert
				return;
			}
			if (MTBPositionChangedEvent != null)
			{
				foreach (MTBChangerPositionChangedHandler fire in MTBPositionChangedEvent.GetInvocationList())
				{
					// --> NOTE: "If you raise an event using asynchronous invocation and use a fire-and-forget pattern,
					// then the last statement left to execute on a secondary thread will be a call to EndInvoke,
					// which will perform the cleanup after the asynchronous call to the delegate. This call might
					// occasionally block for a short period because it has to wait for the target method to return. It
					// can only return when the target method that was called asynchronously has finished executing."
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, fire, new object[] { (short)position });
					}
					catch (Exception ex)
					{
						MTBPositionChangedEvent -= fire;
						AsyncHelper.TraceEventException(ex,MTBPositionChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// On target position changed.
		/// <param name="targetPosition">The target position.</param>
		/// </summary>
		public virtual void OnTargetPositionChanged(short targetPosition)
		{
			// The order matters: the settle signal is cleared and the settled position set to
			// int.MinValue first, so that the next OnPositionSettled always counts as a change
			// even when it lands on the old position.
			m_SettledEvent.Reset();
			m_SettledPosition = int.MinValue;
			// The component is marked busy before subscribers are notified.
			m_Device.UpdateComponentIsBusy(m_ID, BusyState.BusyForced);

			if (MTBTargetPositionChangedEvent != null)
			{
				foreach (MTBChangerTargetPositionChangedHandler fire in MTBTargetPositionChangedEvent.GetInvocationList())
				{
					// --> NOTE: "If you raise an event using asynchronous invocation and use a fire-and-forget pattern,
					// then the last statement left to execute on a secondary thread will be a call to EndInvoke,
					// which will perform the cleanup after the asynchronous call to the delegate. This call might
					// occasionally block for a short period because it has to wait for the target method to return. It
					// can only return when the target method that was called asynchronously has finished executing."
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, fire, new object[] { targetPosition });
						// Expliziter Aufruf in Kombination mit System.MarshalByRefObject (an- und abmelden);
						// a local subscriber has no proxy.
						if (RemotingServices.IsTransparentProxy(fire.Target))
							RemotingServices.GetObjRefForProxy((MarshalByRefObject)fire.Target);
					}
					catch(Exception ex)
					{
						MTBTargetPositionChangedEvent -= fire;
						AsyncHelper.TraceEventException(ex,MTBTargetPositionChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// OnPositionSettled methods sets Event Objects, is called from MTBConnectionCenter
		/// </summary>
		/// <param name="position">Actual position</param>
		public override void OnPositionSettled(int position)
		{
			// Settling ends the move, so the target is cleared to int.MinValue before the
			// duplicate check can return early.
			m_TargetPosition = int.MinValue;

			if (position == m_SettledPosition)
			{
				//nichts wurde gemacht als vorher
				return;
			}
			if (MTBPositionSettledEvent != null)
			{
				foreach (MTBChangerPositionSettledHandler fire in MTBPositionSettledEvent.GetInvocationList())
				{
					// --> NOTE: "If you raise an event using asynchronous invocation and use a fire-and-forget pattern,
					// then the last statement left to execute on a secondary thread will be a call to EndInvoke,
					// which will perform the cleanup after the asynchronous call to the delegate. This call might
					// occasionally block for a short period because it has to wait for the target method to return. It
					// can only return when the target method that was called asynchronously has finished executing."
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, fire, new object[] { (short)position });
					}
					catch (Exception ex)
					{
						MTBPositionSettledEvent -= fire;
						AsyncHelper.TraceEventException(ex,MTBPositionSettledEvent);
					}
				}
			}
		}

		/// <summary>
		/// On elements configuration changed.
		/// </summary>
		public void OnElementConfigurationChanged()
		{
			if (MTBElementConfigurationChangedEvent != null)
			{
				//NOTE: Die Delegates des Events werden diesmal synchron aufgerufen!
				Delegate[] delegates = MTBElementConfigurationChangedEvent.GetInvocationList();

				// One wait handle per subscriber; each one is signalled when its handler
				// acknowledges.
				ManualResetEvent[] events = new ManualResetEvent[delegates.Length];

				int k = 0;
				foreach (Delegate pDelegate in delegates)
				{
					ManualResetEvent resetEvent = new ManualResetEvent(false);
					AsyncHelper.FireAcknowledge(pDelegate,resetEvent,new object[] { });
					events[k++] = resetEvent;
				}

				//Warten auf den resetEvent... timeout losst schlagen
				WaitHandle.WaitAll(events,4000,false);

				for(int i=0;i<events.Length;i++)
				{
					// The handles are closed even for handlers that have not finished yet.
					events[i].Close();
				}
			}
		}

		/// <summary>
		/// On elements configuration finished.
		/// </summary>
		public void OnElementConfigurationFinished()
		{
			if (MTBElementConfigurationFinishedEvent != null)
			{
				foreach (MTBChangerElementConfigurationFinishedHandler fire in MTBElementConfigurationFinishedEvent.GetInvocationList())
				{
					// --> NOTE: "If you raise an event using asynchronous invocation and use a fire-and-forget pattern,
					// then the last statement left to execute on a secondary thread will be a call to EndInvoke,
					// which will perform the cleanup after the asynchronous call to the delegate. This call might
					// occasionally block for a short period because it has to wait for the target method to return. It
					// can only return when the target method that was called asynchronously has finished executing."
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, fire, new object[] { });
					}
					catch (Exception ex)
					{
						MTBElementConfigurationFinishedEvent -= fire;
						AsyncHelper.TraceEventException(ex,MTBElementConfigurationFinishedEvent);
					}
				}
			}
		}

		#endregion

		#region public methods - IMTBComponent implementation
		/// <summary>
		/// Auslesen der aktuellen Position (Implementations for component objects).
		/// </summary>
		/// <returns>Aktuelle Position.</returns>
		protected virtual int ReadPosition()
		{
			// A manual changer cannot be read, so the last value that was set stands in for the
			// reading; other motorizations return -1 in this base class.
			if (m_Motorization == MTBMotorization.mtbManual)
			{
				// Manuell --> Letzter Wert
				return m_Position;
			}
			return -1;
		}

		/// <summary>
		/// Setzt virtual für Basis-Klassen MTBCtrlChanger
		/// </summary>
		/// <param name="position">position</param>
		/// <param name="mode">mode</param>
		/// <param name="timeout">timeout</param>
		/// <returns>true</returns>
		protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
			switch (m_Motorization)
			{
				case MTBMotorization.mtbManual:
					// In manual mode, setting the current position again returns false and raises
					// no events.
					if (position == m_Position)
					{
						return false;
					}
					// UpdatePosition runs before UpdateSettled so that subscribers see the
					// position change first and the settled notification after it.
					UpdatePosition(position);
					UpdateSettled(position);
					break;
				case MTBMotorization.mtbAutomatic:
					// This base class cannot drive automatic hardware, so it must be overridden
					// for that mode.
					throw new MTBException(MTBResource.Instance.GetResString("errPositionSet"), MTBExceptionCode.mtbPositionSetIllegCompId);
				case MTBMotorization.mtbAutomaticWithoutMonitoring:
					// NOTE: Bei diesem Typ sollte aber auf jeden Fall
					// auch von Connect sofort nach dem Kommando ein
					// OnPositionSettled aufgerufen werden. Denn dann
					// soll ja laut Definition ohne Kontrolle gesetzt werden!!
					break;
			}
			return true;
		}

		#endregion

		#region protected methods

		/// <summary>
		/// Erzeugt ein Revolver-Element aus seinem Konfigurationsknoten.
		/// </summary>
		/// <param name="elementPosition">Position des Revolver-Elementes.</param>
		/// <param name="elementNode">Konfigurationsknoten des Revolver-Elementes.</param>
		/// <returns>Element-Instanz.</returns>
		public MTBCtrlChangerElement CreateElementFromXML(int elementPosition, XmlNode elementNode)
		{
			try
			{
				if (elementNode == null)
				{
					return null;
				}

				// Revolver-Element
				// clsName enthält sowohl für simulierte als auch reale Geräte den Namen der
				// Klasse (z.B. MTBCtrlObjectiveElement)
				string clsName = elementNode.Attributes["Class"].InnerXml;

				// The type name is bound to this assembly's version and public key token, so XML
				// class names resolve only to types inside this assembly. The true argument makes
				// an unknown name throw, and that error is wrapped below.
				Type t = Type.GetType(
					string.Format("ZENLELIO.MTB.MicControl.{0}, MicControl, Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488"
					, clsName
					, Assembly.GetExecutingAssembly().GetName().Version.ToString()
					),
					true
					);

				MTBCtrlChangerElement elem = (MTBCtrlChangerElement)Activator.CreateInstance(t,new object[]{this,elementPosition});

				// InitFromXML may set its own position; it is overwritten with elementPosition so
				// the caller's slot wins.
				elem.InitFromXML(elementNode,null);
				elem.Position = elementPosition;

				return elem;
			}
			catch(Exception ex)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errElementChange"), MTBExceptionCode.mtbElementChangeId, ex, new Object[] { elementPosition });
			}
		}

		/// <summary>
		/// Das Element-Element-Objekt mit einem neuen Element tauschen.
		/// </summary>
		/// <param name="elem">Zu installierendes Element-Element.</param>
		/// <param name="enableEvents">Gibt an, ob Events gefeuert werden sollen.</param>
		public virtual void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
		{
			// Fires the changed event synchronously, then the replacement, then the finished
			// event, so subscribers wait before the old element is disposed.
			if (elem == null)
			{
				return;
			}
			if (enableEvents)
			{
				OnElementConfigurationChanged();
			}

			//Altelement freigeben!
			// An empty slot has no old element.
			if (m_Elements[elem.Position] != null)
				m_Elements[elem.Position].Dispose();
			//Das neue auf die Stateliste
			m_Elements[elem.Position] = elem;

			if (enableEvents)
			{
				OnElementConfigurationFinished();
			}
		}

		#endregion
		
		#region InitFromXML
		/// <summary>
		/// When overridden in a derived class, fills the instance of class from the XmlNode.
		/// </summary>
		/// <param name="node">An XmlNode should specifies this instance of class.</param>
		/// <param name="toCompare">Aktuelle Instanz, um u.U. auf Config-Veränderung zu prüfen.</param>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null)
			{
				return;
			}

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("InitFromXML", "MTBCtrlChanger");
				Trace.Indent();
			}
			
			//Basis 
			base.InitFromXML(node,toCompare);

			//Instanz zum "Vergleichen"
			MTBCtrlChanger inst = null;
			if (null != toCompare)
			{
				inst = (MTBCtrlChanger)toCompare;
			}

			try
			{
				//NumberOfPositions
				string val = node["NumberOfPositions"].InnerXml;
				m_MaxPosition = short.Parse(val);
				// One slot for each configured position. Slots without an Element node stay null.
				m_Elements = new MTBCtrlChangerElement[m_MaxPosition]; //Array für Revolver-Elemente
				
				InitSimulationComponent(node,new object[]{m_Device.SimulationDevice,CanID.ToString(),((int)m_Motorization).ToString(),m_MaxPosition});
			}
			catch(Exception exc)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.mtbInitFromXMLId, exc, new Object[] { "Changer \"" + Name + "\"" });
			}

			//ChangerElement-Knoten auswerten...
			XmlNode elementsNode = node["ChangerElements"];
			
			//.. wenn ChangerElement-Knoten existiert.
			if (null != elementsNode)
			{
				//alle ChangerElement-Elemente auswerten
				foreach (XmlNode cNode in elementsNode.SelectNodes("Element"))
				{
					try
					{
						// clsName enthält sowohl für simulierte als auch reale Geräte den Namen der
						// Klasse (z.B. MTBCtrlObjectiveElement)
						string clsName = cNode.Attributes["Class"].InnerXml;
						
						// Element-Instanz erzeugen
						object[] args = new object[2] {this,0};
						Type t = Type.GetType(
							string.Format("ZENLELIO.MTB.MicControl.{0}, MicControl, Version={1}, Culture=neutral, PublicKeyToken=39820acb30580488"
							, clsName
							, Assembly.GetExecutingAssembly().GetName().Version.ToString()
							),
							true
							);
						MTBCtrlChangerElement elem = (MTBCtrlChangerElement)Activator.CreateInstance(t,args);

						//Aktuellen Config-Knoten des vorhandenen Objektes...
						MTBCtrlChangerElement toInitFrom = null;

						//... nur, wenn es sich bei toCompare um eine MTBCtrlChanger handelt...
						if (null != toCompare)
						{
							//... wir speichern eine Instanz des vorhandenen Objektivs, welches gerade im XML bearbeitet wird
							string val = cNode.Attributes["Position"].InnerXml;
							// When comparing with an existing instance, a position whose previous
							// slot is null marks the configuration as changed.
							int pos = int.Parse(val);
							//... und eine Instanz des uebergebenen Objektivs.
							if (null == (toInitFrom = inst.m_Elements[pos]))
							{
								//Konfiguration hat sich veraendert
								m_ConfigurationHasChanged = true;
							}
						}

						//Initialisieren des Elements
						elem.InitFromXML(cNode,toInitFrom);
						
						//... und speichern in revolver-Element-Array.
						m_Elements[elem.Position] = elem;
					}
					catch(Exception exc)
					{
						throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.mtbInitFromXMLId, exc, new Object[] { "ChangerElements \"" + Name + "\"" });
					}
				}
			}
			
			// Event, wenn Konfiguration geaendert wurde
			// --> NOTE: Event knallen, wenn zu einer existenten Basisklasse ein Element hinzugefuegt wurde.
			if (null != toCompare)
			{
				if(false == m_ConfigurationHasChanged)
				{
					//prüfen, ob sich innerhalb der Einzelelemente die Config geändert hat
					bool changed = false;
					// A slot that the XML leaves empty counts as changed when the existing
					// instance holds an element there.
					for (int i=0; i < m_Elements.Length; i++)
					{
						if (m_Elements[i] == null ? inst.m_Elements[i] != null : m_Elements[i].ConfigurationHasChanged)
						{
							//ein Element hat sich bei der Config geändert
							changed = true;
							break;
						}
					}

					//Event nur feuern, wenn sich (mindestens) ein Element geändert hat
					if (changed)
					{
						// The new elements are copied into the existing instance, so clients
						// holding that instance see the change. Its old elements are disposed
						// between the changed and finished events.
						inst.OnElementConfigurationChanged();
						
						//alle alten Elemente löschen
						foreach (MTBCtrlChangerElement element in inst.m_Elements)
						{
							if (element != null)
								element.Dispose();
						}
						//alle neuen Elemente einfügen
						m_Elements.CopyTo(inst.m_Elements, 0);

						inst.OnElementConfigurationFinished();
					}
				}
			}

			// A manual changer has no reading, so it starts at position 1.
			if (m_Motorization == MTBMotorization.mtbManual)
			{
				// Im manuellen Modus sollte das erste Element iniziell eingestellt sein
				m_Position = 1;
			}

			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.Unindent();
			}
		} // InitFromXML
		#endregion

		#region IMTBChanger implementation

		/// <summary>
		/// Gibt die aktuelle Position des Changers zurück.
		/// </summary>
		/// <returns>Position des Changers.</returns>
		public short Position
		{
			get
			{
				if (!this.IsMonitoring)
				{
					// Outside monitoring, the position is refreshed through UpdatePosition, which
					// raises change events as a side effect of reading.
					UpdatePosition(ReadPosition());
				}
				return (short)m_Position;
			}
		}

		/// <summary>
		/// Gibt die minimale Position des Changers zurück.
		/// </summary>
		public short MinPosition
		{
			get { return 1; }
		}

		/// <summary>
		/// Gibt die maximale Position des Changers zurück.
		/// </summary>
		public short MaxPosition
		{
			get { return m_MaxPosition; }
		}

		/// <summary>
		/// Gibt der Anzahl verfügbarer Elemente zurück.
		/// Kann genutzt werden, um über Elemente des Revolvers (mittels GetElement) zu iterieren.
		/// </summary>
		/// <returns>Anzahl verfügbarer Elemente des Revolvers.</returns>
		public int GetElementCount()
		{
			return m_Elements.Length;
		}

		/// <summary>
		/// Gibt das entsprechende Revolverelement zurück.
		/// </summary>
		/// <param name="n">Position des gewünschten Elementes.</param>
		/// <returns>Entsprechendes Revolver-Element-Element.</returns>
		public IMTBChangerElement GetElement(int n)
		{
			// Indexing is 0-based, while MinPosition is 1.
			return m_Elements[n];
		}


		/// <summary>
		/// Änderung der Changer-Position anstoßen.
		/// </summary>
		/// <param name="position">Neue Changer-Position.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeoutzeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public virtual bool SetPosition(short position, MTBCmdSetModes mode, int timeout)
		{
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.mtbLockedId);
			}
			return SetPositionCmd(position, mode, timeout);
		}

		/// <summary>
		/// Änderung der Changer-Position anstoßen.
		/// </summary>
		/// <param name="position">Neue Changer-Position.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public virtual bool SetPosition(short position, MTBCmdSetModes mode)
		{
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.mtbLockedId);
			}
			return SetPositionCmd(position, mode, -1);
		}

		/// <summary>
		/// Änderung der Changer-Position anstoßen.
		/// </summary>
		/// <param name="clientID">Lock-Id des Clients, der die Änderung will.</param>
		/// <param name="position">Neue Changer-Position.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeoutzeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public virtual bool SetPosition(string clientID, short position, MTBCmdSetModes mode, int timeout)
		{
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.mtbZenlelioWrongLockingIDId);
			}
			return SetPositionCmd(position, mode, timeout);
		}

		/// <summary>
		/// Änderung der Changer-Position anstoßen.
		/// </summary>
		/// <param name="clientID">Lock-Id des Clients, der die Änderung will.</param>
		/// <param name="position">Neue Changer-Position.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public virtual bool SetPosition(string clientID, short position, MTBCmdSetModes mode)
		{
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.mtbZenlelioWrongLockingIDId);
			}
			return SetPositionCmd(position, mode, -1);
		}
		#endregion

		#region andere public-Methoden !
		/// <summary>
		/// Wertet die Konfiguration eines Changers aus und liefert einen eindeutigen Namen zurück.
		/// Bisher gibt es nur simulierte Changers, bei denen in der Config kein Name spezifiziert ist.
		/// </summary>
		/// <param name="name">more than one name separated by semicolons.</param>
		/// <returns>Eindeutiger Name oder die durch Semikolon getrennten Kandidaten.</returns>
		public string GetUniqueNameFromName(string name)
		{
			string resName;

			string[] potenResNames = MTBResource.Instance.GetUniqueNameFromName(name);
			// The elements' unique names settle an ambiguous name; the first candidate matching
			// any element wins.
			if (potenResNames.Length > 1)
			{
				//Anhand der Changer-Elemente nach einem potentiellen UniqueResName suchen
				foreach(string potenResName in potenResNames)
				{
					foreach(MTBCtrlChangerElement ctrlElement in m_Elements)
					{
						if (ctrlElement.UniqueName == potenResName)
						{
							//gefunden
                            return potenResName;
						}
					}
				}
				StringBuilder sb = new StringBuilder();
				foreach (string curName in potenResNames)
				{
					sb.Append(curName);
					sb.Append(';');
				}
				// If nothing matches, all the candidates are returned joined by semicolons, for
				// example "a;b".
				resName = sb.ToString().TrimEnd(';');
			}
			else
			{
				resName = potenResNames[0];
			}
			return resName;
		}
		#endregion

		#region IDisposable implementation

		/// <summary>
		/// Release allocated resources.
		/// </summary>
		/// <param name="disposing">disposing</param>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				{
					Trace.WriteLine("Dispose", "MTBCtrlChanger");
					Trace.Indent();
				}
				// Without a loaded configuration there are no elements, and empty slots are
				// skipped; the finally block still runs the base disposal and the trace unindent.
				if (m_Elements != null)
					foreach (MTBCtrlChangerElement elem in m_Elements)
					{
						if (elem != null)
							elem.Dispose();
					}
			}
			finally
			{
				base.Dispose(disposing);
				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
				{
					Trace.Unindent();
				}
			}
		}
		#endregion
	}
	#endregion
}
