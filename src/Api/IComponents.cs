/*
 * Interfaces of the objectives, the object (specimen) and the ports of the observation path
 * (Components.cs). Magnifications multiply along the observation path; the ports report the total
 * through events.
 */
using System;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// Objective at a position of the nosepiece (MTBCtrlObjective).
	/// </summary>
	public interface IMTBObjective : IMTBChangerElement
	{
		MTBObjectiveImmersionTypes ImmersionType
		{
			get;
		}

		double Aperture
		{
			get;
		}

		MTBContrastTypes ContrastMethod
		{
			get;
		}

		double Magnification
		{
			get;
		}

		/// <summary>
		/// Working distance, -1.0 if not configured.
		/// </summary>
		double WorkingDistance
		{
			get;
		}

		MTBObjectiveFeatures Features
		{
			get;
		}

		/// <summary>
		/// All values of the objective in one call.
		/// </summary>
		void GetInformations(out double magnification,
			out double aperture,
			out MTBObjectiveImmersionTypes immersionType,
			out MTBContrastTypes contrastMethod,
			out double workingDistance,
			out MTBObjectiveFeatures features);
	}

	/// <summary>
	/// The object (specimen), start of the observation path (MTBCtrlObject).
	/// </summary>
	public interface IMTBObject : IMTBComponent
	{
	}

	/// <summary>
	/// A port of the observation path (MTBCtrlPort).
	/// </summary>
	public interface IMTBPort : IMTBComponent
	{
	}

	/// <summary>
	/// A port with a magnification of its own (MTBCtrlMagnificationPort).
	/// </summary>
	public interface IMTBMagnificationPort : IMTBPort
	{
		event MTBPortTotalMagnificationChangedHandler MTBTotalMagnificationChangedEvent;

		/// <summary>
		/// Magnification of the port itself.
		/// </summary>
		double Magnification
		{
			get;
		}

		/// <summary>
		/// Magnification of the whole observation path up to and including this port.
		/// </summary>
		double TotalMagnification
		{
			get;
		}
	}

	/// <summary>
	/// Camera adapter (MTBCtrlCameraAdapter).
	/// </summary>
	public interface IMTBCameraAdapter : IMTBMagnificationPort
	{
		event MTBCameraAdapterCameraIDChangedHandler MTBCameraIDChangedEvent;

		string CameraID
		{
			get;
		}
	}

	/// <summary>
	/// Eyepiece (MTBCtrlEyepiece).
	/// </summary>
	public interface IMTBEyepiece : IMTBMagnificationPort
	{
		event MTBPortTotalFieldOfViewChangedHandler MTBTotalFieldOfViewChangedEvent;

		event MTBPortDepthOfFieldChangedHandler MTBDepthOfFieldChangedEvent;

		double FieldOfView
		{
			get;
		}

		/// <summary>
		/// Field of view divided by the total magnification.
		/// </summary>
		double TotalFieldOfView
		{
			get;
		}

		double DepthOfField
		{
			get;
		}
	}

	/// <summary>
	/// Digiport camera adapter (MTBCtrlDigiport).
	/// </summary>
	public interface IMTBDigiport : IMTBCameraAdapter
	{
		double FocalLength
		{
			get;
		}
	}
}
