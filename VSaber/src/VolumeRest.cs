/*
 * Volume holds two native blocks from Module, a voxel store and a saber linked to it, and
 * VolumeViewer drives them. Mouse strokes carve through the saber, and OnPaint draws the voxels
 * into a locked bitmap. SetView runs before each carve or draw, so the native view matches the
 * current rotation and control size.
 */
namespace VSaber
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Windows.Forms;

	public partial class Volume
	{
		/// <summary>
		/// A new volume is a full 64 x 64 x 64 block; its saber does nothing and is 4 voxels wide.
		/// </summary>
		public unsafe Volume()
		{
			voxume = (Voxume *)Module.Alloc((uint)sizeof(Voxume));
			saber = (Saber *)Module.Alloc((uint)sizeof(Saber));
			// Linking the saber to the voxel store makes Fill and Carve through the saber act on
			// this volume.
			saber->Volume = voxume;
			saber->Width = 4;
			saber->Color = Module.Blue;
			Size = new VolumeSize(64, 64, 64);
		}

		public unsafe void New_Full()
		{
			Module.Fill(saber, Module.Plain);
		}

		public unsafe void New_Empty()
		{
			Module.Fill(saber, 0);
		}
	};

	public partial class VolumeViewer
	{
		private Point saberStart;

		public VolumeViewer()
		{
			InitViewer(new Volume());
		}

		private unsafe Saber *SetView()
		{
			Module.SetView(voxer, volume.RawVoxume(), RotX, RotY, Width, Height);
			return volume.RawSaber();
		}

		/// <summary>
		/// A press keeps the volume for PopState; the saber covers the stretch from LastMouse.
		/// </summary>
		protected unsafe void UseGSaber(int mx, int my, bool move)
		{
			Saber *s = SetView();
			// A press records the start point and keeps the volume for PopState. A stopped line
			// carves nothing while dragging; SaberUp cuts it from saberStart to LastMouse.
			if (!move)
			{
				saberStart = LastMouse;
				Module.Keep(s);
			}
			if (s->Mode != (int)SaberMode.StoppedLine)
				Module.Carve(s, voxer, LastMouse.X, LastMouse.Y, mx, my, (SaberMode)s->Mode);
		}

		protected unsafe void SaberUp(bool iscut)
		{
			Saber *s = SetView();
			if (iscut && s->Mode == (int)SaberMode.StoppedLine)
				Module.Carve(s, voxer, saberStart.X, saberStart.Y, LastMouse.X, LastMouse.Y, SaberMode.SaberCut);
		}

		protected override unsafe void OnPaint(PaintEventArgs e)
		{
			if (Width < 1 || Height < 1)
				return;
			// The bitmap only grows to the largest size seen, so going from 100 x 100 to 150 x 80
			// gives a 150 x 100 bitmap, and later shrinks reuse it.
			if (backBitmap == null || Width > maxScrSize.Width || Height > maxScrSize.Height)
			{
				maxScrSize = new Size(Math.Max(Width, maxScrSize.Width), Math.Max(Height, maxScrSize.Height));
				backBitmap = new Bitmap(maxScrSize.Width, maxScrSize.Height, PixelFormat.Format32bppRgb);
				if (backBuffer == null)
					backBuffer = (MyBitmap *)Module.Alloc((uint)sizeof(MyBitmap));
			}
			SetView();
			backData = backBitmap.LockBits(new Rectangle(Point.Empty, maxScrSize), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
			backBuffer->Bits = (uint *)backData.Scan0;
			// Stride is given in bytes, so dividing by 4 gives pixels per row for 32-bit pixels;
			// Width and Height keep drawing to the visible part.
			backBuffer->Stride = backData.Stride / 4;
			backBuffer->Width = Width;
			backBuffer->Height = Height;
			Module.Draw(voxer, backBuffer, volume.RawVoxume());
			backBitmap.UnlockBits(backData);
			e.Graphics.DrawImage(backBitmap, 0, 0);
		}
	};
};
