/*
 * Extends the volume viewer with helpers that work on the viewed volume's raw voxel structure:
 * wood colouring, reading or resetting a cubic size, and exporting to a file.
 */
using VSaber;

namespace ImpViewer
{
	public class Viewer : VolumeViewer		// wrapping class
	{
		protected unsafe Voxume* GVoxume()
		{ return ViewedVolume.RawVoxume(); }

		protected VBound vbound;
		public VBound VBounds {
			get { return vbound; }
		}

		public unsafe void SetColor_Wood()
		{
			Module.MakeWooden(GVoxume());
		}
		
		protected bool viewaspoints;
		public bool ViewAsPoints {
			get { return viewaspoints; }
			set { viewaspoints = value; }
		}
		
		public unsafe int VolumeSize {
			get { return GVoxume()->Size; }
			set {
				// Sets one edge for all three axes and then discards the contents with an empty
				// volume, so 64 gives an empty 64x64x64 cube.
				ViewedVolume.Size = new VSaber.VolumeSize(value, value, value);
				ViewedVolume.New_Empty();
			}
		}

		public unsafe void SaveAsVSB (string filename)
		{
			int len = filename.Length;
			// Copies the name into a zero-terminated native buffer, one byte per character, so
			// characters beyond one byte are truncated.
			sbyte *ptr = (sbyte *) Module.Alloc((uint)(len + 1));
			for (int i = 0;	i != len;	++ i) ptr[i] = (sbyte) filename[i];
			ptr[len] = 0;
			Module.ExportVoxume(GVoxume(), ptr);
			Module.Free(ptr);
		}
	}
}
