using System;

namespace ZENLELIO.MTB.ClientLayer
{
	/// <summary>
	/// ZENLELIO.MTB.ClientLayer.MTBClient provides information about an
	/// MTB client inside the move server
	/// </summary>
	public class MTBClient
	{
		/// <summary>
		/// Starts as an empty string and is replaced when the client is registered.
		/// </summary>
		private String m_sID;

		private bool	m_bMicCtrl;
		
		public MTBClient()
		{
			m_sID = "";
		}
		
		/// <summary>
		/// Unique ID of the client in the move server
		/// </summary>
		public String ID
		{
            get { return m_sID; }
            set { m_sID = value; }
		}

		/// <summary>
		/// Marks whether this client controls the microscope.
		/// </summary>
		public bool IsMicControl
		{
            get { return m_bMicCtrl; }
            set { m_bMicCtrl = value; }
		}		
	}
}
