/*
 * Keeps a voxel volume in unmanaged memory and draws, carves, recolours, measures, saves and loads
 * it. SetView fills a Voxer from the turn and the control size. Draw and Carve both place voxels
 * through Project with that Voxer, so a stroke hits the voxels shown where it was drawn. The Voxer
 * must be set again after the volume or the control changes size. A Saber holds at most one
 * snapshot: Keep copies the volume, PopState copies it back once, and Fill and ImportVoxume
 * discard it.
 */
namespace VSaber
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The native volume: its edges, the largest edge in Size, and one colour a voxel (0 is empty),
	/// x fastest.
	/// </summary>
	public unsafe struct Voxume
	{
		public int X, Y, Z, Size;
		public uint *Data;
	};

	/// <summary>
	/// The native saber: its volume, mode, width, colour mode, colour and the copy that PopState puts
	/// back.
	/// </summary>
	public unsafe struct Saber
	{
		public Voxume *Volume;
		public int Mode, Width, ColorMode;
		public uint Color;
		public uint *Undo;
	};

	/// <summary>
	/// The view that the drawing and the saber share: the turn, the scale and the control's centre.
	/// </summary>
	public struct Voxer
	{
		public float CosX, SinX, CosY, SinY, Scale, Diag, CX, CY;
	};

	public unsafe struct MyBitmap
	{
		public uint *Bits;
		/// <summary>
		/// Stride counts uint pixels per row, not bytes, since Draw indexes Bits by py * Stride +
		/// px.
		/// </summary>
		public int Width, Height, Stride;
	};

	public struct MyBmpWrapper
	{
	};

	public struct VBound
	{
	};

	/// <summary>
	/// The native half of the library.
	/// </summary>
	public static unsafe class Module
	{
		/// <summary>
		/// Background is the colour Draw clears to; Tag is the first header word that ExportVoxume
		/// writes and ImportVoxume requires.
		/// </summary>
		public const uint Plain = 0xC0C0C0, Blue = 0x3050E0, Background = 0x202020, Tag = 0x31425356;

		public static double ImageSaber_HeightMapFront, ImageSaber_HeightMapBack, ImageSaber_TransparentError;
		public static bool ImageSaber_WrapPaint;

		public static void *Alloc(uint size)
		{
			// AllocHGlobal does not clear memory, so the loop zeroes it, and a fresh volume is all
			// empty voxels.
			byte *p = (byte *)Marshal.AllocHGlobal((int)size);
			for (uint i = 0; i != size; ++i)
				p[i] = 0;
			return p;
		}

		public static void Free(void *p)
		{
			Marshal.FreeHGlobal((IntPtr)p);
		}

		static int Count(Voxume *v)
		{
			return v->X * v->Y * v->Z;
		}

		public static void Resize(Voxume *v, int x, int y, int z)
		{
			// The old voxels are discarded, not copied, so every voxel is empty after a resize.
			Free(v->Data);
			v->Data = (uint *)Alloc((uint)(x * y * z * 4));
			v->X = x;
			v->Y = y;
			v->Z = z;
			v->Size = Math.Max(x, Math.Max(y, z));
		}

		public static void Fill(Saber *s, uint color)
		{
			// The snapshot is dropped first, so a fill cannot be undone with PopState.
			Drop(s);
			for (int i = Count(s->Volume) - 1; i >= 0; --i)
				s->Volume->Data[i] = color;
		}

		public static void ExportVoxume(Voxume *v, sbyte *name)
		{
			int n = Count(v) * 4;
			byte[] b = new byte[16 + n];
			// The header is four 32-bit ints in machine byte order (Tag, X, Y, Z), followed by
			// X*Y*Z colours; a 2x3x4 volume writes 16 + 96 = 112 bytes.
			Buffer.BlockCopy(new int[] { (int)Tag, v->X, v->Y, v->Z }, 0, b, 0, 16);
			Marshal.Copy((IntPtr)v->Data, b, 16, n);
			File.WriteAllBytes(new string(name), b);
		}

		public static bool ImportVoxume(Saber *s, sbyte *name)
		{
			string file = new string(name);
			if (!File.Exists(file))
				return false;
			byte[] b = File.ReadAllBytes(file);
			if (b.Length < 16 || BitConverter.ToUInt32(b, 0) != Tag)
				return false;
			int x = BitConverter.ToInt32(b, 4), y = BitConverter.ToInt32(b, 8), z = BitConverter.ToInt32(b, 12);
			// The length is checked in long arithmetic so that large edges cannot wrap around; the
			// file must hold exactly the header and one 4-byte colour per voxel.
			if (x < 0 || y < 0 || z < 0 || 16 + 4L * x * y * z != b.Length)
				return false;
			Resize(s->Volume, x, y, z);
			// Dropped after resizing because PopState copies the current volume's size from Undo,
			// and Undo was sized for the old volume.
			Drop(s);
			Marshal.Copy(b, 16, (IntPtr)s->Volume->Data, b.Length - 16);
			return true;
		}

		/// <summary>
		/// Two browns in rings three voxels wide around the vertical centre line.
		/// </summary>
		public static uint Wood(Voxume *v, int x, int z)
		{
			double dx = x + 0.5 - v->X / 2.0, dz = z + 0.5 - v->Z / 2.0;
			// The distance from the vertical centre line, divided by 3, picks the ring. For
			// example, voxel (0, 0) of an 8-wide, 8-deep volume lies 3.5 and 3.5 off centre, at
			// distance 4.95, which is ring 1 and so the second brown.
			return ((int)(Math.Sqrt(dx * dx + dz * dz) / 3) & 1) == 0 ? 0xA0703Cu : 0x6E4622u;
		}

		public static void MakeWooden(Voxume *v)
		{
			for (int i = Count(v) - 1; i >= 0; --i)
				if (v->Data[i] != 0)
					v->Data[i] = Wood(v, i % v->X, i / v->X / v->Y);
		}

		static bool Filled(Voxume *v, int x, int y, int z)
		{
			// Out-of-range positions count as empty, so voxels on the volume's faces always count
			// as edge.
			return x >= 0 && y >= 0 && z >= 0 && x < v->X && y < v->Y && z < v->Z && v->Data[(z * v->Y + y) * v->X + x] != 0;
		}

		static double Ratio(Voxume *v, bool edge)
		{
			// Gives the percentage of all voxels that are filled, or, when edge is set, filled
			// with at least one empty or outside face neighbour; a volume with no voxels gives NaN
			// from 0 / 0.
			int n = Count(v), count = 0;
			for (int i = 0; i < n; ++i)
			{
				int x = i % v->X, y = i / v->X % v->Y, z = i / v->X / v->Y;
				if (v->Data[i] != 0 && (!edge || !Filled(v, x - 1, y, z) || !Filled(v, x + 1, y, z) || !Filled(v, x, y - 1, z)
					|| !Filled(v, x, y + 1, z) || !Filled(v, x, y, z - 1) || !Filled(v, x, y, z + 1)))
					++count;
			}
			return 100.0 * count / n;
		}

		public static double RatioFilled(Saber *s)
		{
			return Ratio(s->Volume, false);
		}

		public static double RatioEdge(Saber *s)
		{
			return Ratio(s->Volume, true);
		}

		static void Drop(Saber *s)
		{
			Free(s->Undo);
			s->Undo = null;
		}

		public static void Keep(Saber *s)
		{
			Drop(s);
			uint n = (uint)Count(s->Volume) * 4;
			s->Undo = (uint *)Alloc(n);
			Buffer.MemoryCopy(s->Volume->Data, s->Undo, n, n);
		}

		public static void PopState(Saber *s)
		{
			// Without a snapshot nothing happens, and a restore drops the snapshot, so only one
			// step can be undone.
			if (s->Undo == null)
				return;
			uint n = (uint)Count(s->Volume) * 4;
			Buffer.MemoryCopy(s->Undo, s->Volume->Data, n, n);
			Drop(s);
		}

		/// <summary>
		/// Turns by rotY degrees about the vertical axis, then rotX about the horizontal one, and
		/// scales so that the turned volume fits the control.
		/// </summary>
		public static void SetView(Voxer *w, Voxume *v, float rotX, float rotY, int width, int height)
		{
			w->CosX = (float)Math.Cos(rotX * Math.PI / 180);
			w->SinX = (float)Math.Sin(rotX * Math.PI / 180);
			w->CosY = (float)Math.Cos(rotY * Math.PI / 180);
			w->SinY = (float)Math.Sin(rotY * Math.PI / 180);
			w->Diag = (float)Math.Sqrt((double)v->X * v->X + (double)v->Y * v->Y + (double)v->Z * v->Z);
			// Diag is the volume's diagonal, the widest the volume can appear at any turn, so it
			// always fits. A 10-cube in a 400 by 300 control gives Diag 17.32 and Scale about 17.3
			// pixels per voxel.
			w->Scale = Math.Min(width, height) / w->Diag;
			w->CX = width / 2f;
			w->CY = height / 2f;
		}

		/// <summary>
		/// Gives where voxel i's centre is drawn, and returns its depth (smaller is nearer).
		/// </summary>
		static float Project(Voxer *w, Voxume *v, int i, out float sx, out float sy)
		{
			float x = i % v->X + 0.5f - v->X / 2f, y = i / v->X % v->Y + 0.5f - v->Y / 2f, z = i / v->X / v->Y + 0.5f - v->Z / 2f;
			// Coordinates are centred on the volume first. This line turns them about y, the next
			// lines turn them about x, and screen y is negated because pixel rows grow downward.
			float x1 = x * w->CosY - z * w->SinY, z1 = x * w->SinY + z * w->CosY;
			sx = w->CX + x1 * w->Scale;
			sy = w->CY - (y * w->CosX - z1 * w->SinX) * w->Scale;
			return y * w->SinX + z1 * w->CosX;
		}

		public static void Draw(Voxer *w, MyBitmap *b, Voxume *v)
		{
			float[] depth = new float[b->Width * b->Height];
			for (int p = 0; p < depth.Length; ++p)
			{
				depth[p] = float.MaxValue;
				b->Bits[p / b->Width * b->Stride + p % b->Width] = Background;
			}
			// Each voxel is a square about Scale pixels wide and at least one pixel. It is kept
			// only where it is nearer than what the pixel already holds.
			float half = Math.Max(w->Scale / 2, 0.5f);
			for (int i = Count(v) - 1; i >= 0; --i)
			{
				if (v->Data[i] == 0)
					continue;
				// Depth lies within half the diagonal either way, so shade runs from 1.0 at the
				// nearest to 0.5 at the farthest. Each of the low three bytes is scaled, and the
				// top byte stays zero.
				float sx, sy, d = Project(w, v, i, out sx, out sy), shade = 0.75f - 0.5f * d / w->Diag;
				uint color = 0;
				for (int k = 0; k < 24; k += 8)
					color |= (uint)((v->Data[i] >> k & 255) * shade) << k;
				for (int py = Math.Max(0, (int)(sy - half)); py <= Math.Min(b->Height - 1, (int)(sy + half)); ++py)
					for (int px = Math.Max(0, (int)(sx - half)); px <= Math.Min(b->Width - 1, (int)(sx + half)); ++px)
						if (d < depth[py * b->Width + px])
						{
							depth[py * b->Width + px] = d;
							b->Bits[py * b->Stride + px] = color;
						}
			}
		}

		/// <summary>
		/// Applies the saber in the given mode to the voxels drawn within half its width of the
		/// stretch from (x0, y0) to (x1, y1).
		/// </summary>
		public static void Carve(Saber *s, Voxer *w, float x0, float y0, float x1, float y1, SaberMode mode)
		{
			// Carve takes no snapshot, so PopState undoes it only if Keep ran beforehand.
			Voxume *v = s->Volume;
			int n = Count(v);
			// r is half the saber width in pixels; near becomes the depth of the closest filled
			// voxel under the stroke.
			float r = s->Width * w->Scale / 2, near = float.MaxValue, dx = x1 - x0, dy = y1 - y0, len = dx * dx + dy * dy;
			float[] depth = new float[n];
			for (int i = 0; i < n; ++i)
			{
				float sx, sy;
				depth[i] = Project(w, v, i, out sx, out sy);
				// t is the clamped position of the nearest point on the stroke; a zero-length
				// stroke is treated as its start point.
				float t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((sx - x0) * dx + (sy - y0) * dy) / len));
				float ex = x0 + t * dx - sx, ey = y0 + t * dy - sy;
				if (ex * ex + ey * ey > r * r)
					depth[i] = float.NaN;
				else if (v->Data[i] != 0)
					near = Math.Min(near, depth[i]);
			}
			for (int i = 0; i < n; ++i)
			{
				float d = depth[i];
				if (float.IsNaN(d))
					continue;
				// Depth is in voxel units, so front means within one layer of the nearest filled
				// voxel. SaberCut and SaberPut act through the whole depth, Solder adds only the
				// empty layer just in front, and Nothing and StoppedLine change nothing. With no
				// filled voxel under the stroke, near stays at MaxValue, and only SaberCut and
				// SaberPut change anything.
				bool filled = v->Data[i] != 0, front = d < near + 1;
				if (mode == SaberMode.SaberCut || mode == SaberMode.EtchCut && filled && front)
					v->Data[i] = 0;
				else if (mode == SaberMode.SaberPut && !filled || mode == SaberMode.Solder && !filled && d >= near - 1 && d < near
					|| mode == SaberMode.Paint && filled && front)
					v->Data[i] = s->ColorMode == (int)SaberColorMode.CurrentColor ? s->Color
						: s->ColorMode == (int)SaberColorMode.Colorless ? Plain : Wood(v, i % v->X, i / v->X / v->Y);
			}
		}
	};
};
