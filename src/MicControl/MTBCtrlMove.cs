/*
 * Drives a continuously moving component at a requested speed. InitFromXML loads the speed scales
 * and takes the AD speed range from the default unit's scale. Move then converts a signed speed in
 * a chosen unit into a clamped, signed AD value and hands it to MoveCmd. Move and Stop each have a
 * lock-checking form and a client-ID form, while Dispose stops the component without either check.
 * Speed-settled subscribers are notified asynchronously through OnMoveSpeedSettled.
 */
using System;
using System.Xml;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
	/// Kernel wrapper for Move-like objects.
    /// </summary>
    public class MTBCtrlMove : MTBCtrlContinual, IMTBMove
    {
		#region Attributes
		protected int m_Speed;
        /// <summary>
        /// Scales keyed by unit; m_SpeedDefaultUnit names the entry used when no unit is given, and
        /// that entry alone sets the AD limits below.
        /// </summary>
        protected MTBScales m_SpeedScales;
        protected string m_SpeedDefaultUnit;
        /// <summary>
        /// AD speed limits read at configuration; Move clamps the magnitude into this range before
        /// applying the sign.
        /// </summary>
        protected int m_MinSpeedADValue;
        protected int m_MaxSpeedADValue;
		private MTBMoveSpeedSettledHandler m_MTBMoveSpeedSettledEvent;
		#endregion

		#region Properties

		public MTBScales SpeedScales {
			get {
				return m_SpeedScales;
			}
		}

        public string SpeedDefaultUnit
        {
			get {
				return m_SpeedDefaultUnit;
			}
			set {
				m_SpeedDefaultUnit = value;
			}
		} 
		#endregion

		#region EventHandler

		public void OnMoveSpeedSettled()
		{
			if (m_MTBMoveSpeedSettledEvent != null) {
				// Each subscriber is dispatched separately with no arguments; one whose dispatch
				// throws is unsubscribed and traced, and the loop continues over the snapshot.
				foreach (MTBMoveSpeedSettledHandler del in m_MTBMoveSpeedSettledEvent.GetInvocationList()) {
					try {
						AsyncHelper.FireAndForget (m_UniqueName, del, new object[0]);
					} catch (Exception exc) {
						m_MTBMoveSpeedSettledEvent -= del;
						AsyncHelper.TraceEventException(exc, m_MTBMoveSpeedSettledEvent);
					}
				}
			}
		}
		#endregion

		#region other methods

		public MTBCtrlMove (MTBCtrlDevice device) : base (device)
        {
			m_SpeedScales = new MTBScales ();
			m_SpeedDefaultUnit = "";
		}

		/// <summary>
		/// Returns false when not motorized and true otherwise; this version sends no speed
		/// anywhere.
		/// </summary>
		public virtual bool MoveCmd (int speed)
		{
            // not motorized...
            if (m_Motorization != MTBMotorization.kMotMotorized)
            {
				return false;
			}
			return true;
		}

		public virtual bool StopCmd ()
		{
			// This version stops nothing and reports failure.
			return false;
		}

		public virtual bool StopCmd(bool synchronous)
		{
			// The synchronous flag is ignored here; this stops without the lock check of Stop, as
			// Dispose stops a component whatever client holds it.
			return StopCmd();
		}

		#endregion

		#region IMTBComponent implementation

		public override void InitFromXML (XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null) {
				return;
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose) {
				Trace.WriteLine("InitFromXML", "MTBCtrlMove");
				Trace.Indent();
			}

			base.InitFromXML (node, toCompare);
			try {
				XmlNode speedScalesNode = node["SpeedScales"];
				// Fills the scales and, through ref, the default unit from the SpeedScales
				// element.
				m_SpeedScales.InitFromXML (speedScalesNode, ref m_SpeedDefaultUnit);

                // Thrown inside the try, so the empty-scales error reaches the caller as the inner
                // exception of a config-file error.
                if (m_SpeedScales.Count == 0)
                {
					throw new MTBException (MTBResource.Instance.GetResString ("errDefaultScale"), MTBExceptionCode.kDefaultScaleNotDefined, new object[] { this.m_ID });
				}
                m_MinSpeedADValue = m_SpeedScales[m_SpeedDefaultUnit].MinADValue;
                m_MaxSpeedADValue = m_SpeedScales[m_SpeedDefaultUnit].MaxADValue;
				
            } catch (Exception exc) {
				throw new MTBException( MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.kInvalidConfigFile, exc, new object[] {"Move \"" + this.Name + "\""} );
			}
			//Checks, if an Config Update was required
			if (toCompare != null) {
				MTBCtrlMove mtbCompare = (MTBCtrlMove)toCompare;
				// The scale collections are compared by value: unit, factor, offset and AD range.
				if (m_SpeedScales != mtbCompare.m_SpeedScales || m_SpeedDefaultUnit != mtbCompare.m_SpeedDefaultUnit)
					m_ConfigurationHasChanged = true;
			}
			if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose) {
				Trace.Unindent();
			}
		}
		
        #endregion
		
		#region IMTBMove implementation

        public double GetMinMoveSpeed(string unit)
        {
            // Unlike Move, an empty unit is not replaced by the default here; the lookup uses unit
            // as given.
            return m_SpeedScales[unit].MinScaledValue;
        }

        public double GetMaxMoveSpeed(string unit)
        {
            return m_SpeedScales[unit].MaxScaledValue;
        }

        public bool Move (double moveSpeed, string unit )
		{
			if (IsLocked)
			{
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.kLocked);
			}

			// The sign is taken before scaling, with m_InvertDirectionSimulated folded in.
			// Example: moveSpeed -5 with m_InvertDirectionSimulated 1 gives signum -1; if the
			// scale maps 5 to 120 AD and the range is 10..200, the command is -120. A speed of 0
			// gives signum 0, so the command is 0 whatever the clamp.
			int signum = Math.Sign (m_InvertDirectionSimulated * moveSpeed);
			moveSpeed = Math.Abs (moveSpeed);

			int ad = m_SpeedScales [String.IsNullOrEmpty (unit) ? m_SpeedDefaultUnit : unit].GetADValue (moveSpeed);
			// Clamping uses the default unit's AD range even when another unit was given.
			if (ad < m_MinSpeedADValue) {
				ad = m_MinSpeedADValue;
            }
			if (ad > m_MaxSpeedADValue) {
				ad = m_MaxSpeedADValue;
            }

			int moveSpeedAD = signum * ad;
			return MoveCmd (moveSpeedAD);
		}

        public bool Move(string clientID, double moveSpeed, string unit)
        {
			if (IsLockedForOtherClient(clientID))
			{
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.kWrongLockingID);
			}

			// Same conversion as the lock-checking overload; only the lock test differs.
			int signum = Math.Sign (m_InvertDirectionSimulated * moveSpeed);
			moveSpeed = Math.Abs (moveSpeed);

			int ad = m_SpeedScales [String.IsNullOrEmpty (unit) ? m_SpeedDefaultUnit : unit].GetADValue (moveSpeed);
			if (ad < m_MinSpeedADValue) {
				ad = m_MinSpeedADValue;
            }
			if (ad > m_MaxSpeedADValue) {
				ad = m_MaxSpeedADValue;
            }

			int moveSpeedAD = signum * ad;
            return MoveCmd(moveSpeedAD);
		}

        public bool Stop()
        {
			if (IsLocked)
			{
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.kLocked);
			}
            return StopCmd();
		}

        public bool Stop(string clientID)
        {
			if (IsLockedForOtherClient(clientID)) {
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.kWrongLockingID);
			}
            return StopCmd();
		}

        public int GetSpeedUnitCount()
        {
            return m_SpeedScales.Count;
        }

        public string GetSpeedUnit(int index)
        {
            // Index 0 yields the default unit and the default's own slot yields entry 0, so the
            // default is listed first. Example: entries mm/s, um/s with default um/s give um/s for
            // 0 and mm/s for 1.
            if( 0 == index )
                return m_SpeedScales[m_SpeedDefaultUnit].Unit;
            else if( (string)m_SpeedScales.GetKey( index ) == m_SpeedDefaultUnit )
                return m_SpeedScales.GetByIndex( 0 ).Unit;
            else
                return m_SpeedScales.GetByIndex( index ).Unit;
        }

        #endregion

        #region Events

        public event MTBMoveSpeedSettledHandler MTBMoveSpeedSettledEvent
        {
            // Synchronized serialises add and remove on this instance.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
				m_MTBMoveSpeedSettledEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
				m_MTBMoveSpeedSettledEvent -= value;
			}
		}
        #endregion

		#region IDisposable Members

		protected override void Dispose(bool disposing)
		{
			try {
				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose) {
					Trace.WriteLine("Dispose", "MTBCtrlMove");
					Trace.Indent();
				}
				// The finally makes base disposal and trace unindenting run even if stopping
				// throws.
				StopCmd(false);
			} finally {
				base.Dispose(disposing);
				if (MTBConnectionCenter.MTBTraceSwitch.TraceVerbose) {
					Trace.Unindent();
				}
			}
		}

		#endregion
	}
}
