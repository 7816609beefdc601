/*
 * Displays the fixed usage text in a read-only, monospaced text box with both scroll bars and word
 * wrap off, so the switch and description columns stay aligned. A single OK button closes the form
 * from a click, Enter or Escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Shows the command line usage: every switch that ProfilerCommandLineOptions reads.
	/// </summary>
	public class HelpForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// This is plain constant text and reads nothing from the switch parser, so a switch that
		/// is added or changed must be described here by hand. Lines end in \r\n because a
		/// multiline TextBox breaks lines only on CRLF, and the descriptions rely on fixed-width
		/// spacing to line up.
		/// </summary>
		private const string UsageText =
			"Usage: Profiler.exe [switches]\r\n" +
			"Switches start with '-' or '/'; only the letter after it counts, in any case.\r\n" +
			"\r\n" +
			"  -h, -?              Show this help.\r\n" +
			"  -l                  Write the trace to \"Profiler <date-time>.log\".\r\n" +
			"  -c                  Console mode: trace without the main window.\r\n" +
			"  -u                  With -c: open the main window after the trace.\r\n" +
			"  -b                  Non-interactive: never wait for a key.\r\n" +
			"  -w                  Allow more than one running Profiler.\r\n" +
			"  -a skip|always      Skip the update check, or check in console mode too.\r\n" +
			"  -v always|yes|no    Restart the local services without asking (yes,\r\n" +
			"                      always) or never (no).\r\n" +
			"  -p <file>           Load the project file.\r\n" +
			"  -i <command>        Send a command to the running Profiler: Start, Stop,\r\n" +
			"                      Shutdown, Wait or ShutdownWait.\r\n" +
			"\r\n" +
			"Console trace (-c):\r\n" +
			"  -t <type>           Trace type: None, Sql, Code, Partial, PartialErrors,\r\n" +
			"                      Both, PerformanceCounters, GC, BothPlusGC,\r\n" +
			"                      PartialPlusGC or PartialErrorsPlusGC.\r\n" +
			"  -x <ms>             SQL duration filter in milliseconds.\r\n" +
			"  -y <ms>             Code duration filter in milliseconds.\r\n" +
			"  -n                  Nested SQL filter.\r\n" +
			"  -s <time>           Start profiling at this time (date and time, or ticks).\r\n" +
			"  -e <duration>       Profile for this long (hh:mm:ss, or ticks).\r\n" +
			"  -0 [path]           Zero-impact mode: the profilers write buffer files.\r\n" +
			"  -1                  Import the zero-impact buffers after the trace.\r\n" +
			"  -f                  Use the fast inserter for imports.\r\n" +
			"  -d <file>           Import a buffer file (may be repeated).\r\n" +
			"  -o                  Disable performance counters.\r\n" +
			"  -g                  Force the local database.\r\n" +
			"\r\n" +
			"Reports (run after a console trace):\r\n" +
			"  -r [file]           Run the Performance Report, saving it to file.\r\n" +
			"  -m [file]           Run the Executive Summary Report, saving it to file.\r\n" +
			"  -z <name> [file]    Run the named report, saving it to file.\r\n" +
			"\r\n" +
			"Presets:\r\n" +
			"  :0                  Console, zero-impact, trace type Partial.\r\n" +
			"  :1                  Console, zero-impact, trace type Both.\r\n" +
			"  :2                  Console, zero-impact, trace type PartialErrors.\r\n" +
			"  :3                  Console, no trace; run the Performance Report and the\r\n" +
			"                      Executive Summary Report.\r\n" +
			"  :4                  Console, zero-impact, trace type BothPlusGC.\r\n" +
			"\r\n" +
			"  -j, -k, -q          Accepted and ignored.\r\n";

		/// <summary>
		/// Filled from UsageText once in InitializeComponent; the text never changes afterwards.
		/// </summary>
		private System.Windows.Forms.TextBox usageText;
		private System.Windows.Forms.Button okButton;

		public HelpForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// okButton is both AcceptButton and CancelButton, and its TabIndex of 0 gives it the first
		/// focus ahead of the text box.
		/// </summary>
		private void InitializeComponent()
		{
			this.usageText = new System.Windows.Forms.TextBox();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// usageText
			// 
			this.usageText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.usageText.BackColor = System.Drawing.SystemColors.Window;
			this.usageText.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 8.25F);
			this.usageText.Location = new System.Drawing.Point(8, 8);
			this.usageText.Multiline = true;
			this.usageText.Name = "usageText";
			this.usageText.ReadOnly = true;
			this.usageText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.usageText.Size = new System.Drawing.Size(576, 424);
			this.usageText.TabIndex = 1;
			this.usageText.Text = UsageText;
			this.usageText.WordWrap = false;
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(504, 440);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(80, 24);
			this.okButton.TabIndex = 0;
			this.okButton.Text = "OK";
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// HelpForm
			// 
			this.AcceptButton = this.okButton;
			this.CancelButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(592, 472);
			this.Controls.Add(this.usageText);
			this.Controls.Add(this.okButton);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Icon = PlaceholderArt.CreateIcon();
			this.MinimizeBox = false;
			this.Name = "HelpForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Brareza Profiler Usage";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		/// <summary>
		/// DialogResult = OK already ends a modal ShowDialog; the explicit Close also closes the
		/// form when it was opened with Show.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e)
		{
			Close();
		}
	}
}
