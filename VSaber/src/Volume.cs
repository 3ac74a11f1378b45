/*
 * Wraps a native voxel volume and its saber state, both held as raw pointers, for a Windows Forms
 * editor. Volume keeps the Voxume and Saber pointers and hands out small wrappers (ImageSaber,
 * VolumeStats, MSaberState, VolumeOps) that each copy the Saber pointer and forward calls to
 * Module. VolumeViewer turns mouse input into either saber strokes or view rotation: a press
 * records the start point, moves apply the saber or rotate, and a release ends the stroke, each
 * followed by a conditional repaint. File names are copied into Module-allocated, zero-terminated
 * byte buffers before native import or export.
 */
namespace VSaber
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;

	public class ImageSaber
	{
		unsafe Saber *saber;

		public unsafe ImageSaber(Saber *sbr)
		{
			saber = sbr;
		}

		/// <summary>
		/// These properties read and write Module-level settings directly, not through the stored
		/// saber pointer.
		/// </summary>
		public double HeightMapFront
		{
			get
			{
				return Module.ImageSaber_HeightMapFront;
			}
			set
			{
				Module.ImageSaber_HeightMapFront = value;
			}
		}
		public double HeightMapBack
		{
			get
			{
				return Module.ImageSaber_HeightMapBack;
			}
			set
			{
				Module.ImageSaber_HeightMapBack = value;
			}
		}
		public bool WrapPaint
		{
			get
			{
				return Module.ImageSaber_WrapPaint;
			}
			set
			{
				Module.ImageSaber_WrapPaint = value;
			}
		}
		public double TransparencyMaxError
		{
			get
			{
				return Module.ImageSaber_TransparentError;
			}
			set
			{
				Module.ImageSaber_TransparentError = value;
			}
		}
	};

	public class VolumeOps
	{
		unsafe Saber *saber;

		public unsafe void MakeWooden()
		{
			Module.MakeWooden(saber->Volume);
		}

		public unsafe VolumeOps(Saber *sbr)
		{
			saber = sbr;
		}
	};

	public class VolumeStats
	{
		unsafe Saber *saber;

		/// <summary>
		/// Module computes these on every read from the current saber, so later edits show up in
		/// later reads.
		/// </summary>
		public unsafe double PercentFilled
		{
			get
			{
				return Module.RatioFilled(saber);
			}
		}
		public unsafe double PercentEdge
		{
			get
			{
				return Module.RatioEdge(saber);
			}
		}
		public unsafe VolumeStats(Saber *sbr)
		{
			saber = sbr;
		}
	};

	public class MSaberState
	{
		unsafe Saber *saber;

		/// <summary>
		/// The native field is a plain int, so the casts pass any stored value through unchanged,
		/// including values that no SaberMode member names; a stored 6, for example, reads back as
		/// StoppedLine.
		/// </summary>
		public unsafe SaberMode Mode
		{
			get
			{
				return (SaberMode)saber->Mode;
			}
			set
			{
				saber->Mode = (int)value;
			}
		}
		public unsafe SaberColorMode ColorMode
		{
			get
			{
				return (SaberColorMode)saber->ColorMode;
			}
			set
			{
				saber->ColorMode = (int)value;
			}
		}
		public unsafe int Width
		{
			get
			{
				return saber->Width;
			}
			set
			{
				saber->Width = value;
			}
		}
		public unsafe void PopState()
		{
			Module.PopState(saber);
		}
		public unsafe MSaberState(Saber *sbr)
		{
			saber = sbr;
		}
	};

	/// <summary>
	/// Sequential layout keeps X, Y and Z in declaration order in memory.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct VolumeSize
	{
		public int X, Y, Z;

		public VolumeSize(int x, int y, int z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	};

	public partial class Volume
	{
		unsafe Voxume *voxume = null;
		unsafe Saber *saber = null;

		public unsafe void SaveFile(string filename)
		{
			int i;

			sbyte *buffer;

			int length = filename.Length;
			// One extra byte holds the terminating zero, so a 10-character name takes 11 bytes.
			buffer = (sbyte *)Module.Alloc((uint)(length + 1));

			// Each UTF-16 char is cast to one signed byte, which keeps only its low 8 bits.
			for (i = 0; i != length; ++i)
				buffer[i] = (sbyte)filename[i];

			buffer[length] = 0;

			Module.ExportVoxume(voxume, buffer);

			// The buffer came from Module.Alloc, so it goes back through Module.Free once the
			// export call returns.
			Module.Free(buffer);
		}
		public unsafe bool LoadFile(string filename)
		{
			int i;

			sbyte *buffer;

			int length = filename.Length;
			buffer = (sbyte *)Module.Alloc((uint)(length + 1));

			for (i = 0; i != length; ++i)
				buffer[i] = (sbyte)filename[i];

			buffer[length] = 0;

			// Import goes through the saber rather than the voxume, and the buffer is freed before
			// the result is returned.
			bool ret = Module.ImportVoxume(saber, buffer);
			Module.Free(buffer);

			return ret;
		}
		public unsafe Voxume *RawVoxume()
		{
			return voxume;
		}

		public unsafe Saber *RawSaber()
		{
			return saber;
		}

		/// <summary>
		/// Each getter builds a new wrapper around the same Saber pointer, so all wrappers share
		/// one native state.
		/// </summary>
		public unsafe ImageSaber ImageSaberOps
		{
			get
			{
				return new ImageSaber(saber);
			}
		}
		public unsafe VolumeStats Stats
		{
			get
			{
				return new VolumeStats(saber);
			}
		}
		public unsafe MSaberState SaberState
		{
			get
			{
				return new MSaberState(saber);
			}
		}
		public unsafe VolumeOps Ops
		{
			get
			{
				return new VolumeOps(saber);
			}
		}
		public unsafe VolumeSize Size
		{
			get
			{
				return new VolumeSize(voxume->X, voxume->Y, voxume->Z);
			}
			set
			{
				// The native voxume is resized first, so its new dimensions are already in place
				// when New_Full runs.
				Module.Resize(voxume, value.X, value.Y, value.Z);
				New_Full();
			}
		}
	};

	public enum ImageDirection
	{
		Front,
		Back,
		Top,
		Bottom,
		Left,
		Right
	};

	public class ImageSaberPic
	{
		public unsafe MyBmpWrapper *wrapped;
	};
	
	public partial class VolumeViewer : Control
	{
		protected Volume volume;
		protected unsafe Voxer *voxer = null;

		protected float RotX, RotY;
		protected Point LastMouse;

		protected bool NoEdit, ForceRedraws;
		protected Graphics backGraphics = null;

		unsafe private MyBitmap *backBuffer = null;
		private Bitmap backBitmap = null;
		private Size maxScrSize;
		private System.Drawing.Imaging.BitmapData backData;

		protected void SaberMove(int mx, int my, bool iscut)
		{
			if (iscut)
			{
				UseGSaber(mx, my, true);
			}
			else
			{
				// A drag across the full control width adds 360 degrees, so on a 400-pixel-wide
				// control a 100-pixel move to the right adds 90 to RotY. Horizontal motion turns
				// RotY and vertical motion turns RotX.
				RotY += (float)((mx - LastMouse.X) / (float)Width * 360.0);
				RotX += (float)((my - LastMouse.Y) / (float)Height * 360.0);
			}

			// Storing the point after every move makes the next delta relative to this event
			// rather than to the press.
			LastMouse.X = mx;
			LastMouse.Y = my;
		}

		protected void SaberDown
			(
				int mx,
				int my,
				bool iscut
			)
		{
			// Records the press point so that the first move measures its delta from here.
			LastMouse.X = mx;
			LastMouse.Y = my;
			if (iscut)
			{
				// A press passes false to UseGSaber, while later drags in SaberMove pass true.
				UseGSaber(mx, my, false);
			}
		}

		private unsafe void InitViewer(Volume vol)
		{
			// The Voxer block is sized by sizeof(Voxer) and allocated through Module, not on the
			// managed heap.
			voxer = (Voxer *)Module.Alloc((uint)sizeof(Voxer));
			volume = vol;
			NoEdit = false;
			ForceRedraws = true;
			SetStyle(ControlStyles.UserPaint, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			backBuffer = null;
			backGraphics = null;
			RotX = 0.0f;
			// The view starts turned 180 degrees around Y with no tilt.
			RotY = 180.0f;
		}

		public Volume ViewedVolume
		{
			get
			{
				return volume;
			}
		}

		public bool ForceRedraw
		{
			get
			{
				return ForceRedraws;
			}
			set
			{
				ForceRedraws = value;
			}
		}

		protected override void OnPaintBackground(PaintEventArgs gs)
		{
			// No background painting
		}

		public void Redraw()
		{
			// With ForceRedraw off, the mouse handlers change state without repainting.
			// Invalidate(false) leaves child controls alone.
			if (ForceRedraws)
				Invalidate(false);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (Capture)
			{
				try
				{
					// The left button edits unless NoEdit is set; any other button, or the left
					// button with NoEdit set, rotates the view.
					if (e.Button == MouseButtons.Left && !NoEdit)
					{
						SaberMove(e.X, e.Y, true);
					}
					else
					{
						SaberMove(e.X, e.Y, false);
					}

					Redraw();
				}
				catch (Exception err)
				{
					// Errors go to a message box instead of escaping the event handler.
					MessageBox.Show(err.ToString());
				}
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (Capture)
			{
				try
				{
					if (e.Button == MouseButtons.Left && !NoEdit)
					{
						SaberUp(true);
					}
					else
					{
						SaberUp(false);
					}

					Redraw();

					Capture = true;
				}
				catch (Exception err)
				{
					MessageBox.Show(err.ToString());
				}
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (Capture)
			{
				try
				{
					if (e.Button == MouseButtons.Left && !NoEdit)
					{
						SaberDown(e.X, e.Y, true);
					}
					else
					{
						SaberDown(e.X, e.Y, false);
					}

					Redraw();

					Capture = true;
				}
				catch (Exception err)
				{
					MessageBox.Show(err.ToString());
				}
			}
		}
	};
};
