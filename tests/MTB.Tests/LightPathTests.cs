/*
 * Builds an observation path in the dummy device, in which an object is followed by a 1.25x tube
 * lens port with an eyepiece, a camera adapter and a digiport behind it, and checks the totals
 * each port derives from the ports in front of it. One test reads the static totals. Another feeds
 * magnification parameters into the tube lens and then removes it, each time waiting for four
 * events on a semaphore before checking the values they carried. The last test rewrites the
 * configuration text and waits for the live camera adapter to announce its new ID.
 */
using System;
using System.Threading;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.ClientLayer;
using ZENLELIO.MTB.MicControl;

namespace MTB.Tests
{
	/// <summary>
	/// The ports of the observation path behind the object: magnifications multiply along it.
	/// </summary>
	public class LightPathTests : IDisposable
	{
		private readonly MTBConnectionCenter m_Center;
		/// <summary>
		/// The session ID from Start, needed to fetch the configuration for rewriting.
		/// </summary>
		private readonly string m_ID;
		private readonly IMTBRoot m_Root;

		/// <summary>
		/// Object, a tube lens port (1.25x) behind it, and eyepiece, camera adapter and digiport
		/// behind the tube lens.
		/// </summary>
		public LightPathTests()
		{
			TestConfiguration.WriteDevices(TestConfiguration.DummyDevice(
				"<Component Name='MTBObject' Class='MTBCtrlObject' MTBId='MTBObject'/>" +
				Port("MTBTubeLens", "MagnificationPort", "MTBObject", "<Magnification>1.25</Magnification>") +
				Port("MTBEyepiece", "Eyepiece", "MTBTubeLens", "<Magnification>10</Magnification><FieldOfView>23</FieldOfView>") +
				Port("MTBCameraAdapter", "CameraAdapter", "MTBTubeLens", "<Magnification>0.5</Magnification><Camera><CameraId>Cam1</CameraId></Camera>") +
				Port("MTBDigiport", "Digiport", "MTBTubeLens", "<FocalLength>60</FocalLength>")));
			m_Center = new MTBConnectionCenter();
			m_Root = TestConfiguration.Start(m_Center, out m_ID);
		}

		private static string Port(string name, string klass, string predecessor, string values)
		{
			// ObsPredec names the component in front of this port; klass gets the MTBCtrl prefix
			// to form the class name, and values is inserted as given.
			return "<Component Name='" + name + "' Class='MTBCtrl" + klass + "' MTBId='" + name + "'><ObsPredec>" + predecessor + "</ObsPredec>" + values + "</Component>";
		}

		public void Dispose()
		{
			m_Center.Dispose();
		}

		[Fact]
		public void PortsReportTheTotalsOfThePathThatStartsAtTheObject()
		{
			Assert.Equal(1.25, ((IMTBMagnificationPort)m_Root.GetComponent("MTBTubeLens")).TotalMagnification);
			IMTBEyepiece eyepiece = (IMTBEyepiece)m_Root.GetComponent("MTBEyepiece");
			// The tube lens 1.25 times the eyepiece 10 gives 12.5.
			Assert.Equal(12.5, eyepiece.TotalMagnification);
			// The field of the eyepiece in the object: field of view over the magnification in front
			// of the eyepiece. No aperture is known at the object, so no depth of field.
			Assert.Equal(23 / 1.25, eyepiece.TotalFieldOfView, 9);
			Assert.Equal(0.0, eyepiece.DepthOfField);
			IMTBCameraAdapter camera = (IMTBCameraAdapter)m_Root.GetComponent("MTBCameraAdapter");
			// 1.25 × 0.5 = 0.625 behind the tube lens.
			Assert.Equal(0.625, camera.TotalMagnification);
			Assert.Equal("Cam1", camera.CameraID);
			IMTBDigiport digiport = (IMTBDigiport)m_Root.GetComponent("MTBDigiport");
			Assert.Equal(60.0, digiport.FocalLength);
			// The digiport has no Magnification element, so its total stays at the 1.25 of the
			// tube lens in front of it. Without a Camera element its CameraID reads empty.
			Assert.Equal(1.25, digiport.TotalMagnification);
			Assert.Equal(string.Empty, digiport.CameraID);
			// The three ports behind the tube lens are all reported in the light.
			Assert.Equal(new[] { true, true, true }, m_Root.GetComponent("MTBTubeLens").ObservationPathNode.SuccessorIsInLight);
		}

		[Fact]
		public void ChangesAlongThePathAndTheRemovalOfAComponentReachThePortsBehindIt()
		{
			IMTBEyepiece eyepiece = (IMTBEyepiece)m_Root.GetComponent("MTBEyepiece");
			IMTBCameraAdapter camera = (IMTBCameraAdapter)m_Root.GetComponent("MTBCameraAdapter");
			// depth starts at -1 so that an event delivering 0 can be told apart from no event.
			double total = 0, field = 0, depth = -1, cameraTotal = 0;
			// Each of the four handlers releases the semaphore once; waiting four times makes sure
			// all events have arrived, and a missing one fails after 5 s.
			SemaphoreSlim fired = new SemaphoreSlim(0);
			eyepiece.MTBTotalMagnificationChangedEvent += delegate(double value) { total = value; fired.Release(); };
			eyepiece.MTBTotalFieldOfViewChangedEvent += delegate(double value) { field = value; fired.Release(); };
			eyepiece.MTBDepthOfFieldChangedEvent += delegate(double value) { depth = value; fired.Release(); };
			camera.MTBTotalMagnificationChangedEvent += delegate(double value) { cameraTotal = value; fired.Release(); };

			// As a 20x objective with aperture 0.5 in front of the tube lens would pass it on.
			MTBCtrlComponent tubeLens = (MTBCtrlComponent)m_Root.GetComponent("MTBTubeLens");
			tubeLens.UpdateTotalMagnification(new MagnificationParameters(20, 0.5, 20, 1, null));
			for (int i = 0; i < 4; i++)
				Assert.True(fired.Wait(5000));
			// The eyepiece total is 20 × 1.25 × 10 = 250. Its field is 23 divided by the 20 × 1.25
			// = 25 in front of it. The camera total is 20 × 1.25 × 0.5 = 12.5.
			Assert.Equal(new[] { 250.0, 23 / 25.0, 12.5 }, new[] { total, field, cameraTotal });
			// 1000 / (7 * aperture * total) + 0.546 / (2 * aperture^2)
			Assert.Equal(1000 / (7 * 0.5 * 250) + 0.546 / (2 * 0.5 * 0.5), depth, 9);
			Assert.Equal(depth, eyepiece.DepthOfField);

			// Without the tube lens the ports behind it get what the object passes on.
			tubeLens.RemoveLightPathNode();
			for (int i = 0; i < 4; i++)
				Assert.True(fired.Wait(5000));
			// With the tube lens gone, the eyepiece total is its own 10 and its field is the full
			// 23. Depth falls to 0 because no aperture is known, and the camera total is its own
			// 0.5.
			Assert.Equal(new[] { 10.0, 23.0, 0.0, 0.5 }, new[] { total, field, depth, cameraTotal });
			Assert.Equal(new[] { 10.0, 0.5 }, new[] { eyepiece.TotalMagnification, camera.TotalMagnification });
			Assert.Same(m_Root.GetComponent("MTBObject"), eyepiece.ObservationPathNode.Predecessor);
			IMTBLightPathNode objectNode = m_Root.GetComponent("MTBObject").ObservationPathNode;
			// The three ports that were behind the tube lens now hang directly on the object.
			Assert.Equal(3, objectNode.Successors.Length);
			Assert.Equal(new[] { true, true, true }, objectNode.SuccessorIsInLight);
		}

		[Fact]
		public void NewCameraIdInAReconfigurationIsAnnouncedByTheLiveAdapter()
		{
			IMTBCameraAdapter camera = (IMTBCameraAdapter)m_Root.GetComponent("MTBCameraAdapter");
			string announced = null;
			// The reset event lets the test wait for the change notification, which arrives on
			// another thread.
			ManualResetEvent fired = new ManualResetEvent(false);
			camera.MTBCameraIDChangedEvent += delegate(string id) { announced = id; fired.Set(); };

			IMTBConfiguration configuration = m_Center.GetConfiguration(m_ID);
			// The configuration text is rewritten and ConfigChanged triggers the reconfiguration;
			// the handler is attached to the adapter fetched before it.
			configuration.WriteConfiguration(configuration.ReadConfiguration().Replace("Cam1", "Cam2"));
			configuration.ConfigChanged();

			Assert.True(fired.WaitOne(5000));
			Assert.Equal("Cam2", announced);
			Assert.Equal("Cam2", camera.CameraID);
		}
	}
}
