/*
 * Tests the Volume and viewer through public calls and through a viewer subclass that feeds its
 * own mouse and paint handlers. TestViewer starts as a full 10 x 10 x 10 volume in a 100 x 100
 * control. Stroke drags 12 pixels right from the centre, and Pixel renders one frame offscreen and
 * samples it. The checks cover defaults, fill statistics, file round trips, colouring, view
 * turning, the carving modes and undo through PopState.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using VSaber;
using Xunit;

public class ViewerTests
{
	/// <summary>
	/// A 100 x 100 viewer on a full 10 x 10 x 10 volume, driven through its own mouse handlers.
	/// </summary>
	class TestViewer : ImpViewer.Viewer
	{
		public TestViewer()
		{
			// Setting VolumeSize gives an empty cube, so New_Full is needed to start from a full
			// volume.
			Size = new Size(100, 100);
			VolumeSize = 10;
			ViewedVolume.New_Full();
		}

		public void Stroke(MouseButtons button, SaberMode mode)
		{
			// A press, a 12 pixel move to the right and a release make one stroke in the given
			// mode.
			ViewedVolume.SaberState.Mode = mode;
			Capture = true;
			OnMouseDown(new MouseEventArgs(button, 1, 50, 50, 0));
			OnMouseMove(new MouseEventArgs(button, 1, 62, 50, 0));
			OnMouseUp(new MouseEventArgs(button, 1, 62, 50, 0));
		}

		public Color Pixel(int x, int y)
		{
			using (Bitmap bitmap = new Bitmap(100, 100))
			{
				// The frame is drawn into an offscreen bitmap, so no window has to be shown.
				OnPaint(new PaintEventArgs(Graphics.FromImage(bitmap), ClientRectangle));
				return bitmap.GetPixel(x, y);
			}
		}
	}

	[Fact]
	public void NewVolumeIsFullWithIdleSaber()
	{
		Volume volume = new Volume();
		Assert.Equal(64, volume.Size.Y);
		Assert.Equal(100, volume.Stats.PercentFilled);
		Assert.Equal(SaberMode.Nothing, volume.SaberState.Mode);
		Assert.Equal(4, volume.SaberState.Width);
	}

	[Fact]
	public void VolumeSizeGivesEmptyCube()
	{
		TestViewer viewer = new TestViewer();
		viewer.VolumeSize = 7;
		Assert.Equal(7, viewer.VolumeSize);
		Assert.Equal(7, viewer.ViewedVolume.Size.Z);
		Assert.Equal(0, viewer.ViewedVolume.Stats.PercentFilled);
	}

	[Fact]
	public void FullAndEmptyStats()
	{
		Volume volume = new Volume();
		volume.Size = new VolumeSize(10, 10, 10);
		Assert.Equal(100, volume.Stats.PercentFilled);
		// 48.8 matches the outer shell of the 10-cube, 1000 - 8 x 8 x 8 = 488 voxels of 1000, and
		// an empty volume has no edge.
		Assert.Equal(48.8, volume.Stats.PercentEdge, 9);
		volume.New_Empty();
		Assert.Equal(0, volume.Stats.PercentFilled);
		Assert.Equal(0, volume.Stats.PercentEdge);
	}

	[Fact]
	public void SaveAndLoad()
	{
		string empty = Path.GetTempFileName(), full = Path.GetTempFileName();
		// A viewer's VolumeSize gives an empty 6-cube, while a Volume's Size gives a full 3 x 4 x
		// 5 block, so each load must replace both size and contents.
		new TestViewer { VolumeSize = 6 }.SaveAsVSB(empty);
		Volume volume = new Volume();
		volume.Size = new VolumeSize(3, 4, 5);
		volume.SaveFile(full);
		Assert.True(volume.LoadFile(empty));
		Assert.Equal(6, volume.Size.X);
		Assert.Equal(0, volume.Stats.PercentFilled);
		Assert.True(volume.LoadFile(full));
		Assert.Equal(5, volume.Size.Z);
		Assert.Equal(100, volume.Stats.PercentFilled);
	}

	[Fact]
	public void LoadRejectsMissingAndForeignFiles()
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, "not a volume, just text");
		Volume volume = new Volume();
		Assert.False(volume.LoadFile(file + ".missing"));
		Assert.False(volume.LoadFile(file));
		// Both failed loads return false and leave the default full 64-cube as it was.
		Assert.Equal(64, volume.Size.X);
		Assert.Equal(100, volume.Stats.PercentFilled);
	}

	[Fact]
	public unsafe void WoodColoursFilledVoxelsOnly()
	{
		TestViewer viewer = new TestViewer { VolumeSize = 10 };
		viewer.SetColor_Wood();
		Assert.Equal(0, viewer.ViewedVolume.Stats.PercentFilled);
		viewer.ViewedVolume.New_Full();
		viewer.ViewedVolume.Ops.MakeWooden();
		HashSet<uint> colours = new HashSet<uint>();
		// The 1000 raw voxel words of the 10-cube hold exactly two values, neither 0 (empty) nor
		// the plain colour.
		for (int i = 0; i < 1000; ++i)
			colours.Add(viewer.ViewedVolume.RawVoxume()->Data[i]);
		Assert.Equal(2, colours.Count);
		Assert.DoesNotContain(0u, colours);
		Assert.DoesNotContain(Module.Plain, colours);
	}

	[Fact]
	public void PaintsAndTurnsWithoutCarving()
	{
		TestViewer viewer = new TestViewer();
		Color middle = viewer.Pixel(50, 50);
		// The corner shows the dark background and the centre a light grey volume; a right drag
		// changes the centre pixel but carves nothing.
		Assert.Equal(Color.FromArgb(32, 32, 32), viewer.Pixel(0, 0));
		Assert.True(middle.R == middle.B && middle.R > 128);
		viewer.Stroke(MouseButtons.Right, SaberMode.SaberCut);
		Assert.NotEqual(middle, viewer.Pixel(50, 50));
		Assert.Equal(100, viewer.ViewedVolume.Stats.PercentFilled);
	}

	/// <summary>
	/// A stopped line cuts on release like SaberCut, so both reach 80 percent.
	/// </summary>
	[Theory]
	[InlineData(true, 80, SaberMode.SaberCut)]
	[InlineData(false, 20, SaberMode.SaberPut)]
	[InlineData(true, 98, SaberMode.EtchCut)]
	[InlineData(true, 99.2, SaberMode.EtchCut, SaberMode.Solder)]
	[InlineData(true, 80, SaberMode.StoppedLine)]
	public void ModesCarveAndPopStateUndoes(bool full, double filled, params SaberMode[] modes)
	{
		TestViewer viewer = new TestViewer();
		if (!full)
			viewer.ViewedVolume.New_Empty();
		// before holds the fill level ahead of the last stroke, because every press keeps a new
		// state; in the etch then solder row it is 98, and solder raises the level to 99.2.
		double before = 0;
		foreach (SaberMode mode in modes)
		{
			before = viewer.ViewedVolume.Stats.PercentFilled;
			viewer.Stroke(MouseButtons.Left, mode);
		}
		Assert.Equal(filled, viewer.ViewedVolume.Stats.PercentFilled, 9);
		viewer.ViewedVolume.SaberState.PopState();
		Assert.Equal(before, viewer.ViewedVolume.Stats.PercentFilled, 9);
	}

	[Fact]
	public void PaintUsesColourMode()
	{
		TestViewer viewer = new TestViewer();
		// The default colour mode paints blue, the other modes repaint the same spot, and painting
		// never changes the fill level.
		viewer.Stroke(MouseButtons.Left, SaberMode.Paint);
		Color blue = viewer.Pixel(50, 50);
		viewer.ViewedVolume.SaberState.ColorMode = SaberColorMode.Wooden;
		viewer.Stroke(MouseButtons.Left, SaberMode.Paint);
		Color wood = viewer.Pixel(50, 50);
		viewer.ViewedVolume.SaberState.ColorMode = SaberColorMode.Colorless;
		viewer.Stroke(MouseButtons.Left, SaberMode.Paint);
		Color plain = viewer.Pixel(50, 50);
		Assert.True(blue.B > blue.R && wood.R > wood.B && plain.R == plain.B);
		Assert.Equal(100, viewer.ViewedVolume.Stats.PercentFilled);
	}
}
