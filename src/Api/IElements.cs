/*
 * Interfaces of the changer elements (the optical element at one changer position) and of the
 * remotable wavelength values they hand out. Each interface declares only what its class adds to
 * IMTBChangerElement; clients read these values, the server fills them from the configuration.
 */
using System;

namespace ZENLELIO.MTB.Api
{
	/// <summary>
	/// Filter at a changer position (MTBCtrlFilter).
	/// </summary>
	public interface IMTBFilter : IMTBChangerElement
	{
		/// <summary>
		/// Transmission of the filter as read from the configuration (0 when none was given).
		/// </summary>
		double Transmission
		{
			get;
		}
	}

	/// <summary>
	/// Beam splitter that routes light to two successors with a splitting ratio
	/// (MTBCtrlBeamSplitter).
	/// </summary>
	public interface IMTBBeamSplitter : IMTBChangerElement
	{
		/// <summary>
		/// ID of the first successor in the light path.
		/// </summary>
		string Successor1ID
		{
			get;
		}

		/// <summary>
		/// ID of the second successor in the light path.
		/// </summary>
		string Successor2ID
		{
			get;
		}

		/// <summary>
		/// Part of the light that goes to the first successor.
		/// </summary>
		double SplittingRatioSuccessor1
		{
			get;
		}
	}

	/// <summary>
	/// Color beam splitter with two successors and no ratio (MTBCtrlColorBeamSplitter).
	/// </summary>
	public interface IMTBColorBeamSplitter : IMTBChangerElement
	{
		/// <summary>
		/// ID of the first successor in the light path.
		/// </summary>
		string Successor1ID
		{
			get;
		}

		/// <summary>
		/// ID of the second successor in the light path.
		/// </summary>
		string Successor2ID
		{
			get;
		}
	}

	/// <summary>
	/// Mirror that forwards light to a single successor (MTBCtrlMirror).
	/// </summary>
	public interface IMTBMirror : IMTBChangerElement
	{
		/// <summary>
		/// ID of the successor in the light path.
		/// </summary>
		string SuccessorID
		{
			get;
		}
	}

	/// <summary>
	/// Front lens position (MTBCtrlFrontLens).
	/// </summary>
	public interface IMTBFrontLens : IMTBChangerElement
	{
		/// <summary>
		/// True when the lens of this position is swung into the light path.
		/// </summary>
		bool SwungIn
		{
			get;
		}
	}

	/// <summary>
	/// Position of a reflected light / transmitted light switch (MTBCtrlRLTLSwitchState).
	/// </summary>
	public interface IMTBRLTLSwitchState : IMTBChangerElement
	{
		/// <summary>
		/// Light path location this switch position stands for.
		/// </summary>
		MTBLightPathLocations State
		{
			get;
		}
	}

	/// <summary>
	/// Changer position that names a component by a free-text ID (MTBCtrlComponentID).
	/// </summary>
	public interface IMTBComponentID : IMTBChangerElement
	{
		/// <summary>
		/// The component ID as configured.
		/// </summary>
		string ComponentID
		{
			get;
		}
	}

	/// <summary>
	/// Changer position that names an observation mode (MTBCtrlObservationMode).
	/// </summary>
	public interface IMTBObservationMode : IMTBChangerElement
	{
		/// <summary>
		/// Observation mode of this position.
		/// </summary>
		MTBObservationMode Mode
		{
			get;
		}
	}

	/// <summary>
	/// Position of an on/off switch (MTBCtrlOnOffSwitchState).
	/// </summary>
	public interface IMTBOnOffSwitchState : IMTBChangerElement
	{
		/// <summary>
		/// On or off state of this switch position.
		/// </summary>
		MTBOnOff State
		{
			get;
		}
	}

	/// <summary>
	/// One emission wavelength range of an emission filter (MTBEmissionWavelengthArea).
	/// </summary>
	public interface IMTBEmissionWavelengthArea
	{
		/// <summary>
		/// Lower bound of the emission range.
		/// </summary>
		short EmissionLow
		{
			get;
		}

		/// <summary>
		/// Upper bound of the emission range.
		/// </summary>
		short EmissionHigh
		{
			get;
		}

		/// <summary>
		/// Releases the value (nothing to release today).
		/// </summary>
		void Dispose();
	}

	/// <summary>
	/// Emission filter with a list of emission wavelength ranges (MTBCtrlEmissionFilter).
	/// </summary>
	public interface IMTBEmissionFilter : IMTBChangerElement
	{
		/// <summary>
		/// Number of wavelength ranges (0 when none is configured).
		/// </summary>
		short GetWavelengthAreaCount();

		/// <summary>
		/// Wavelength range at index (0 .. count - 1); null when none is configured.
		/// </summary>
		IMTBEmissionWavelengthArea GetWavelengthArea(short index);
	}

	/// <summary>
	/// One wavelength of a dichroic beam splitter (MTBDichroicBeamSplitterWavelength).
	/// </summary>
	public interface IMTBDichroicBeamSplitterWavelength
	{
		/// <summary>
		/// Beam splitter wavelength.
		/// </summary>
		short BeamSplitter
		{
			get;
		}

		/// <summary>
		/// Releases the value (nothing to release today).
		/// </summary>
		void Dispose();
	}

	/// <summary>
	/// Dichroic beam splitter with a list of beam splitter wavelengths
	/// (MTBCtrlDichroicBeamSplitter).
	/// </summary>
	public interface IMTBDichroicBeamSplitter : IMTBChangerElement
	{
		/// <summary>
		/// Number of wavelengths (0 when none is configured).
		/// </summary>
		short GetWavelengthCount();

		/// <summary>
		/// Wavelength at index (0 .. count - 1); null when none is configured.
		/// </summary>
		IMTBDichroicBeamSplitterWavelength GetWavelength(short index);
	}

	/// <summary>
	/// Aperture at a changer position (MTBCtrlAperture).
	/// </summary>
	public interface IMTBAperture : IMTBChangerElement
	{
		/// <summary>
		/// Diameter of the aperture.
		/// </summary>
		double Diameter
		{
			get;
		}
	}

	/// <summary>
	/// ApoTome grid at a changer position (MTBCtrlApoTomeGrid).
	/// </summary>
	public interface IMTBApoTomeGrid : IMTBChangerElement
	{
		/// <summary>
		/// Line density of the grid in lines per millimetre.
		/// </summary>
		double LinesPerMM
		{
			get;
			set;
		}
	}

	/// <summary>
	/// One wavelength area of a reflector (MTBReflectorWavelengthArea).
	/// </summary>
	public interface IMTBReflectorWavelengthArea
	{
		/// <summary>
		/// Lower bound of the excitation range.
		/// </summary>
		short ExcitationLow
		{
			get;
		}

		/// <summary>
		/// Upper bound of the excitation range.
		/// </summary>
		short ExcitationHigh
		{
			get;
		}

		/// <summary>
		/// Beam splitter wavelength.
		/// </summary>
		short BeamSplitter
		{
			get;
		}

		/// <summary>
		/// Lower bound of the emission range.
		/// </summary>
		short EmissionLow
		{
			get;
		}

		/// <summary>
		/// Upper bound of the emission range.
		/// </summary>
		short EmissionHigh
		{
			get;
		}

		/// <summary>
		/// Releases the value (nothing to release today).
		/// </summary>
		void Dispose();
	}

	/// <summary>
	/// Reflector at a changer position (MTBCtrlReflector).
	/// </summary>
	public interface IMTBReflector : IMTBChangerElement
	{
		/// <summary>
		/// Long (descriptive) name of the reflector.
		/// </summary>
		string LongName
		{
			get;
			set;
		}

		/// <summary>
		/// Builds the display name from the short name, the features and the long name and
		/// returns it.
		/// </summary>
		string BuildName();

		/// <summary>
		/// Number of wavelength areas (0 when none is configured).
		/// </summary>
		short GetWavelengthAreaCount();

		/// <summary>
		/// Wavelength area at index (0 .. count - 1); null when none is configured.
		/// </summary>
		IMTBReflectorWavelengthArea GetWavelengthArea(short index);
	}
}
