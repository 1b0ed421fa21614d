/*
 * Holds a fixed pair of emission bounds that is compared by value, served across remoting
 * boundaries with an unlimited lease, and disposable through the standard pattern, whose cleanup
 * hook is empty.
 */
using System;


namespace ZENLELIO.MTB.MicControl
{
	public class MTBEmissionWavelengthArea : System.MarshalByRefObject, ZENLELIO.MTB.Api.IMTBEmissionWavelengthArea
	{
		#region implementation




		/// <summary>
		/// Both bounds are set only by the constructor, with no check that low is at most high.
		/// </summary>
		short m_EmissionLow;
		short m_EmissionHigh;


		public MTBEmissionWavelengthArea(short emissionLow, short emissionHigh)
		{
			m_EmissionLow = emissionLow;
			m_EmissionHigh = emissionHigh;
		}
		
		~MTBEmissionWavelengthArea()
		{
			Dispose(false);
		}

		/// <summary>
		/// object.Equals is used for the null checks so they do not call this overloaded operator
		/// again; two nulls are equal, one null is not.
		/// </summary>
		public static bool
		operator ==(MTBEmissionWavelengthArea left, MTBEmissionWavelengthArea right)
		{
			if (object.Equals(left, null))
			{
				if (object.Equals(right, null))
				{
					return true;
				}
				return false;
			}
			return left.Equals(right);
		}
		
		public static bool
		operator !=(MTBEmissionWavelengthArea left, MTBEmissionWavelengthArea right)
		{
			if (object.Equals(left, null))
			{
				if (object.Equals(right, null))
				{
					return false;
				}
				return true;
			}
			return !left.Equals(right);
		}


		#region override

		// make this object accessible forever
		[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand,
			Flags=System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
		public override object
		InitializeLifetimeService()
		{
			// Null means infinite lease time
			return null;
		}


		public override bool
		Equals(object obj)
		{
			if(obj == null)
			{
				return false;
			}
			// The as cast gives null for any other type, so such objects are never equal.
			MTBEmissionWavelengthArea right = obj as MTBEmissionWavelengthArea;
			if(object.Equals(right, null))
			{
				return false;
			}
			if( (m_EmissionLow  == right.m_EmissionLow)
				&& (m_EmissionHigh == right.m_EmissionHigh) )
			{
				return true;
			}
			return false;
		}

		
		public override int GetHashCode()
		{
			// Swapped bounds hash alike: 500 and 550 give 978 either way.
			return m_EmissionLow ^ m_EmissionHigh;
		}

		#endregion

		#endregion //implementation


		#region public properties
		public short EmissionLow 
		{
			get { return m_EmissionLow; }
		}


		public short EmissionHigh
		{
			get { return m_EmissionHigh; }
		}
		#endregion


		protected virtual void
		Dispose(bool disposing)
		{
		}

		public void
		Dispose()
		{
			Dispose(true);
			// Stops the finalizer from calling Dispose(false) again after an explicit dispose.
			System.GC.SuppressFinalize(this);
		}
	}
}
