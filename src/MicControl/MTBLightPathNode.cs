/*
 * Represents a component's place in a light-path tree: each node records its own component, one
 * predecessor, and an ordered list of successors with a parallel in-light flag for each successor.
 * Remove splices the node out by handing its successors and their flags to its predecessor and
 * pointing each successor back at that predecessor. MagnificationParameters is a plain bundle of
 * magnification values, aperture and zoom coefficients.
 */
using System;
using System.Collections;

using ZENLELIO.MTB.Api;


namespace ZENLELIO.MTB.MicControl
{
	public class MTBLightPathNode : MTBCtrlIdent, IMTBLightPathNode
	{
		#region private members
		/// <summary>
		/// Describes this node and is the value the predecessor keeps in its successor list; Remove
		/// finds it there through struct field equality.
		/// </summary>
		private NodeInfo m_NodeInfo;
		private NodeInfo m_Predecessor;
		private ArrayList m_Successors;
		/// <summary>
		/// Holds bools at the same indexes as m_Successors, so every change to one list must be
		/// made to the other as well.
		/// </summary>
		private ArrayList m_SuccessorIsInLight;
		#endregion

		public MTBLightPathNode(MTBCtrlComponent component)
		{
			m_NodeInfo = new NodeInfo(component, this);
			m_Successors = new ArrayList();
			m_SuccessorIsInLight = new ArrayList();
		}

		public NodeInfo GetPredecessor()
		{
			return m_Predecessor;
		}
		public void SetPredecessor(NodeInfo nodeInfo)
		{
			m_Predecessor = nodeInfo;
		}

		public ArrayList GetSuccessors()
		{
			return m_Successors;
		}
		public void AddSuccessor(NodeInfo nodeInfo)
		{
			// A successor joins the path in the light; SuccessorIsInLight lines up with the
			// successors.
			m_Successors.Add(nodeInfo);
			m_SuccessorIsInLight.Add(true);
		}

		public void Remove()
		{
			// Without a predecessor set, the default NodeInfo has a null LightPathNode; the
			// successors are then not handed on to any list and point back to that empty
			// predecessor.
			ArrayList predecessorSuccessors = null;
			if (m_Predecessor.LightPathNode != null)
			{
				predecessorSuccessors = m_Predecessor.LightPathNode.m_Successors;
				// The in-light entry at the same index goes with the successor.
				int index = predecessorSuccessors.IndexOf(m_NodeInfo);
				if (index >= 0)
					m_Predecessor.LightPathNode.m_SuccessorIsInLight.RemoveAt(index);
				predecessorSuccessors.Remove(m_NodeInfo);
			}
			// Example: removing B from A->B->{C, D} appends C and D after A's other successors,
			// each with B's flag for it, and sets C's and D's predecessor to A. B's own lists are
			// left as they are.
			for (int i = 0; i < m_Successors.Count; i++)
			{
				if (predecessorSuccessors != null)
				{
					predecessorSuccessors.Add(m_Successors[i]);
					m_Predecessor.LightPathNode.m_SuccessorIsInLight.Add(m_SuccessorIsInLight[i]);
				}
				if (((NodeInfo)m_Successors[i]).LightPathNode != null)
					((NodeInfo)m_Successors[i]).LightPathNode.m_Predecessor = m_Predecessor;
			}
		}

		#region IMTBLightpathNode IMS
		public IMTBComponent Predecessor
		{
			get
			{
				// Returns null while no predecessor has been set.
				return m_Predecessor.CtrlComponent;
			}
		}
		public IMTBComponent[] Successors
		{
			get
			{
				IMTBComponent[] successors = new IMTBComponent[m_Successors.Count];
				for (int i = 0; i < m_Successors.Count; i++)
				{
					successors[i] = ((NodeInfo)m_Successors[i]).CtrlComponent;
				}
				return successors;
			}
		}
		public bool[] SuccessorIsInLight
		{
			get
			{
				// Returns a new array each time, so changes to it do not reach the node.
				return (bool[])m_SuccessorIsInLight.ToArray(typeof(bool));
			}
		}
		#endregion

		#region NodeInfo class definition
		public struct NodeInfo
		{
			public MTBCtrlComponent CtrlComponent;
			public MTBLightPathNode LightPathNode;

			public NodeInfo(MTBCtrlComponent CtrlComponent, MTBLightPathNode LightPathNode)
			{
				this.CtrlComponent = CtrlComponent;
				this.LightPathNode = LightPathNode;
			}
		}
		#endregion
	}


	public struct MagnificationParameters
	{
		public double TotalMagnification;
		public double NumericalAperture;
		public double ObjectiveMagnification;
		public double ZoomMagnification;
		public double[] ZoomCoefficients;

		public MagnificationParameters(double totalMag, double aperture, double objMag, double zoomMag, double[] zoomCoefficients)
		{
			TotalMagnification = totalMag;
			NumericalAperture = aperture;
			ObjectiveMagnification = objMag;
			ZoomMagnification = zoomMag;
			ZoomCoefficients = zoomCoefficients;
		}
	}

}
