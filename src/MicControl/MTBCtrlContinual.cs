using System;
using System.Xml;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Collections;

using ZENLELIO.MTB.Api;

using ZENLELIO.MTB.ClientLayer;


namespace ZENLELIO.MTB.MicControl
{
	// ************************** MTBCtrlContinual ***********************************
	public class MTBCtrlContinual : MTBCtrlComponent, IMTBContinual
	{
		protected int m_MinPositionADValue;
		protected int m_MaxPositionADValue;
		protected int m_MaxADDeviation;
		protected int m_TypADDeviation;
		protected int m_ExplicitStepWidth = 1;
		protected MTBLimits m_IsOnLimit = MTBLimits.NONE;

		protected MTBScales m_PositionScales = new MTBScales();
		protected string m_PositionDefaultUnit = string.Empty;

		protected double m_SettleWaitTime; // waiting a second, if no response after setposition (used in simulation)
		protected sbyte m_InvertDirectionSimulated = 1; // use multiplier to implement a simulated user-wanted behavior ( -1: invertion wanted, 1: all others )

		protected bool m_HasRelativePositioning;
		protected bool m_HasInvertDirection;

		protected bool m_InvertDirectionWanted;

		/// <summary>
		/// Konstruktor für MTBCtrlContinual.
		/// </summary>
		public MTBCtrlContinual(MTBCtrlDevice device): base(device)
		{
			m_AvailableCmdSetModes["SETPOSITION"] = MTBCmdSetModes.DONOTSAVE | MTBCmdSetModes.RELATIVE;
		}

		public int Position 
		{
			get
			{
				return (m_Position);
			}

			set
			{
				m_Position = value;
				
			}
		}

		/// <summary>
		/// Scales object.
		/// </summary>
		public MTBScales PositionScales
		{
			get {return m_PositionScales;}
		}

		/// <summary>
		/// Sendet ein Event im 'positionChanged' Event.
		/// </summary>
		public void OnPositionChangedForced(int position)
		{

			Hashtable positions = GetScaledPositions(position);

			if (MTBPositionChangedEvent != null)
			{
			    foreach (MTBContinualPositionChangedHandler method in MTBPositionChangedEvent.GetInvocationList())
			    {
			        try
			        {
			            // The handlers are invoked asynchronously. A handler that throws
			            // synchronously during dispatch is removed, and later events skip it.
			            AsyncHelper.FireAndForget(this.m_UniqueName, method, positions);
			        }
			        catch (Exception ex)
			        {
			            MTBPositionChangedEvent -= method;
			            AsyncHelper.TraceEventException(ex, this.MTBPositionChangedEvent);
			        }
			    }
			}
		}	
		 
		public override void OnPositionChanged(int position)
		{
			// Duplicate notifications are dropped here. This comparison needs m_Position to still
			// hold the old value, so it must run before m_Position is updated.
			if (position == m_Position)
			{
				return;
			}
			OnPositionChangedForced(position);
		}

		public virtual void OnTargetPositionChanged(int targetPosition)
		{
			// Clearing m_SettledPosition lets the next settle event fire even if it reports the
			// same position as the previous settle.
			m_SettledEvent.Reset();
			m_SettledPosition = Int32.MinValue;
			m_Device.UpdateComponentIsBusy(m_ID, BusyState.BusyForced);
			OnTargetPositionChangedRaw(targetPosition);
		}

		/// <summary>
		/// Sendet ein Event im 'targetPositionChanged' Event.
		/// </summary>
		public virtual void OnTargetPositionChangedRaw(int targetPosition)
		{
			Hashtable positions = GetScaledPositions(targetPosition);

			if (MTBTargetPositionChangedEvent != null)
			{
                foreach (MTBContinualTargetPositionChangedHandler method in MTBTargetPositionChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(this.m_UniqueName, method, positions);
                    }
                    catch (Exception ex)
                    {
                        MTBTargetPositionChangedEvent -= method;
                        AsyncHelper.TraceEventException(ex, this.MTBTargetPositionChangedEvent);
                    }
                }
			}
		}

		/// <summary>
		/// Sendet ein Event im 'positionSettled' Event.
		/// </summary>
		public void OnPositionSettledRaw(int position)
		{
			// A settle clears the pending target, so later relative moves take their reference
			// from the actual position again.
			m_TargetPosition = Int32.MinValue;
			// This suppresses repeated settle events for the same position. The sentinel reset in
			// OnTargetPositionChanged re-arms it.
			if (position != m_SettledPosition)
			{
				Hashtable positions = GetScaledPositions(position);
				if (MTBPositionSettledEvent != null)
				{
                    foreach (MTBContinualPositionSettledHandler method in MTBPositionSettledEvent.GetInvocationList())
                    {
                        try
                        {
                            AsyncHelper.FireAndForget(this.m_UniqueName, method, positions);
                        }
                        catch (Exception ex)
                        {
                            MTBPositionSettledEvent -= method;
                            AsyncHelper.TraceEventException(ex, this.MTBPositionSettledEvent);
                        }
                    }
				}
			}
		}        
 
		public override void OnPositionSettled(int position)
		{
			OnPositionSettledRaw(position);
			// For CAN29 devices the busy state is not cleared here.
			if (!m_IsCan29)
			{
				m_Device.UpdateComponentIsBusy(m_ID, BusyState.NotBusy);
			}
		}

		/// <summary>
		/// Sendet ein Event im 'hwLimitReached' Event.
		/// </summary>
		public virtual void OnHWLimitReached(bool state, MTBLimits limit)
		{
			// With simulated inversion, the scales are mirrored in InitFromXML, so the reported
			// limit switch is swapped to match the inverted direction. Real limits are passed
			// through unchanged.
			if (m_InvertDirectionSimulated < 0)
			{
				if (limit == MTBLimits.MINUSLIMIT)
				{
					limit = MTBLimits.PLUSLIMIT;
				}
				else if (limit == MTBLimits.PLUSLIMIT)
				{
					limit = MTBLimits.MINUSLIMIT;
				}
			}

			if (MTBHWLimitReachedEvent != null)
			{
				foreach (MTBContinualHWLimitReachedHandler method in MTBHWLimitReachedEvent.GetInvocationList())
				{
					try
					{
						AsyncHelper.FireAndForgetRaw(method, state, limit);
					}
					catch (Exception ex)
					{
						MTBHWLimitReachedEvent -= method;
						AsyncHelper.TraceEventException(ex, this.MTBHWLimitReachedEvent);
					}
				}
			}
		}

		/// <summary>
		/// reads the target position (raw position => AD-value) from the embedded system.
		/// this implementation delivers what is stored in m_TargetPosition
		/// </summary>
		public virtual int ReadTargetPosition()
		{
			return m_TargetPosition;
		}

		/// <summary>
		/// reads the position (raw position => AD-value) from the embedded system.
		/// </summary>
		public virtual int ReadPosition()
		{
			return -1;
		}

		/// <summary>
		/// Setzt das Continual auf eine Position (raw-position => AD-Wert). Return-Wert zeigt an, ob ein echtes Kommando verschickt wurde.
		/// </summary>
		/// <param name="position">the desired position in raw values.</param>
		public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
	
			switch (m_Motorization)
			{
				case MTBMotorization.REG:
					// A REG device has no settle phase. The position is applied and reported as
					// settled at once, and no command counts as sent, so the method returns false.
					if (position == m_Position)
					{
						return false;
					}
					
					UpdatePosition(position); // update value immediately
					UpdateSettled(position);	 // method communicates, whether position has been changed with meaning of "settled".
					return false;

				case MTBMotorization.BOOL:
					// BOOL motorization cannot take a continuous position, so any call throws.
					throw new MTBException(MTBResource.Instance.GetResString("errPositionSet"), MTBExceptionCode.kPositionSetNotPossible);
					
				case MTBMotorization.CAN29:
					if (position == m_Position)
					{
						return false;
					}
					// True means a real command is due. A derived class is expected to send it.
					return true;

			}

			return true;
		}
		
		/// <summary>
		/// GetScaledPositions
		/// </summary>
		public Hashtable GetScaledPositions (int position)
		{
			Hashtable positions = new Hashtable();

			// The table holds one entry per configured unit key, each with the raw position
			// converted into that unit.
			for (int cnt = 0; cnt < m_PositionScales.Count; cnt++)
			{
				double val = m_PositionScales.GetByIndex(cnt).GetScaledValue(position);
				positions.Add (m_PositionScales.GetKey(cnt), val);
			}
			return positions;
		}

		public int GetPositionADValue(double position, string unit,MTBCmdSetModes mode)
		{
			double calculatedPos = position;

			// relative positioning with fallback to absolute positioning + unsafe because of inert components
			if (!m_HasRelativePositioning && (mode & MTBCmdSetModes.RELATIVE) != 0)
			{
				// if setpoint present use setpoint, otherwise use actual position
				double refPosition;
				// Int32.MinValue marks "no pending target". It is set after settling and on a new
				// target before the device reports it, so a pending setpoint takes precedence over
				// the current position.
				if (m_TargetPosition != Int32.MinValue)
				{
					refPosition = this.m_PositionScales[unit].GetScaledValue(m_TargetPosition);
				}
				else
				{
					int actualPosition;
					// While monitoring, m_Position is kept current by events, so the device is not
					// queried.
					if (IsMonitoring)
					{
						actualPosition = m_Position;
					}
					else
					{
						actualPosition = ReadPosition();
					}

					refPosition = this.m_PositionScales[unit].GetScaledValue(actualPosition);
				}

				// correct absolute position with offset (deltaPos)
				calculatedPos = refPosition + position;
				
				// check range (for absolute values only)
				double max = GetMaxPosition(unit);
				double min = GetMinPosition(unit);
				// Relative results are clamped to the scale's limits. For example, with max 100.0,
				// ref 95.0 and offset +10.0, the position becomes 100.0 rather than 105.0.
				// Absolute requests are passed through without clamping.
				if (calculatedPos > max)
				{
					calculatedPos = max;
				}
				else if (calculatedPos < min)
				{
					calculatedPos = min;
				}

			}
			// convert scaled position (float) to raw value (int)
			return this.m_PositionScales[unit].GetADValue(calculatedPos);

		}

		
		// Properties

		public int MaxPositionADValue
		{
			get
			{
				return m_MaxPositionADValue;
			}
			set
			{
				m_MaxPositionADValue = value;
			}
		}

		public int MinPositionADValue
		{
			get
			{
				return m_MinPositionADValue;
			}
			set
			{
				m_MinPositionADValue = value;
			}
		}

		/// <summary>
		/// typical deviation of a reached ADvalue in position to the desired ADvalue(valid for "on mark" state+only in raw values)
		/// </summary>
		public int TypADDeviation
		{
			get
			{
				return m_TypADDeviation;
			}
			set
			{
				m_TypADDeviation = value;
			}
	
		}

		/// <summary>
		/// maximum deviation of a reached ADvalue in position to the desired ADvalue(valid for "on mark" state+only in raw values)
		/// </summary>
		public int MaxADDeviation
		{
			get
			{
				return m_MaxADDeviation;
			}
			set
			{
				m_MaxADDeviation = value;
			}
		}

		/// <summary>
		/// sends the target position event and stores the new target position.
		/// </summary>
		public virtual void UpdateTargetPosition(int targetPosition)
		{
			// The event fires before m_TargetPosition is stored, so handlers still see the
			// previous target through the field.
			OnTargetPositionChangedRaw(targetPosition);
			m_TargetPosition = targetPosition;
		}

		/// <summary>
		/// create this component from khz-file.
		/// </summary>
		/// <param name="node">relevant XML-Node</param>
		/// <param name="toCompare">if != null, this will be used to set reconfiginfos</param>
		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null)
			{
				return;
			}
			
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				Trace.WriteLine("InitFromXML", "MTBCtrlContinual");
				Trace.Indent();
			}


			//do not forget to call the base class
			base.InitFromXML (node, toCompare);

		
			try
			{

				//read wait time
				XmlNode xmlnode = node["SettleWaitTime"];
				if (xmlnode != null)
				{
					m_SettleWaitTime = double.Parse(xmlnode.InnerXml, System.Globalization.CultureInfo.InvariantCulture);
					// A negative wait time falls back to 1 (second, per the field comment). Zero
					// is kept.
					if (m_SettleWaitTime < 0)
					{
						m_SettleWaitTime = 1;
					}
				}


				// read scale-information from XML
				XmlNode xmlscales = node["PositionScales"];
				

				// read additional informations from CTRL section positions
				// ( although "PositionScale" is a section of MOT, AD deviation is only used by CTRL)
				xmlnode = xmlscales["ADRange"];

				// ADRange with MaxDeviation and TypDeviation is mandatory. A missing node or
				// attribute throws, and the catch below wraps that as a config-file error.
				string sVal = xmlnode.Attributes["MaxDeviation"].InnerXml;
				this.m_MaxADDeviation = Int32.Parse(sVal);	

				sVal = xmlnode.Attributes["TypDeviation"].InnerXml;
				this.m_TypADDeviation = Int32.Parse(sVal);	

				// optional explicit step width for position devices that ignore low order bits
				if (xmlnode.Attributes["StepWidth"] != null)
				{
					sVal = xmlnode.Attributes["StepWidth"].InnerXml;
					this.m_ExplicitStepWidth = Int32.Parse(sVal);
				}

				// read invert information, multiply to scale factor, if wanted (default: not wanted)
				xmlnode = node["InvertDirection"];
				if (xmlnode != null)
				{
					this.m_InvertDirectionWanted = Boolean.Parse(xmlnode.InnerXml);
					// Inversion is simulated only if the hardware cannot invert by itself. The -1
					// flag is then handed to the scales and to the limit swapping.
					if (!m_HasInvertDirection && m_InvertDirectionWanted)
					{
						this.m_InvertDirectionSimulated = -1;
					}
				}

				this.m_PositionScales.InitFromXML(xmlscales, ref m_PositionDefaultUnit, m_InvertDirectionSimulated == -1);

				// At least one scale is required, because limits and the default unit come from
				// it.
				if(m_PositionScales.Count == 0) 
				{
					throw new MTBException(MTBResource.Instance.GetResString("errDefaultScale"), MTBExceptionCode.kDefaultScaleNotDefined, new object[]{m_ID});
					
				}

				// The raw limits are taken from the default unit's scale only.
				this.m_MinPositionADValue = this.m_PositionScales[this.m_PositionDefaultUnit].MinADValue;
				this.m_MaxPositionADValue = this.m_PositionScales[this.m_PositionDefaultUnit].MaxADValue;
				
			}
			catch(Exception ex)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.kInvalidConfigFile, ex, new object[] {"Continual \"" + this.Name + "\""});
			}

			// The configuration is flagged as changed when the default unit or the simulated
			// inversion differs from the previous instance. The cast assumes toCompare is an
			// MTBCtrlContinual.
			if (toCompare != null && !m_ConfigurationHasChanged)
			{

				MTBCtrlContinual comp = (MTBCtrlContinual) toCompare;
				if (m_PositionDefaultUnit != comp.m_PositionDefaultUnit ||
					m_InvertDirectionSimulated != comp.m_InvertDirectionSimulated)
				{

					m_ConfigurationHasChanged = true;

				}
				
			}




			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose)
			{
				  Trace.Unindent();
			}
		}

		
		/// <summary>
		/// Liefert die Min-Position in 'unit' zurueck.
		/// </summary>
		/// <param name="unit"></param>
		/// <returns>Position der Limit-Schalter</returns>
		public double GetMinPosition(string unit)
		{
			return m_PositionScales[unit].MinScaledValue;
		}

		/// <summary>
		/// Liefert die Max-Position in 'unit' zurueck.
		/// </summary>
		/// <param name="unit"></param>
		/// <returns>Position der Limit-Schalter</returns>
		public double GetMaxPosition(string unit)
		{
			return m_PositionScales[unit].MaxScaledValue;

		}

		/// <summary>
		/// liefert die typische Hysterese von isOnMark in 'unit' zurueck.
		/// </summary>
		/// <param name="unit"></param>
		/// <remarks>half of step width has to be added as theoretical maximum deviation</remarks>
		/// <returns>typische Hysterese in auszusagender Einheit</returns>
		public double TypicalDeviation(string unit)
		{
			// This adds half a step to the typical deviation. Example: with TypADDeviation 3,
			// ScaleFac 0.5 and step width 1, the result is |1.5| + 0.25 = 1.75. Abs keeps the
			// deviation positive for inverted (negative) scale factors.
			return Math.Abs( this.m_TypADDeviation * m_PositionScales[unit].ScaleFac) + StepWidth(unit)/2;
		}

		/// <summary>
		/// liefert die maximale Hysterese von isOnMark in 'unit' zurueck.
		/// </summary>
		/// <param name="unit"></param>
		/// <returns>maximale Hysterese in auszusagender Einheit</returns>
		public double MaxDeviation(string unit)
		{
			return Math.Abs( this.m_MaxADDeviation * m_PositionScales[unit].ScaleFac) + StepWidth(unit)/2;
		}
		/// <summary>
		/// liefert die Schrittweite in 'unit' zurueck.
		/// </summary>
		/// <param name="unit"></param>
		/// <returns>Schrittweite in auszusagender Einheit</returns>
		public double StepWidth(string unit)
		{
			// An explicit step width (default 1 raw unit) covers devices that ignore low-order
			// bits.
			return Math.Abs(m_ExplicitStepWidth * m_PositionScales[unit].ScaleFac);
		}

		/// <summary>
		/// Das Continual ist an einem Endanschlag.
		/// </summary>
		/// <value>Zustand des Limit-Sensors</value>
		public MTBLimits IsOnHWLimit
		{
			get
			{
				return (m_IsOnLimit);
			}
			set
			{
				m_IsOnLimit = value;
			}

		}

		/// <summary>
		/// Liefert die Position in der angegeben Einheit.
		/// </summary>
		/// <param name="unit"></param>
		/// <returns>die Position des Continuals.</returns>
		public virtual double GetPosition(string unit)
		{
			// Without monitoring, m_Position may be stale, so it is refreshed from the device
			// first.
			if( !IsMonitoring )
			{
				UpdatePosition(ReadPosition());
			}

			return this.m_PositionScales[unit].GetScaledValue(m_Position);
		}

		/// <summary>
		/// Setzt das Continual auf die Position 'position' in der Einheit 'unit'.
		/// </summary>
		/// <param name="unit"></param>
		/// <returns>true, wenn ein Kommando verschickt wurde</returns>
		public virtual bool SetPosition(string clientID, double position, string unit, MTBCmdSetModes mode)
		{
			// Overloads taking clientID allow the lock owner to move. Overloads without clientID
			// refuse any lock.
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.kWrongLockingID);
			}

			int intposition = GetPositionADValue(position, unit, mode);

			return SetPositionCmd(intposition, mode, -1);
		}

		public virtual bool SetPosition(string clientID, double position, string unit, MTBCmdSetModes mode, int timeout)
		{
			if (IsLockedForOtherClient(clientID))
			{
				throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.kWrongLockingID);
			}

			int intposition = GetPositionADValue(position, unit, mode);

			return SetPositionCmd(intposition, mode, timeout);
		}

		public virtual bool SetPosition(double position, string unit, MTBCmdSetModes mode)
		{
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.kLocked);
			}

			int intposition = GetPositionADValue(position, unit, mode);
		
			return SetPositionCmd(intposition, mode, -1);
		}

		public virtual bool SetPosition(double position, string unit, MTBCmdSetModes mode, int timeout)
		{
			if (IsLocked)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.kLocked);
			}

			int intposition = GetPositionADValue(position, unit, mode);
		
			return SetPositionCmd(intposition, mode, timeout);
		}

		/// <summary>
		/// Liefert die Anzahl der Einheiten.
		/// </summary>
		public int GetPositionUnitCount()
		{
			return m_PositionScales.Count;
		}

		/// <summary>
		/// Liefert die Einheit mit dem Index index zurueck.
		/// </summary>
		public string GetPositionUnit(int index)
		{
			// Index 0 always reports the default unit. The default unit's own slot in turn reports
			// the unit stored at index 0, so the two are swapped and every unit still appears
			// exactly once.
			if (index == 0) // default, always first
			{
				return this.m_PositionScales[m_PositionDefaultUnit].Unit;
			}
			else
			{
				// check 'default'
				if ((string) m_PositionScales.GetKey(index) == m_PositionDefaultUnit)
				{
					return m_PositionScales.GetByIndex(0).Unit;
				}
				else
				{
					return  m_PositionScales.GetByIndex(index).Unit;
				}

			}

					
		}

		/// <summary>
		/// liefert die Soll-Position in der angegeben Einheit.
		/// </summary>
		/// <param name="unit"> Einheit des Rueckgabewertes</param>
		/// <returns>die Soll-Position des Continuals in beliebiger Einheit.</returns>
		public virtual double GetTargetPosition(string unit)
		{
			if (!IsMonitoring)
			{
				// Without monitoring, the target is read back and re-announced through the
				// target-changed event.
				UpdateTargetPosition(ReadTargetPosition());
			}
			return m_PositionScales[unit].GetScaledValue(m_TargetPosition);
		}

		public event MTBContinualPositionSettledHandler MTBPositionSettledEvent;
		public event MTBContinualTargetPositionChangedHandler MTBTargetPositionChangedEvent;
		public event MTBContinualPositionChangedHandler MTBPositionChangedEvent;
		public event MTBContinualHWLimitReachedHandler MTBHWLimitReachedEvent;
	}
}
