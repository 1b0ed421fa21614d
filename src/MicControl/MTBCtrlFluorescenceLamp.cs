using System;
using System.Collections;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Controller-Klasse für Fluoreszenzlampen
	/// </summary>
	public class MTBCtrlFluorescenceLamp : MTBCtrlContinual, IMTBFluorescenceLamp
	{
		#region members
		/// <summary>
		/// Anzahl der Helligkeitsstufen.
		/// </summary>
		protected int m_LevelCount = 2;

		/// <summary>
		/// Speichert die Stufennummer einer Fluoreszenzlampe (1-5).
		/// </summary>
		protected int m_ActualLevel = 1;

		/// <summary>
		/// Speichert die Intensitäts- oder Blendenwerte der Fluoreszenzlampe für alle Helligkeitsstufen.
		/// </summary>
		protected int[] m_LevelPositions;

		/// <summary>
		/// Warming up Flag des Aufsetzschiebers.
		/// </summary>
		protected bool m_IsWarmingUp = true;
		#endregion

		#region events

		/// <summary>
		/// Event, welches gefeuert wird, wenn die Helligkeitsstufe geändert wird.
		/// </summary>
		public event MTBFluorescenceLampLevelChangedHandler MTBLevelChangedEvent;

		/// <summary>
		/// Event, welches gefeuert wird, wenn die Intensität oder die Blendenposition einer Stufe geändert wird.
		/// </summary>
		public event MTBFluorescenceLampLevelPositionChangedHandler MTBLevelPositionChangedEvent;

		/// <summary>
		/// Event, welches gefeuert wird, wenn der Fluoreszenzaufsetzschieber in "Warming up" geht.
		/// </summary>
		public event MTBFluorescenceLampWarmingUpChangedHandler MTBWarmingUpChangedEvent;

		#endregion

		/// <summary>
		/// Konstruktor der MTBCtrlFluorescenceLamp-Klasse...
		/// </summary>
		/// <param name="device">device</param>
		public MTBCtrlFluorescenceLamp(MTBCtrlDevice device) : base(device)
		{
			// The array is sized from the initial level count of 2; a subclass that raises
			// m_LevelCount after this constructor must also reallocate m_LevelPositions, or the
			// level - 1 indexing elsewhere runs past the end.
			m_LevelPositions = new int[m_LevelCount];
			// MTBCmdSetModes für SETLEVEL-Kommando festlegen: nur asynchron
			m_AvailableCmdSetModes["SETLEVEL"] = MTBCmdSetModes.mtbAsync;
			// MTBCmdSetModes für SETLEVELPOSITION-Kommando festlegen: nur asynchron
			m_AvailableCmdSetModes["SETLEVELPOSITION"] = MTBCmdSetModes.mtbAsync;
		}

		#region virtual methods

		/// <summary>
		/// Helligkeitsstufe einstellen.
		/// </summary>
		/// <param name="level">Helligkeitsstufe (1-5).</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeout-Zeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung</returns>
		protected virtual bool SetLevelCmd(int level, MTBCmdSetModes mode, int timeout)
		{
			// Base implementation only validates the range and sends nothing; the return value
			// says whether the level was accepted, not whether the device reached it.
			if (level < 1 || level > m_LevelCount)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Überschreiben, um die aktuelle Helligkeitsstufe auszulesen.
		/// </summary>
		/// <returns>Die Helligkeitsstufe der Fluoreszenzlampe (1-5).</returns>
		protected virtual int ReadLevel()
		{
			// Returns 0, which lies outside the valid range 1..m_LevelCount, so an unoverridden
			// GetLevel reports an impossible level.
			return 0;
		}

		/// <summary>
		/// Intensität oder Blendenposition einer Helligkeitsstufe einstellen.
		/// </summary>
		/// <param name="position">Positionsnummer.</param>
		/// <param name="level">Helligkeitsstufe (1-5).</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeout-Zeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		protected virtual bool SetLevelPositionCmd(int position, int level, MTBCmdSetModes mode, int timeout)
		{
			// The inline note says 1-5, but the bound actually enforced is m_LevelCount, which
			// starts at 2.
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Intensität oder Blendenposition für eine Helligkeitsstufe auslesen.
		/// </summary>
		/// <param name="level">Helligkeitsstufe (1-5).</param>
		/// <returns>Intensitätswert oder Blendenposition.</returns>
		protected virtual int ReadLevelPosition(int level)
		{
			// -1 marks a level outside 1..m_LevelCount; 0 is the placeholder for a valid level
			// when no device read exists.
			if (level < 1 || level > m_LevelCount)
			{
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Lebensdauer der Lichtquelle auslesen.
		/// </summary>
		/// <returns>Die Lebensdauer einer Lichtquelle.</returns>
		protected virtual int ReadLampHours()
		{
			// Base returns 0 hours; subclasses read the real value from the device.
			return 0;
		}

		/// <summary>
		/// Warming up Status auslesen.
		/// </summary>
		/// <returns>bool</returns>
		protected virtual bool ReadWarmingUp()
		{
			// Returning false makes IsWarmingUp stop polling after its first read, because polling
			// only continues while the cached flag is true.
			return false;
		}

		#endregion

		#region public methods

		/// <summary>
		/// On fluorescence lamp level changed.
		/// </summary>
		/// <param name="level">Level.</param>
		public void OnFluorescenceLampLevelChanged(int level)
		{
			// Events fire only when the level differs from the cached m_ActualLevel. The cache
			// itself is updated by the caller after this returns, so the comparison sees the old
			// value.
			if (level == m_ActualLevel)
			{
				return;
			}
			if (MTBLevelChangedEvent != null)
			{
				// Each subscriber is invoked separately so that one failing handler does not stop
				// the others from being notified.
				foreach (MTBFluorescenceLampLevelChangedHandler fire in MTBLevelChangedEvent.GetInvocationList())
				{
					// --> NOTE: "If you raise an event using asynchronous invocation and use a fire-and-forget pattern,
					// then the last statement left to execute on a secondary thread will be a call to EndInvoke,
					// which will perform the cleanup after the asynchronous call to the delegate. This call might
					// occasionally block for a short period because it has to wait for the target method to return. It
					// can only return when the target method that was called asynchronously has finished executing."
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, fire, new object[] { level });
					}
					catch (Exception ex)
					{
						// A subscriber whose invocation throws is removed permanently from the
						// event, so it receives no further notifications.
						MTBLevelChangedEvent -= fire;
						AsyncHelper.TraceEventException(ex,MTBLevelChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// On fluorescence lamp level position changed.
		/// </summary>
		/// <param name="position">Position.</param>
		/// <param name="level">Level.</param>
		public void OnFluorescenceLampLevelPositionChanged(int position, int level)
		{
			// The level is 1-based; level 1 maps to m_LevelPositions[0].
			if (level < 1 || level > m_LevelCount)
			{
				throw new ArgumentOutOfRangeException("level");
			}

			// The comparison uses the raw device position, before scaling, against the cached
			// value for that level.
			if (position == m_LevelPositions[level - 1])
			{
				return;
			}

			// The scaled table is built once and shared by every subscriber rather than computed
			// per handler.
			Hashtable scaledPositions = GetScaledPositions(position);

			if (MTBLevelPositionChangedEvent != null)
			{
				foreach (MTBFluorescenceLampLevelPositionChangedHandler fire in MTBLevelPositionChangedEvent.GetInvocationList())
				{
					// --> NOTE: "If you raise an event using asynchronous invocation and use a fire-and-forget pattern,
					// then the last statement left to execute on a secondary thread will be a call to EndInvoke,
					// which will perform the cleanup after the asynchronous call to the delegate. This call might
					// occasionally block for a short period because it has to wait for the target method to return. It
					// can only return when the target method that was called asynchronously has finished executing."
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, fire, new object[] { scaledPositions, level });
					}
					catch (Exception ex)
					{
						MTBLevelPositionChangedEvent -= fire;
						AsyncHelper.TraceEventException(ex,MTBLevelPositionChangedEvent);
					}
				}
			}
		}

		/// <summary>
		/// On fluorescence lamp warming-up changed.
		/// </summary>
		/// <param name="isWarmingUp">Flag.</param>
		public void OnFluorescenceLampWarmingUpChanged(bool isWarmingUp)
		{
			// The check against the cached flag must run before the caller overwrites
			// m_IsWarmingUp, otherwise a change would never be detected.
			if (isWarmingUp == m_IsWarmingUp)
			{
				return;
			}

			if (MTBWarmingUpChangedEvent != null)
			{
				foreach (MTBFluorescenceLampWarmingUpChangedHandler fire in MTBWarmingUpChangedEvent.GetInvocationList())
				{
					// --> NOTE: "If you raise an event using asynchronous invocation and use a fire-and-forget pattern,
					// then the last statement left to execute on a secondary thread will be a call to EndInvoke,
					// which will perform the cleanup after the asynchronous call to the delegate. This call might
					// occasionally block for a short period because it has to wait for the target method to return. It
					// can only return when the target method that was called asynchronously has finished executing."
					try
					{
						AsyncHelper.FireAndForget(m_UniqueName, fire, new object[] { isWarmingUp});
					}
					catch (Exception ex)
					{
						MTBWarmingUpChangedEvent -= fire;
						AsyncHelper.TraceEventException(ex,MTBWarmingUpChangedEvent);
					}
				}
			}
		}
		#endregion

		#region IMTBFluorescenceLamp implementation

		/// <summary>
		/// Gibt die Anzahl der verfügbaren Helligkeitsstufen zurück.
		/// </summary>
		/// <returns>Anzahl verfügbarer Helligkeitsstufen.</returns>
		public int GetLevelCount()
		{
			return m_LevelCount;
		}

		/// <summary>
		/// Stellt die Intensität oder die Blendenposition einer Stufe ein.
		/// </summary>
		/// <param name="clientID">Lock-Id des Clients, der die Änderung will.</param>
		/// <param name="position">Intensität oder NA-Wert.</param>
		/// <param name="unit">Einheit.</param>
		/// <param name="level">Stufennummer.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevelPosition(string clientID, double position, string unit, int level, MTBCmdSetModes mode)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			// Throws only when another client holds the lock; if the caller's own ID holds it, the
			// call goes through.
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),MTBExceptionCode.mtbZenlelioWrongLockingIDId);
			}
			// The value in the caller's unit is converted to the device's raw A/D value before the
			// command is sent.
			int posAD = GetPositionADValue(position,unit,mode);
			// A timeout of -1 is passed by the overloads that take no timeout.
			return SetLevelPositionCmd(posAD,level,mode,-1);
		}

		/// <summary>
		/// Stellt die Intensität oder die Blendenposition einer Stufe ein.
		/// </summary>
		/// <param name="clientID">Lock-Id des Clients, der die Änderung will.</param>
		/// <param name="position">Intensität oder NA-Wert.</param>
		/// <param name="unit">Einheit.</param>
		/// <param name="level">Stufennummer.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeout-Zeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevelPosition(string clientID, double position, string unit, int level, MTBCmdSetModes mode, int timeout)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),MTBExceptionCode.mtbZenlelioWrongLockingIDId);
			}
			int posAD = GetPositionADValue(position,unit,mode);
			return SetLevelPositionCmd(posAD,level,mode,timeout);
		}

		/// <summary>
		/// Stellt die Intensität oder die Blendenposition einer Stufe ein.
		/// </summary>
		/// <param name="position">Intensität oder NA-Wert.</param>
		/// <param name="unit">Einheit.</param>
		/// <param name="level">Stufennummer.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevelPosition(double position, string unit, int level, MTBCmdSetModes mode)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			// Overloads without a client ID refuse the call under any lock, including one held by
			// the same client.
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"),MTBExceptionCode.mtbLockedId);
			}
			int posAD = GetPositionADValue(position,unit,mode);
			return SetLevelPositionCmd(posAD,level,mode,-1);
		}

		/// <summary>
		/// Stellt die Intensität oder die Blendenposition einer Stufe ein.
		/// </summary>
		/// <param name="position">Intensität oder NA-Wert.</param>
		/// <param name="unit">Einheit.</param>
		/// <param name="level">Stufennummer.</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeout-Zeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevelPosition(double position, string unit, int level, MTBCmdSetModes mode, int timeout)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"),MTBExceptionCode.mtbLockedId);
			}
			int posAD = GetPositionADValue(position,unit,mode);
			return SetLevelPositionCmd(posAD,level,mode,timeout);
		}

		/// <summary>
		/// Gibt die Intensität oder die Blendenposition einer Stufe zurück.
		/// </summary>
		/// <param name="unit">Einheit.</param>
		/// <param name="level">Stufennummer.</param>
		/// <returns>Intensität oder NA-Wert</returns>
		public double GetLevelPosition(string unit, int level)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}

			// While monitoring, the cache is kept current by incoming events, so the device is
			// read only when not monitoring. The event is raised before the cache is written so
			// that change detection compares against the old value.
			if (!IsMonitoring)
			{
				//die Stufe neu vom Mikroskop auslesen
				int pos = ReadLevelPosition(level);
				//Event feuern
				OnFluorescenceLampLevelPositionChanged(pos,level);
				//Wert der Membervariable zuweisen
				m_LevelPositions[level - 1] = pos;
			}
			//absolute Position in die Einheit umrechnen
			return m_PositionScales[unit].GetScaledValue(m_LevelPositions[level - 1]);
		}

		/// <summary>
		/// Ändert die Helligkeitsstufe.
		/// </summary>
		/// <param name="clientID">Lock-Id des Clients, der die Änderung will.</param>
		/// <param name="level">Helligkeitsstufen (1-5).</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevel(string clientID, int level, MTBCmdSetModes mode)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),MTBExceptionCode.mtbZenlelioWrongLockingIDId);
			}
			return SetLevelCmd(level,mode,-1);
		}

		/// <summary>
		/// Ändert die Helligkeitsstufe.
		/// </summary>
		/// <param name="clientID">Lock-Id des Clients, der die Änderung will.</param>
		/// <param name="level">Helligkeitsstufen (1-5).</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeout-Zeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevel(string clientID, int level, MTBCmdSetModes mode, int timeout)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"),MTBExceptionCode.mtbZenlelioWrongLockingIDId);
			}
			return SetLevelCmd(level,mode,timeout);
		}

		/// <summary>
		/// Ändert die Helligkeitsstufe.
		/// </summary>
		/// <param name="level">Helligkeitsstufen (1-5).</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevel(int level, MTBCmdSetModes mode)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"),MTBExceptionCode.mtbLockedId);
			}
			return SetLevelCmd(level,mode,-1);
		}

		/// <summary>
		/// Ändert die Helligkeitsstufe.
		/// </summary>
		/// <param name="level">Helligkeitsstufen (1-5).</param>
		/// <param name="mode">Einschwingmodus.</param>
		/// <param name="timeout">Timeout-Zeit.</param>
		/// <returns>bool unabhängig von der Kommando-Rückmeldung.</returns>
		public bool SetLevel(int level, MTBCmdSetModes mode, int timeout)
		{
			if (level < 1 || level > m_LevelCount) // Wertebereich: 1-5
			{
				throw new ArgumentOutOfRangeException("level");
			}
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"),MTBExceptionCode.mtbLockedId);
			}
			return SetLevelCmd(level,mode,timeout);
		}

		/// <summary>
		/// Gibt die aktuelle Stufe zurück.
		/// </summary>
		/// <returns>Wertebereich: 1-5</returns>
		public int GetLevel()
		{
			// When not monitoring, a fresh read runs and the event fires before the cache is
			// overwritten, so change detection still sees the previous level.
			if (!IsMonitoring)
			{
				//die Stufe neu vom Mikroskop auslesen
				int level = ReadLevel();
				//Event feuern!
				OnFluorescenceLampLevelChanged(level);
				//Wert der Membervariable zuweisen!
				m_ActualLevel = level;
			}
			return m_ActualLevel;
		}

		/// <summary>
		/// Gibt die Lebensdauer der Lichtquelle zurück.
		/// </summary>
		/// <returns>Die Lebensdauer der Fluoreszenz-Lichtquelle.</returns>
		public int GetLampHours()
		{
			// Always read live from the device; lamp hours are never cached.
			return ReadLampHours();
		}

		/// <summary>
		/// Gibt den Warming up Status zurück.
		/// </summary>
		/// <returns>bool</returns>
		public bool IsWarmingUp()
		{
			// Reading stops once the cached flag becomes false, so a lamp that later starts
			// warming up again is only noticed through monitoring events.
			if (!this.IsMonitoring && m_IsWarmingUp)
			{
				bool isWarmingUp = ReadWarmingUp();

				OnFluorescenceLampWarmingUpChanged(isWarmingUp);
				m_IsWarmingUp = isWarmingUp;
			}
			return m_IsWarmingUp;
		}

		#endregion
	}
}
