/*
 * Builds changer components from XML fragments, starts a server through MTBConnectionCenter with a
 * dummy device, and checks from the client side how changer elements behave. It checks that each
 * element class reads its values from XML, that display names resolve to unique names, that a
 * reconfiguration raises element events only for elements that changed, and that a missing
 * mandatory value fails init with an error naming the element. Changer and Element compose the
 * XML, and the four fixed fragments are combined per test. Start records m_Center and m_ID, which
 * the reconfiguration tests reuse to reach the client's configuration.
 */
using System;
using System.Threading;
using System.Xml;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.ConfigControl;
using ZENLELIO.MTB.MicControl;

namespace MTB.Tests
{
	/// <summary>
	/// Changer elements of every class, read by a client from the changers of the configuration.
	/// </summary>
	public class ElementTests : IDisposable
	{
		/// <summary>
		/// Set by Start; disposed after each test.
		/// </summary>
		private MTBConnectionCenter m_Center;
		/// <summary>
		/// The logged-in client's ID, needed to get its configuration for reconfiguration.
		/// </summary>
		private string m_ID;

		/// <summary>
		/// A manual changer with the given elements, one per position.
		/// </summary>
		internal static string Changer(string name, int positions, string elements)
		{
			// The name serves as both Name and MTBId. NumberOfPositions is set on its own, so a
			// changer can have more positions than elements, as Sparse does.
			return "<Component Name='" + name + "' Class='MTBCtrlChanger' MTBId='" + name + "'><Motorization>1</Motorization>" +
				"<NumberOfPositions>" + positions + "</NumberOfPositions><ChangerElements>" + elements + "</ChangerElements></Component>";
		}

		/// <summary>
		/// An element of the given class at the given slot.
		/// </summary>
		internal static string Element(int position, string name, string klass, string values)
		{
			// The class is prefixed with "MTBCtrl", so "Filter" becomes "MTBCtrlFilter".
			return "<Element Name='" + name + "' Class='MTBCtrl" + klass + "' Position='" + position + "'>" + values + "</Element>";
		}

		/// <summary>
		/// Fourteen positions, from 0 to 13, one per element class plus a second Filter. The second
		/// emission area leaves EmissionLow empty, which is read as 0.
		/// </summary>
		private static readonly string Filters = Changer("MTBFilterChanger", 14,
			Element(0, "Blue", "Filter", "<Transmission>0.85</Transmission>") +
			Element(1, "Split", "BeamSplitter", "<Successor1>MTBEyepiece</Successor1><Successor2>MTBCamera</Successor2><SplittingRatioSuccessor1>0.5</SplittingRatioSuccessor1>") +
			Element(2, "ColorSplit", "ColorBeamSplitter", "<Successor1>MTBEyepiece</Successor1><Successor2>MTBCamera</Successor2>") +
			Element(3, "Mirror", "Mirror", "<Successor>MTBCamera</Successor>") +
			Element(4, "Lens", "FrontLens", "<SwungIn>True</SwungIn>") +
			Element(5, "Switch", "RLTLSwitchState", "<State>TRANSMIT, </State>") +
			Element(6, "Id", "ComponentID", "<ComponentID>424931</ComponentID>") +
			Element(7, "Mode", "ObservationMode", "<ObservationMode>WideField,</ObservationMode>") +
			Element(8, "OnOff", "OnOffSwitchState", "<State>off,</State>") +
			Element(9, "Emission", "EmissionFilter", "<Area><EmissionLow>500</EmissionLow><EmissionHigh>550</EmissionHigh></Area><Area><EmissionLow></EmissionLow><EmissionHigh>700</EmissionHigh></Area>") +
			Element(10, "Dichroic", "DichroicBeamSplitter", "<Area><Beamsplitter>495</Beamsplitter></Area>") +
			Element(11, "Pinhole", "Aperture", "<Diameter>2.5</Diameter>") +
			Element(12, "Grid", "ApoTomeGrid", "") +
			Element(13, "EmptyFilter", "Filter", "<Transmission>1</Transmission>"));

		/// <summary>
		/// FSet09 carries names, a feature bit and one area whose EmissionHigh is empty;
		/// EmptyReflector carries no values at all.
		/// </summary>
		private static readonly string Reflectors = Changer("MTBReflectorTurret", 2,
			Element(0, "FSet09", "Reflector", "<ShortName1>09</ShortName1><LongName>BP 450-490</LongName><Features>1</Features>" +
				"<Area><ExcitationLow>450</ExcitationLow><ExcitationHigh>490</ExcitationHigh><Beamsplitter>510</Beamsplitter><EmissionLow>515</EmissionLow><EmissionHigh></EmissionHigh></Area>") +
			Element(1, "EmptyReflector", "Reflector", ""));

		/// <summary>
		/// Two positions but only one element, so slot 1 is empty.
		/// </summary>
		private static readonly string Sparse = Changer("MTBSparseChanger", 2, Element(0, "Only", "Filter", "<Transmission>1</Transmission>"));

		/// <summary>
		/// Position 0 comes from TestConfiguration.Objective with no working distance given, which
		/// is read as -1 further down; position 1 is filled in full.
		/// </summary>
		private static readonly string Objectives = Changer("MTBObjectiveChanger", 2,
			TestConfiguration.Objective(0, 10) +
			Element(1, "Oil100", "Objective", "<Magnification>100</Magnification><Aperture>1.4</Aperture><Immersion>unknown</Immersion>" +
				"<Contrast>TransmittedUnknown</Contrast><WorkingDistance>0.17</WorkingDistance><Features>Nothing,</Features>"));

		public void Dispose()
		{
			if (m_Center != null)
				m_Center.Dispose();
		}

		/// <summary>
		/// Writes the configuration, starts the server and returns the root a client gets.
		/// </summary>
		private IMTBRoot Start(string components)
		{
			// The devices file must be written before the center starts, because the login builds
			// the model from it.
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(components));
			m_Center = new MTBConnectionCenter();
			return TestConfiguration.Start(m_Center, out m_ID);
		}

		[Fact]
		public void ClientReadsEveryKindOfElementWithTheValuesOfItsXml()
		{
			IMTBRoot root = Start(Filters + Reflectors + Objectives);
			IMTBChanger filters = (IMTBChanger)root.GetComponent("MTBFilterChanger");
			Assert.Equal(14, filters.GetElementCount());

			IMTBFilter filter = (IMTBFilter)filters.GetElement(0);
			Assert.Equal(0.85, filter.Transmission);
			Assert.Equal("MTBFilter", filter.ElementType);
			Assert.Equal(0, filter.Position);
			Assert.Equal("Blue", filter.UniqueName);
			IMTBBeamSplitter split = (IMTBBeamSplitter)filters.GetElement(1);
			Assert.Equal(new object[] { "MTBEyepiece", "MTBCamera", 0.5 }, new object[] { split.Successor1ID, split.Successor2ID, split.SplittingRatioSuccessor1 });
			IMTBColorBeamSplitter colorSplit = (IMTBColorBeamSplitter)filters.GetElement(2);
			Assert.Equal(new[] { "MTBEyepiece", "MTBCamera" }, new[] { colorSplit.Successor1ID, colorSplit.Successor2ID });
			Assert.Equal("MTBCamera", ((IMTBMirror)filters.GetElement(3)).SuccessorID);
			Assert.True(((IMTBFrontLens)filters.GetElement(4)).SwungIn);
			Assert.Equal(MTBLightPathLocations.Transmit, ((IMTBRLTLSwitchState)filters.GetElement(5)).State);
			Assert.Equal("424931", ((IMTBComponentID)filters.GetElement(6)).ComponentID);
			Assert.Equal(MTBObservationMode.WideField, ((IMTBObservationMode)filters.GetElement(7)).Mode);
			Assert.Equal(MTBOnOff.Off, ((IMTBOnOffSwitchState)filters.GetElement(8)).State);

			IMTBEmissionFilter emission = (IMTBEmissionFilter)filters.GetElement(9);
			Assert.Equal(2, emission.GetWavelengthAreaCount());
			// The empty EmissionLow of the second area is read as 0.
			Assert.Equal(new short[] { 500, 550, 0, 700 }, new[] { emission.GetWavelengthArea(0).EmissionLow, emission.GetWavelengthArea(0).EmissionHigh,
				emission.GetWavelengthArea(1).EmissionLow, emission.GetWavelengthArea(1).EmissionHigh });
			IMTBDichroicBeamSplitter dichroic = (IMTBDichroicBeamSplitter)filters.GetElement(10);
			Assert.Equal(1, dichroic.GetWavelengthCount());
			Assert.Equal(495, dichroic.GetWavelength(0).BeamSplitter);
			Assert.Equal(2.5, ((IMTBAperture)filters.GetElement(11)).Diameter);
			// The grid reads nothing of its own; its line density comes from a client.
			IMTBApoTomeGrid grid = (IMTBApoTomeGrid)filters.GetElement(12);
			Assert.Equal("Grid", grid.UniqueName);
			Assert.Equal(0.0, grid.LinesPerMM);

			IMTBChanger reflectors = (IMTBChanger)root.GetComponent("MTBReflectorTurret");
			IMTBReflector reflector = (IMTBReflector)reflectors.GetElement(0);
			// Short name, " HE " for feature bit 0, long name.
			Assert.Equal("09 HE BP 450-490", reflector.Name);
			Assert.Equal("BP 450-490", reflector.LongName);
			Assert.Equal(1, reflector.GetWavelengthAreaCount());
			IMTBReflectorWavelengthArea area = reflector.GetWavelengthArea(0);
			Assert.Equal(new short[] { 450, 490, 510, 515, 0 }, new[] { area.ExcitationLow, area.ExcitationHigh, area.BeamSplitter, area.EmissionLow, area.EmissionHigh });
			// Without areas and names: no areas, and the display name from the resource table.
			IMTBReflector empty = (IMTBReflector)reflectors.GetElement(1);
			Assert.Equal(0, empty.GetWavelengthAreaCount());
			// An index beyond the areas gives null, not an exception.
			Assert.Null(empty.GetWavelengthArea(0));
			Assert.Equal("Empty", empty.Name);

			IMTBObjective objective = (IMTBObjective)((IMTBChanger)root.GetComponent("MTBObjectiveChanger")).GetElement(1);
			double magnification, aperture, workingDistance;
			MTBObjectiveImmersionTypes immersion;
			MTBContrastTypes contrast;
			MTBObjectiveFeatures features;
			// GetInformations returns the same values that the separate properties checked next
			// return.
			objective.GetInformations(out magnification, out aperture, out immersion, out contrast, out workingDistance, out features);
			Assert.Equal(new object[] { 100.0, 1.4, MTBObjectiveImmersionTypes.Unknown, MTBContrastTypes.TransmittedUnknown, 0.17, MTBObjectiveFeatures.Nothing },
				new object[] { magnification, aperture, immersion, contrast, workingDistance, features });
			Assert.Equal(new object[] { 100.0, 1.4, 0.17 }, new object[] { objective.Magnification, objective.Aperture, objective.WorkingDistance });
			Assert.Equal("MTBObjective", objective.ElementType);
			// An empty working distance is stored as -1.
			Assert.Equal(-1.0, ((IMTBObjective)((IMTBChanger)root.GetComponent("MTBObjectiveChanger")).GetElement(0)).WorkingDistance);
		}

		[Fact]
		public void ChangerResolvesADisplayNameToTheUniqueNameOfItsElement()
		{
			IMTBRoot root = Start(Filters + Reflectors);
			// "Empty" names both EmptyFilter and EmptyReflector in the resource table.
			Assert.Equal("EmptyReflector", ((IMTBChanger)root.GetComponent("MTBReflectorTurret")).GetUniqueNameFromName("Empty"));
			Assert.Equal("EmptyFilter", ((IMTBChanger)root.GetComponent("MTBFilterChanger")).GetUniqueNameFromName("Empty"));
		}

		[Fact]
		public void AmbiguousOrUnknownNamesComeBackAsCandidates()
		{
			// The objective changer has no element of that display name, so the matching unique
			// names from the resource table come back joined by ';'.
			IMTBChanger objectives = (IMTBChanger)Start(Objectives).GetComponent("MTBObjectiveChanger");
			Assert.Equal("EmptyFilter;EmptyReflector", objectives.GetUniqueNameFromName("Empty"));
			// A name that matches nothing is returned unchanged.
			Assert.Equal("Plan 10x", objectives.GetUniqueNameFromName("Plan 10x"));
		}

		[Fact]
		public void ChangedElementInAReconfigurationRaisesTheElementEventsOnTheLiveChanger()
		{
			IMTBChanger filters = (IMTBChanger)Start(Filters).GetComponent("MTBFilterChanger");
			ManualResetEvent changed = new ManualResetEvent(false), finished = new ManualResetEvent(false);
			filters.MTBElementConfigurationChangedEvent += delegate { changed.Set(); };
			filters.MTBElementConfigurationFinishedEvent += delegate { finished.Set(); };

			IMTBConfiguration configuration = m_Center.GetConfiguration(m_ID);
			// Only the blue filter's Transmission changes, from 0.85 to 0.5, before ConfigChanged
			// makes the server reread the configuration.
			configuration.WriteConfiguration(configuration.ReadConfiguration().Replace("<Transmission>0.85<", "<Transmission>0.5<"));
			configuration.ConfigChanged();

			// The events arrive asynchronously, hence the waits.
			Assert.True(changed.WaitOne(5000) && finished.WaitOne(5000));
			// The live changer holds the new elements.
			Assert.Equal(0.5, ((IMTBFilter)filters.GetElement(0)).Transmission);
		}

		[Theory]
		[InlineData("Emission", "")]
		[InlineData("Dichroic", "")]
		[InlineData("FSet09", "<ShortName1>09</ShortName1><LongName>BP 450-490</LongName><Features>1</Features>")]
		[InlineData("EmptyReflector", "<Area><ExcitationLow>1</ExcitationLow><ExcitationHigh>2</ExcitationHigh><Beamsplitter>3</Beamsplitter><EmissionLow>4</EmissionLow><EmissionHigh>5</EmissionHigh></Area>")]
		[InlineData("Only", "<Transmission>0.5</Transmission>")]
		public void ElementThatLosesOrGainsItsValuesInAReconfigurationIsChanged(string name, string values)
		{
			string changers = Filters + Reflectors + Sparse;
			IMTBRoot root = Start(changers);
			ManualResetEvent changed = new ManualResetEvent(false);
			// Every changer is watched, because the changed element can belong to any of them.
			foreach (string changer in new[] { "MTBFilterChanger", "MTBReflectorTurret", "MTBSparseChanger" })
				((IMTBChanger)root.GetComponent(changer)).MTBElementConfigurationChangedEvent += delegate { changed.Set(); };

			// start is the index just after the '>' of the named element's opening tag. The
			// element's content up to its "</Element>" is swapped for values, which either removes
			// areas, names or values or adds them.
			int start = changers.IndexOf('>', changers.IndexOf("<Element Name='" + name + "'")) + 1;
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(changers.Substring(0, start) + values + changers.Substring(changers.IndexOf("</Element>", start))));
			// The configuration is reread from the file just written, without going through
			// WriteConfiguration.
			m_Center.GetConfiguration(m_ID).ConfigChanged();
			Assert.True(changed.WaitOne(5000));
		}

		[Fact]
		public void ElementIsInstalledIntoAnEmptySlot()
		{
			// The cast to MTBCtrlChanger gives access to the element methods that IMTBChanger does
			// not offer.
			MTBCtrlChanger sparse = (MTBCtrlChanger)Start(Sparse).GetComponent("MTBSparseChanger");
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Element(1, "Second", "Filter", "<Transmission>0.3</Transmission>"));
			// The element is built for slot 1, which was empty, and installed there.
			sparse.OnElementChanged(sparse.CreateElementFromXML(1, doc.DocumentElement), false);
			Assert.Equal(0.3, ((IMTBFilter)sparse.GetElement(1)).Transmission);
		}

		[Fact]
		public void UnchangedElementsInAReconfigurationRaiseNoElementEvents()
		{
			IMTBChanger filters = (IMTBChanger)Start(Filters + Reflectors + Sparse).GetComponent("MTBFilterChanger");
			IMTBChangerElement before = filters.GetElement(0);
			ManualResetEvent changed = new ManualResetEvent(false);
			filters.MTBElementConfigurationChangedEvent += delegate { changed.Set(); };

			// The reconfiguration rereads an unchanged file.
			m_Center.GetConfiguration(m_ID).ConfigChanged();

			Assert.False(changed.WaitOne(1000));
			// The element object itself is kept, not replaced by an equal one.
			Assert.Same(before, filters.GetElement(0));
		}

		[Theory]
		[InlineData("Filter", "Transmission", "Filter \"Blue\"")]
		[InlineData("BeamSplitter", "SplittingRatioSuccessor1", "BeamSplitter \"Split\"")]
		[InlineData("ColorBeamSplitter", "Successor2", "ColorBeamSplitter \"ColorSplit\"")]
		[InlineData("Mirror", "Successor", "Mirror \"Mirror\"")]
		[InlineData("FrontLens", "SwungIn", "FrontLens \"Lens\"")]
		[InlineData("RLTLSwitchState", "State", "RLTLSwitch \"Switch\"")]
		[InlineData("ComponentID", "ComponentID", "ComponentID \"Id\"")]
		[InlineData("ObservationMode", "ObservationMode", "ObservationMode \"Mode\"")]
		[InlineData("OnOffSwitchState", "State", "OnOffSwitch \"OnOff\"")]
		[InlineData("EmissionFilter", "EmissionHigh", "EmissionFilter \"Emission\"")]
		[InlineData("DichroicBeamSplitter", "Beamsplitter", "DichroicBeamSplitter \"Dichroic\"")]
		[InlineData("Aperture", "Diameter", "Aperture \"Pinhole\"")]
		[InlineData("Reflector", "ExcitationLow", "Reflector \"09 HE BP 450-490\"")]
		[InlineData("Objective", "Aperture", "Objective \"Objective0\"")]
		public void ElementWithoutAMandatoryValueIsAConfigurationErrorNamingIt(string klass, string value, string naming)
		{
			// The text is split at each "</Element>", and the first piece that holds the class
			// attribute is picked. The closing quote stops "Filter" from matching
			// "EmissionFilter", and the closing tag is added back.
			string element = Array.Find((Filters + Reflectors + Objectives).Split(new[] { "</Element>" }, StringSplitOptions.None),
				x => x.Contains("Class='MTBCtrl" + klass + "'")) + "</Element>";
			// A piece can start with changer markup before the element, so it is cut at the last
			// "<Element ".
			element = element.Substring(element.LastIndexOf("<Element "));
			// The mandatory value is removed; for Reflector, ExcitationLow is removed from inside
			// its Area.
			string broken = System.Text.RegularExpressions.Regex.Replace(element, "<" + value + ">[^<]*</" + value + ">", "");
			Assert.NotEqual(element, broken);
			// The one-position changer has only slot 0, so the element's Position, read by
			// Between, is rewritten to 0 (for Mirror, '3' becomes '0').
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(Changer("MTBChanger", 1, broken.Replace("Position='" + Between(element, "Position='", "'"), "Position='0"))));

			MTBCtrlRoot root = null;
			// The model is built directly so that the init failure surfaces as an exception.
			MTBException e = Assert.Throws<MTBException>(() => new MTBConfiguration(new MTBClientManager()).InitMTB(ref root));
			Exception inner = e;
			// The exception chain is walked until a message names the element, such as "Reflector
			// \"09 HE BP 450-490\"" with its composed display name.
			while (inner.InnerException != null && !inner.Message.Contains(naming))
				inner = inner.InnerException;
			Assert.Contains(naming, inner.Message);
			// A missing reflector value yields ConfigInvalid, while every other class yields
			// ConfigFileInitFailed.
			Assert.Equal(klass == "Reflector" ? (int)MTBExceptionCode.ConfigInvalid : (int)MTBExceptionCode.ConfigFileInitFailed, ((MTBException)inner).ErrorCode);
		}

		/// <summary>
		/// Returns the text between the first start and the next end after it;
		/// Between("Position='3'", "Position='", "'") gives "3".
		/// </summary>
		private static string Between(string s, string start, string end)
		{
			int i = s.IndexOf(start) + start.Length;
			return s.Substring(i, s.IndexOf(end, i) - i);
		}
	}
}
