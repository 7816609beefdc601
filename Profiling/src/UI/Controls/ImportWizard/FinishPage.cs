/*
 * Final page of the import wizard: it imports a profiling buffer on a background thread and
 * reports the outcome. OnPageActive reads the file name, the fast-import flag and the services
 * from wizard data, hooks the wizard's Closed event and starts the worker. The worker calls
 * ImportBuffer with UpdateProgress as its progress callback, then queues Complete onto the UI
 * thread. UpdateProgress posts changed percentages to the UI thread. Closing the wizard sets a
 * flag that makes the next worker-side callback throw out of the import.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Reporting;

namespace Brareza.Profiling.UI.Controls.ImportWizard
{
	public class FinishPage : StandardWizardBasePage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Label progressLabel;
		private System.Windows.Forms.Label importingLabel;
		private System.Windows.Forms.ProgressBar downloadProgress;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Panel progressPanel;
		private System.ComponentModel.Container components = null;

		private ProfilerService codeService;
		private ProfilerService sqlService;
		private ProfilerService gcService;
		/// <summary>
		/// Written by the worker thread; Complete reads it on the UI thread to choose the error
		/// message.
		/// </summary>
		private System.Exception exception;
		private string fileName;
		private bool fastImport;
		private ImportBufferProgressCallback updateProgressCallback;
		private EventHandler formClosedEventHandler;
		/// <summary>
		/// Set by WizardClosed when the wizard closes during the import; UpdateProgress and
		/// Complete both check it.
		/// </summary>
		private bool cancelled;
		private delegate void CompleteDelegate();
		/// <summary>
		/// Starts at -1, meaning no progress yet. Complete treats any value under 100 as a failed
		/// import, even when no exception was recorded.
		/// </summary>
		private int lastProgress = -1;

		public FinishPage()
		{
			InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FinishPage));
			this.label1 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.progressLabel = new System.Windows.Forms.Label();
			this.importingLabel = new System.Windows.Forms.Label();
			this.downloadProgress = new System.Windows.Forms.ProgressBar();
			this.label3 = new System.Windows.Forms.Label();
			this.progressPanel = new System.Windows.Forms.Panel();
			this.progressPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(464, 23);
			this.label1.TabIndex = 3;
			this.label1.Text = "Importing...";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.SystemColors.Control;
			this.textBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox1.Location = new System.Drawing.Point(16, 104);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ReadOnly = true;
			this.textBox1.Size = new System.Drawing.Size(464, 32);
			this.textBox1.TabIndex = 4;
			this.textBox1.TabStop = false;
			this.textBox1.Text = "Brareza Profiler is importing your data.";
			// 
			// progressLabel
			// 
			this.progressLabel.Location = new System.Drawing.Point(0, 72);
			this.progressLabel.Name = "progressLabel";
			this.progressLabel.Size = new System.Drawing.Size(464, 24);
			this.progressLabel.TabIndex = 9;
			this.progressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// importingLabel
			// 
			this.importingLabel.Location = new System.Drawing.Point(0, 8);
			this.importingLabel.Name = "importingLabel";
			this.importingLabel.Size = new System.Drawing.Size(464, 23);
			this.importingLabel.TabIndex = 8;
			this.importingLabel.Text = "Importing:";
			this.importingLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// downloadProgress
			// 
			this.downloadProgress.Location = new System.Drawing.Point(0, 40);
			this.downloadProgress.Name = "downloadProgress";
			this.downloadProgress.Size = new System.Drawing.Size(464, 23);
			this.downloadProgress.TabIndex = 7;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 280);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(472, 23);
			this.label3.TabIndex = 6;
			this.label3.Text = "To close this wizard, click Finish.";
			this.label3.TextAlign = System.Drawing.ContentAlignment.BottomRight;
			// 
			// progressPanel
			// 
			this.progressPanel.Controls.Add(this.importingLabel);
			this.progressPanel.Controls.Add(this.downloadProgress);
			this.progressPanel.Controls.Add(this.progressLabel);
			this.progressPanel.Location = new System.Drawing.Point(16, 144);
			this.progressPanel.Name = "progressPanel";
			this.progressPanel.Size = new System.Drawing.Size(464, 120);
			this.progressPanel.TabIndex = 10;
			// 
			// FinishPage
			// 
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.progressPanel);
			this.Name = "FinishPage";
			this.TopBarBackColor = System.Drawing.Color.Black;
			this.TopBarImage = ((System.Drawing.Image)(resources.GetObject("$this.TopBarImage")));
			this.Controls.SetChildIndex(this.progressPanel, 0);
			this.Controls.SetChildIndex(this.textBox1, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.label3, 0);
			this.progressPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		protected override bool OnNextPage()
		{
			return base.OnNextPage ();
		}

		private void ImportDataAsync()
		{
			try
			{
				ProfilerApplication.CurrentApplication.ProfilerModule.ImportBuffer(fileName, updateProgressCallback, fastImport);
				exception = null;
			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception.ToString());
				this.exception = exception;
			}

			// Reached whether or not ImportBuffer threw, so Complete runs once on the UI thread in
			// either case.
			BeginInvoke(new CompleteDelegate(Complete));
		}

		protected override void OnBackPage ()
		{
			base.OnBackPage ();
		}

		protected override void OnPageActive ()
		{
			base.OnPageActive ();
			Wizard.CancelButtonEnabled = true;
			Wizard.NextButtonEnabled = false;
			Wizard.BackButtonEnabled = false;
			
			// Get wizard data.
			fileName = Wizard.GetWizardDataString("FileName", "ProfilingData.buffer");
			fastImport = Wizard.GetWizardDataBoolean("FastImport", false);
			codeService = (ProfilerService) Wizard.GetWizardData("CodeService");
			sqlService = (ProfilerService) Wizard.GetWizardData("SqlService");
			gcService = (ProfilerService) Wizard.GetWizardData("GCService");
			
			// Set status text.
			importingLabel.Text = "Importing: " + Path.GetFileName(fileName);
			
			// Set callbacks.
			updateProgressCallback = new ImportBufferProgressCallback(UpdateProgress);
			formClosedEventHandler = new EventHandler(WizardClosed);
			// Closing the wizard mid-import only sets the cancelled flag; Complete removes this
			// handler.
			Wizard.Closed += formClosedEventHandler;

			// Start the import thread.
			Thread thread = new Thread(new ThreadStart(ImportDataAsync));
			// A background thread does not keep the process alive if the application exits during
			// the import.
			thread.IsBackground = true;
			thread.Start();
		}

		private void Complete()
		{
			// The handler is removed before the Wizard.Close calls below, so those closes do not
			// set cancelled.
			Wizard.Closed -= formClosedEventHandler;

			Wizard.CancelButtonEnabled = false;
			Wizard.NextButtonEnabled = true;

			if (cancelled)
			{
				Wizard.Close();
				return;
			}

			if (exception != null || lastProgress < 100)
			{
				MessageBox.Show(Wizard, "An error occurred while importing data.", "Import Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Wizard.Close();
				return;
			}

			MessageBox.Show(Wizard, "Your data has been imported successfully.", "Import Data", MessageBoxButtons.OK, MessageBoxIcon.Information);
			Wizard.Close();
		}

		private void UpdateProgress(long bytesProcessed, long bytesTotal)
		{
			if (cancelled)
			{
				// On the worker thread, the throw leaves ImportBuffer; ImportDataAsync catches it
				// and stores it as the exception.
				if (InvokeRequired)
					throw new Exception("Operation cancelled.");
				return;
			}

			int progress;
			// A zero total, or processed at or past the total, counts as complete and avoids
			// dividing by zero. For example, 1 of 3 bytes gives 33.33, which rounds to 33.
			if (bytesTotal == 0 || bytesTotal <= bytesProcessed)
			{
				progress = 100;
			}
			else
			{
				progress = (int) Math.Round((double) bytesProcessed / (double) bytesTotal * 100.0, 0);
			}

			if (InvokeRequired)
			{
				// Skipping unchanged percentages keeps posts to the UI thread to at most one per
				// percent.
				if (lastProgress == progress)
					return;

				lastProgress = progress;
				// Re-enters this method on the UI thread, where InvokeRequired is false, so the
				// bar and label are updated there.
				BeginInvoke(updateProgressCallback, new object[] { bytesProcessed, bytesTotal });
				return;
			}

			lastProgress = progress;
			downloadProgress.Value = progress;
			progressLabel.Text = String.Format("{2}% ({0} bytes / {1} bytes)", bytesProcessed, bytesTotal, progress);
		}

		private void WizardClosed(object sender, EventArgs e)
		{
			cancelled = true;
		}
	}
}
