// Stand-in for the decompiler, an outside program that can't be had here. The Profiler's
// ReflectorModule starts Reflector.exe from its own folder with the member of a stack trace line
// ("View Code..." in the stack trace pane); this one only shows the member it was asked to open,
// and writes it to its standard output.
//
//   Reflector member
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Stubs
{
	public static class Reflector
	{
		[STAThread]
		public static void Main(string[] args)
		{
			string member = string.Join(" ", args);
			Console.WriteLine("Open: " + member);
			Form form = new Form();
			form.Text = "Decompiler (stand-in)";
			form.ClientSize = new Size(480, 80);
			Label label = new Label();
			label.Dock = DockStyle.Fill;
			label.TextAlign = ContentAlignment.MiddleCenter;
			label.Text = "Open: " + member;
			form.Controls.Add(label);
			Application.Run(form);
		}
	}
}
