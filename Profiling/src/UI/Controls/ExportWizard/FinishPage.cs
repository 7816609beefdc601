/*
 * Writes the profiling data the user picked in earlier wizard steps to a binary file, and shows
 * progress while it runs. When the page becomes active, OnPageActive reads the data stores, export
 * flags and file name from the wizard data and starts a background thread running ExportDataAsync.
 * That thread sends progress through UpdateProgress, which posts itself back to the UI thread.
 * When the export ends, Complete runs on the UI thread to report the result. Closing the wizard
 * sets the cancelled flag, so the next progress call throws and the export stops through its catch
 * block.
 */
#region APIs
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;
using System.Threading;
using System.Diagnostics;
using Brareza.Diagnostics.UI.Controls;

#endregion

namespace Brareza.Profiling.UI.Controls.ExportWizard {
	public class FinishPage : StandardWizardBasePage {
		#region Data members

		#region Designer Data Members
		private Label label1;
		private TextBox textBox1;
		private Label progressLabel;
		private Label exportingLabel;
		private ProgressBar downloadProgress;
		private Label label3;
		private Panel progressPanel;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		#endregion

		/// <summary>
		/// The three stores are set by OnPageActive before the export thread starts. A store is
		/// only read when its matching do flag is set.
		/// </summary>
		private IProfilerDataStore sqlDataStore;
		private IProfilerDataStore codeDataStore;
		private IProfilerDataStore gcDataStore;
		/// <summary>
		/// Set by the worker thread just before it posts Complete, and read only inside Complete.
		/// </summary>
		private Exception exception;

		private string fileName;
		private bool compressed;

		private bool doCode;
		private bool doSql;
		private bool doGC;

		/// <summary>
		/// Built once in OnPageActive so the worker thread can post UpdateProgress back to the UI
		/// thread without creating a new delegate each time.
		/// </summary>
		private UpdateProgressDelegate updateProgressCallback;
		private delegate void UpdateProgressDelegate(long itemsProcessed, long itemsTotal);
		/// <summary>
		/// The handler is kept in a field so Complete can unhook the same instance it hooked.
		/// </summary>
		private EventHandler formClosedEventHandler;
		private bool cancelled;

		#endregion

		#region Инициализация

		public FinishPage() {
			// Required designer support.
			InitializeComponent();
		}

		protected override void Dispose(bool disposing) {
			if (disposing)
				if (components != null)
					components.Dispose();

			base.Dispose(disposing);
		}
		#endregion

		#region Managed code

		private void InitializeComponent() {
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FinishPage));
			this.label1 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.progressLabel = new System.Windows.Forms.Label();
			this.exportingLabel = new System.Windows.Forms.Label();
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
			this.label1.Text = "Exporting...";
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
			this.textBox1.Text = "Brareza Profiler is exporting your data.";
			// 
			// progressLabel
			// 
			this.progressLabel.Location = new System.Drawing.Point(0, 72);
			this.progressLabel.Name = "progressLabel";
			this.progressLabel.Size = new System.Drawing.Size(464, 24);
			this.progressLabel.TabIndex = 9;
			this.progressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			// 
			// exportingLabel
			// 
			this.exportingLabel.Location = new System.Drawing.Point(0, 8);
			this.exportingLabel.Name = "exportingLabel";
			this.exportingLabel.Size = new System.Drawing.Size(464, 23);
			this.exportingLabel.TabIndex = 8;
			this.exportingLabel.Text = "Exporting:";
			this.exportingLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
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
			this.progressPanel.Controls.Add(this.exportingLabel);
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
			this.TopBarImage = (System.Drawing.Image)(resources.GetObject("$this.TopBarImage"));
			this.Controls.SetChildIndex(this.progressPanel, 0);
			this.Controls.SetChildIndex(this.textBox1, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.Controls.SetChildIndex(this.label3, 0);
			this.progressPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}


		/// <summary>
		/// Kept as a plain pass-through. The Next button is only enabled after Complete runs.
		/// </summary>
		protected override bool OnNextPage() {
			return base.OnNextPage();
		}


		private void ExportDataAsync() {
			try {
				// Now export as the user specified
				using (BinaryWriter writer = new BinaryWriter(new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))) {
					// Flush the whole file into one datastore type
					// Store offsets
					int version = 0;
					// The marks and offsets start at -1. A section that is not written keeps -1 in
					// the offset table, and a codeMark of -1 means there is no header to patch
					// later.
					long codeMark = -1;
					long sqlMark = -1;
					long gcMark = -1;
					long codeOffset = -1;
					long sqlOffset = -1;
					long gcOffset = -1;

                    // The header depends on the mix of sections. Code plus SQL without GC gets a
                    // "Combined" header with two offset slots. Any other mix of two or more gets
                    // an "Enhanced" header with a count slot and three offset slots. A single
                    // section gets no header at all.
                    if (doCode && doSql && !doGC)
                    {
                        writer.Write("Combined");
                        // Flushing first means BaseStream.Position covers every byte written so
                        // far. The position saved here is where the placeholder slots begin.
                        writer.Flush();
                        codeMark = writer.BaseStream.Position;
                        writer.Write(0L);
                        writer.Write(0L);
                        version = 1;
                    }
                    else
                    {
                        int i = (doCode ? 1 : 0) + (doSql ? 1 : 0) + (doGC ? 1 : 0);
                        if (i > 1)
                        {
                            writer.Write("Enhanced");
                            writer.Flush();
                            codeMark = writer.BaseStream.Position;

                            // Number of datastores
                            writer.Write(0L);
                            // Offset to the code datastore
                            writer.Write(-1L);
                            // Offset to the sql datastore
                            writer.Write(-1L);
                            // Offset to the garbage datastore
                            writer.Write(-1L);

                            version = 2;
                        }
                    }
                    // The total is counted from the stores at this point. It is the denominator
                    // for every progress update.
                    long itemsTotal = (doCode ? codeDataStore.Count : 0) + (doSql ? sqlDataStore.Count : 0) + (doGC ? gcDataStore.Count : 0);
					long itemsProcessed = 0;
					
					// Code
					if (doCode) {
						writer.Flush();
						codeOffset = writer.BaseStream.Position;
						// Each section begins with a tag string holding the store's record count.
						// Its Position is recorded first so it can be written into the header
						// slot.
						writer.Write(String.Format("Code:{0}:{1}", codeDataStore.Count, 5));
						
						for (int i = 0; i < codeDataStore.Count; i++) {
							UpdateProgress(itemsProcessed, itemsTotal);
							ProfilerData record = codeDataStore.Retrieve(i);
							// A null record writes nothing but still counts toward itemsProcessed.
							// This keeps the progress bar reaching 100%.
							if (record != null) {
								CombinedCodeProfilingEvent codeRecord = (CombinedCodeProfilingEvent)record;
								codeRecord.Write(writer);
							}
							
							itemsProcessed++;
						}
					}

					if (doSql) {
						writer.Flush();
						sqlOffset = writer.BaseStream.Position;
						writer.Write(String.Format("SQL:{0}:{1}", sqlDataStore.Count, 5));

						for (int i = 0; i < sqlDataStore.Count; i++) {
							UpdateProgress(itemsProcessed, itemsTotal);
							ProfilerData record = sqlDataStore.Retrieve(i);
							if (record != null) {
								CombinedSqlProfilingEvent sqlRecord = (CombinedSqlProfilingEvent)record;
								sqlRecord.Write(writer);
							}

							itemsProcessed++;
						}
					}

					if (doGC) {
						writer.Flush();
						gcOffset = writer.BaseStream.Position;
						writer.Write(String.Format("GC:{0}:{1}", gcDataStore.Count, 0));

						for (int i = 0; i < gcDataStore.Count; i++) {
							UpdateProgress(itemsProcessed, itemsTotal);
							ProfilerData record = gcDataStore.Retrieve(i);
							if (record != null) {
								CombinedGCProfilingEvent gcRecord = (CombinedGCProfilingEvent)record;
								gcRecord.Write(writer);
							}

							itemsProcessed++;
						}
					}

					UpdateProgress(itemsTotal, itemsTotal);

					// After all sections are written, the stream seeks back to the saved mark and
					// overwrites the placeholders in place with the real offsets. Sections that
					// were skipped stay at -1.
					if (codeMark != -1) {
						if (version == 1) {
							writer.Flush();
							writer.BaseStream.Position = codeMark;

							writer.Write(codeOffset);
							writer.Write(sqlOffset);
						}
						else if (version == 2) {
							writer.Flush();
							writer.BaseStream.Position = codeMark;

							writer.Write(0L);
							writer.Write(codeOffset);
							writer.Write(sqlOffset);
							writer.Write(gcOffset);
						}
					}
				}

				exception = null;
			}
			catch (Exception ex) {
				Trace.WriteLine(ex.ToString());
				exception = ex;
			}

			// Complete touches controls, so it is posted to the UI thread. It runs whether the
			// export succeeded, failed or was cancelled.
			BeginInvoke(new CompleteDelegate(Complete));
		}

		private delegate void CompleteDelegate();
		protected override void OnBackPage() {
			base.OnBackPage();
		}


		protected override void OnPageActive() {
			base.OnPageActive();

			// Back and Next stay disabled while the export runs. Cancel stays available and works
			// through WizardClosed.
			this.Wizard.CancelButtonEnabled = true;
			this.Wizard.NextButtonEnabled = false;
			this.Wizard.BackButtonEnabled = false;

			codeDataStore = (IProfilerDataStore)this.Wizard.GetWizardData("CodeDataStore");
			sqlDataStore = (IProfilerDataStore)this.Wizard.GetWizardData("SqlDataStore");
			gcDataStore = (IProfilerDataStore)this.Wizard.GetWizardData("GCDataStore");


			this.doCode = this.Wizard.GetWizardDataBoolean("ExportCode", false);
			this.doSql = this.Wizard.GetWizardDataBoolean("ExportSQL", false);
			this.doGC = this.Wizard.GetWizardDataBoolean("ExportGC", false);

			// If no file name was chosen, the export falls back to "ProfilingData.buffer" in the
			// current directory.
			this.fileName = this.Wizard.GetWizardDataString("FileName", "ProfilingData.buffer");
			this.compressed = this.Wizard.GetWizardDataBoolean("Compressed", true);

			exportingLabel.Text = "Exporting: " + Path.GetFileName(fileName);

			updateProgressCallback = new UpdateProgressDelegate(UpdateProgress);

			formClosedEventHandler = new EventHandler(WizardClosed);
			this.Wizard.Closed += formClosedEventHandler;

			// Start an asynchronous export
			Thread thread = new Thread(new ThreadStart(ExportDataAsync));
			// A background thread does not keep the process alive if the application exits before
			// the export finishes.
			thread.IsBackground = true;
			thread.Start();
		}


		private void Complete() {
			// The handler is removed first, so the Close calls below do not set the cancelled
			// flag.
			this.Wizard.Closed -= formClosedEventHandler;
			this.Wizard.CancelButtonEnabled = false;
			this.Wizard.NextButtonEnabled = true;

			if (cancelled) {
				this.Wizard.Close();
			}
			else {
				if (exception != null) {
					MessageBox.Show(this.Wizard, "An error occurred while exporting data.", "Export Data", MessageBoxButtons.OK, MessageBoxIcon.Error);
					this.Wizard.Close();
				}
				else {
					MessageBox.Show(this.Wizard, "Your data has been exported successfully.", "Export Data", MessageBoxButtons.OK, MessageBoxIcon.Information);
					this.Wizard.Close();
				}
			}
		}

		/// <summary>
		/// Only used on the worker thread path, to skip posts when the rounded percentage has not
		/// changed.
		/// </summary>
		private int lastProgress = -1;
		private void UpdateProgress(long itemsProcessed, long itemsTotal) {
			// This throw is how cancellation reaches the export loop. ExportDataAsync catches it
			// and records it like any other failure.
			if (cancelled) {
				throw new Exception("Operation cancelled.");
			}

			int progress;

            // A total of zero or a finished count gives 100%. This avoids dividing by zero.
            // Otherwise the ratio is rounded, so 1 of 3 items gives 33.
            if (itemsTotal == 0 || (itemsTotal <= itemsProcessed))
            {
				progress = 100;
			}
			else {
				progress = (int)Math.Round(((double)itemsProcessed / (double)itemsTotal) * 100.0, 0);
			}

			// On the worker thread, the same method is posted back to the UI thread. There
			// InvokeRequired is false, so it takes the else branch and updates the controls.
			if (this.InvokeRequired) {
				if (lastProgress == progress) {
					return;
				}

				lastProgress = progress;

				BeginInvoke(updateProgressCallback, new object[] { itemsProcessed, itemsTotal });
				return;
			}
			else {
				lastProgress = progress;

				downloadProgress.Value = progress;
				progressLabel.Text = String.Format("{2}% ({0} items / {1} items)", itemsProcessed, itemsTotal, progress);
			}
		}

		/// <summary>
		/// Only raises the flag. The worker notices it on its next UpdateProgress call.
		/// </summary>
		private void WizardClosed(object sender, EventArgs e) {
			this.cancelled = true;
		}
		#endregion
	}
}
