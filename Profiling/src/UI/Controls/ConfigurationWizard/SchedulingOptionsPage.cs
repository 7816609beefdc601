/*
 * Wizard page that turns a start choice and an optional stop time into three shared wizard values
 * on Next. The control defaults (start now, no stop, 10 minutes) give the values stored if the
 * page is passed untouched.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Controls.ConfigurationWizard
{
	/// <summary>
	/// When profiling starts and for how long, as the console's -s and -e: stored under
	/// "StartProfiling", "StartTime" (DateTime.MinValue: at once) and "Duration"
	/// (TimeSpan.MinValue: until stopped).
	/// </summary>
	public class SchedulingOptionsPage : StandardWizardBasePage
	{
		private Label label1;
		private TextBox textBox1;
		private RadioButton radioNow;
		private RadioButton radioAt;
		private DateTimePicker startTimePicker;
		private RadioButton radioNone;
		private CheckBox stopCheck;
		private NumericUpDown durationMinutes;
		private Label minutesLabel;
		private Label label2;

		public SchedulingOptionsPage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.textBox1 = new TextBox();
			this.radioNow = new RadioButton();
			this.radioAt = new RadioButton();
			this.startTimePicker = new DateTimePicker();
			this.radioNone = new RadioButton();
			this.stopCheck = new CheckBox();
			this.durationMinutes = new NumericUpDown();
			this.minutesLabel = new Label();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.Text = "Scheduling Options";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// textBox1
			// 
			this.textBox1.BackColor = SystemColors.Control;
			this.textBox1.BorderStyle = BorderStyle.None;
			this.textBox1.Location = new Point(16, 104);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new Size(464, 24);
			this.textBox1.TabStop = false;
			this.textBox1.Text = "Use this page to choose when profiling starts and stops:";
			// 
			// radioNow
			// 
			this.radioNow.Checked = true;
			this.radioNow.Location = new Point(32, 132);
			this.radioNow.Name = "radioNow";
			this.radioNow.Size = new Size(448, 24);
			this.radioNow.TabIndex = 0;
			this.radioNow.Text = "Start profiling when I click Finish.";
			// 
			// radioAt
			// 
			this.radioAt.Location = new Point(32, 156);
			this.radioAt.Name = "radioAt";
			this.radioAt.Size = new Size(160, 24);
			this.radioAt.TabIndex = 1;
			this.radioAt.Text = "Start profiling at:";
			// 
			// startTimePicker
			// 
			this.startTimePicker.CustomFormat = "yyyy-MM-dd HH:mm:ss";
			this.startTimePicker.Format = DateTimePickerFormat.Custom;
			this.startTimePicker.Location = new Point(200, 158);
			this.startTimePicker.Name = "startTimePicker";
			this.startTimePicker.ShowUpDown = true;
			this.startTimePicker.Size = new Size(160, 20);
			this.startTimePicker.TabIndex = 2;
			// 
			// radioNone
			// 
			this.radioNone.Location = new Point(32, 180);
			this.radioNone.Name = "radioNone";
			this.radioNone.Size = new Size(448, 24);
			this.radioNone.TabIndex = 3;
			this.radioNone.Text = "Don't start profiling now.";
			// 
			// stopCheck
			// 
			this.stopCheck.Location = new Point(32, 216);
			this.stopCheck.Name = "stopCheck";
			this.stopCheck.Size = new Size(160, 24);
			this.stopCheck.TabIndex = 4;
			this.stopCheck.Text = "Stop profiling after:";
			// 
			// durationMinutes
			// 
			this.durationMinutes.DecimalPlaces = 2;
			this.durationMinutes.Location = new Point(200, 218);
			this.durationMinutes.Maximum = 100000;
			this.durationMinutes.Minimum = 0.01m;
			this.durationMinutes.Name = "durationMinutes";
			this.durationMinutes.Size = new Size(80, 20);
			this.durationMinutes.TabIndex = 5;
			this.durationMinutes.Value = 10;
			// 
			// minutesLabel
			// 
			this.minutesLabel.Location = new Point(288, 216);
			this.minutesLabel.Name = "minutesLabel";
			this.minutesLabel.Size = new Size(96, 24);
			this.minutesLabel.Text = "minutes.";
			this.minutesLabel.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// label2
			// 
			this.label2.Location = new Point(8, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(472, 23);
			this.label2.Text = "To continue, click Next.";
			this.label2.TextAlign = ContentAlignment.BottomRight;
			// 
			// SchedulingOptionsPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.textBox1, this.radioNow, this.radioAt, this.startTimePicker,
				this.radioNone, this.stopCheck, this.durationMinutes, this.minutesLabel, this.label2 });
			this.Name = "SchedulingOptionsPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		protected override bool OnNextPage()
		{
			// Only "don't start" makes this false; both the "now" and "at" choices start
			// profiling.
			Wizard.SetWizardData("StartProfiling", !radioNone.Checked);
			Wizard.SetWizardData("StartTime", radioAt.Checked ? startTimePicker.Value : DateTime.MinValue);
			// The decimal minutes become a TimeSpan: 1.5 gives 90 seconds, and the 0.01 minimum
			// gives 0.6 seconds. The stop setting is kept even when profiling is not started.
			Wizard.SetWizardData("Duration", stopCheck.Checked ? TimeSpan.FromMinutes((double)durationMinutes.Value) : TimeSpan.MinValue);
			return base.OnNextPage();
		}
	}
}
