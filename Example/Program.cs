using System;
using System.Windows.Forms;
using VSaber;

namespace Example
{
	static class Program
	{
		/// <summary>
		/// A form with a viewer that fills it: a left drag carves, a right drag turns the view.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Form form = new Form();
			form.Text = "Viewer";
			ImpViewer.Viewer viewer = new ImpViewer.Viewer();
			viewer.Dock = DockStyle.Fill;
			viewer.ViewedVolume.SaberState.Mode = SaberMode.SaberCut;
			form.Controls.Add(viewer);
			Application.Run(form);
		}
	}
}
