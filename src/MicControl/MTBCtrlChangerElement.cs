/*
 * Base of every changer element: one position of a changer, read from an Element node of the
 * changer's ChangerElements. The element's Position attribute is the index of its slot in the
 * changer.
 */
using System;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	/// Base class of the changer elements.
	/// </summary>
	public class MTBCtrlChangerElement : MTBCtrlIdent, IMTBChangerElement
	{
		protected MTBCtrlChanger m_Changer;
		protected int m_Position;
		protected string m_ElementType;

		public MTBCtrlChangerElement(MTBCtrlChanger changer, int position)
		{
			m_Changer = changer;
			m_Position = position;
			m_ElementType = "MTBChangerElement";
		}

		public MTBCtrlChangerElement(MTBCtrlChanger changer, int position, MTBCtrlChangerElement source)
			: base(source)
		{
			m_Changer = changer;
			m_Position = position;
			m_ElementType = source.m_ElementType;
		}

		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (node == null)
				return;

			base.InitFromXML(node, toCompare);
			try
			{
				m_Position = int.Parse(node.Attributes["Position"].InnerXml);
			}
			catch (Exception e)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigurationFileError, e, new object[] { "ChangerElement \"" + Name + "\"" });
			}
		}

		/// <summary>
		/// Slot of the element in its changer.
		/// </summary>
		public int Position
		{
			get { return m_Position; }
			set { m_Position = value; }
		}

		/// <summary>
		/// Kind of the element, e.g. "MTBObjective".
		/// </summary>
		public string ElementType
		{
			get { return m_ElementType; }
		}
	}
}
