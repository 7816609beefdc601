/*
 * Shows a modal progress dialog while a profiler buffer file is imported on a background thread.
 * ImportBuffer builds the form, passes the service call, its arguments and a shared
 * OperationResult to a worker thread, then blocks in ShowDialog. The worker reports progress
 * through ImportBufferProgressHandler, which moves each update onto the UI thread. When the call
 * ends, the worker waits until SetVisibleCore has flagged the form as shown, then posts Close. Any
 * error recorded in the OperationResult is rethrown after the dialog closes and shown in a message
 * box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.IO;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Summary description for ImportBufferForm.
	/// </summary>
	public class ImportBufferForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Matches the signature of service.ImportBuffer so the call can be packed into a Delegate
        /// and run with DynamicInvoke on the worker thread.
        /// </summary>
        private delegate void ImportBufferDelegate(string path, ImportBufferProgressCallback callback, bool useFastInserter);
        private delegate void CloseDelegate();

		private System.Windows.Forms.Label messageLabel;
		private System.Windows.Forms.Label pathLabel;
		private System.Windows.Forms.ProgressBar importProgress;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Label progressLabel;

		private System.ComponentModel.Container components = null;

        /// <summary>
        /// Percentage last sent to the UI thread, which lets the worker skip posting when the
        /// rounded value has not moved.
        /// </summary>
        private int lastProgress;
        private ImportBufferProgressCallback importBufferProgressCallback;

        private object lockObject;
        /// <summary>
        /// Set when the form's visibility first changes; the worker waits on lockObject until it is
        /// true.
        /// </summary>
        private volatile bool isVisible;
        private OperationResult result;

		private ImportBufferForm(object lockObject)
		{
			InitializeComponent();

            this.lockObject = lockObject;
            importBufferProgressCallback = new ImportBufferProgressCallback(ImportBufferProgressHandler);
        }

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ImportBufferForm));
			this.messageLabel = new System.Windows.Forms.Label();
			this.importProgress = new System.Windows.Forms.ProgressBar();
			this.pathLabel = new System.Windows.Forms.Label();
			this.progressLabel = new System.Windows.Forms.Label();
			this.cancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			//
			// messageLabel
			//
			this.messageLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.messageLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.messageLabel.Location = new System.Drawing.Point(8, 8);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new System.Drawing.Size(464, 16);
			this.messageLabel.TabIndex = 0;
			this.messageLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// importProgress
			//
			this.importProgress.Location = new System.Drawing.Point(8, 48);
			this.importProgress.Name = "importProgress";
			this.importProgress.Size = new System.Drawing.Size(464, 23);
			this.importProgress.TabIndex = 1;
			//
			// pathLabel
			//
			this.pathLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.pathLabel.Location = new System.Drawing.Point(8, 24);
			this.pathLabel.Name = "pathLabel";
			this.pathLabel.Size = new System.Drawing.Size(464, 16);
			this.pathLabel.TabIndex = 2;
			this.pathLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			//
			// progressLabel
			//
			this.progressLabel.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
			this.progressLabel.Location = new System.Drawing.Point(216, 80);
			this.progressLabel.Name = "progressLabel";
			this.progressLabel.Size = new System.Drawing.Size(256, 23);
			this.progressLabel.TabIndex = 3;
			this.progressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			//
			// cancelButton
			//
			this.cancelButton.Location = new System.Drawing.Point(8, 80);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(72, 24);
			this.cancelButton.TabIndex = 4;
			this.cancelButton.Text = "&Cancel";
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			//
			// ImportBufferForm
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(482, 114);
			this.ControlBox = false;
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.progressLabel);
			this.Controls.Add(this.pathLabel);
			this.Controls.Add(this.importProgress);
			this.Controls.Add(this.messageLabel);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ImportBufferForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);

		}
		#endregion

        public static void ImportBuffer(IWin32Window parent, string message, ProfilerService service, string path, bool useFastInserter)
        {
            try
            {
                OperationResult result = new OperationResult();
                // The same OperationResult serves as the form's lock object and holds the worker's
                // outcome.
                ImportBufferForm form = new ImportBufferForm(result);

                form.messageLabel.Text = message;
                form.pathLabel.Text = Path.GetFileName(path);
                form.importProgress.Value = 0;
                form.progressLabel.Text = String.Empty;

                Delegate dlg = new ImportBufferDelegate(service.ImportBuffer);
                object[] args = new object[] { path, form.importBufferProgressCallback, useFastInserter };

                // The state array order (form, delegate, args, result) must match the indexes
                // DoAsyncOperation reads.
                result.LaunchAsyncOperation(new object[] { form, dlg, args, result });

                form.result = result;

                form.ShowDialog(parent);

                if (result.ErrorState != null)
                {
                    // A Cancel click aborts the worker, which stores the ThreadAbortException;
                    // that case ends quietly, with no message box.
                    if (result.ErrorState is ThreadAbortException)
                        return;

                    Trace.WriteLine(result.ErrorState.ToString());
                    // Rethrown so the catch below shows it to the user instead of passing it to
                    // the caller.
                    throw result.ErrorState;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(parent, e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void ImportBufferProgressHandler(long bytesProcessed, long bytesTotal)
        {
            int progress;

            // For example, 512 of 2048 bytes gives 25. A total of zero, or one already reached,
            // gives 100 and avoids dividing by zero.
            if (bytesTotal == 0 || bytesTotal <= bytesProcessed)
                progress = 100;
            else
                progress = (int)Math.Round(((double)bytesProcessed / (double)bytesTotal) * 100, 0);

            if (InvokeRequired)
            {
                // On the worker thread, calls with an unchanged rounded percentage are dropped, so
                // the UI thread gets one post per percent change.
                if (lastProgress == progress)
                    return;

                lastProgress = progress;

                // Re-enters this method on the UI thread with the raw byte counts; there
                // InvokeRequired is false and the controls are updated.
                BeginInvoke(importBufferProgressCallback, new object[] { bytesProcessed, bytesTotal });
                return;
            }

            lastProgress = progress;
            importProgress.Value = progress;
            progressLabel.Text = String.Format("{2}% ({0} bytes / {1} bytes)", bytesProcessed, bytesTotal, progress);
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(value);
            // Pulses on every visibility change, hiding included, so a worker in
            // DoAsyncOperation's wait loop wakes once the dialog has appeared.
            lock (lockObject)
            {
                isVisible = true;
                Monitor.PulseAll(lockObject);
            }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // result is assigned after the worker starts and just before ShowDialog, so a click
            // before that does nothing.
            if (result == null)
                return;

            result.CancelAsyncOperation();
        }

        private class OperationResult
        {
            private object result;
            private Exception errorState;
            private Thread thread;
            private object state;

            public OperationResult()
            {
            }

            public OperationResult(object result, Exception errorState)
            {
                this.result = result;
                this.errorState = errorState;
            }

            public object Result
            {
                get { return result; }
                set { result = value; }
            }

            public Exception ErrorState
            {
                get { return errorState; }
                set { errorState = value; }
            }

            public void CancelAsyncOperation()
            {
                if (thread == null)
                    return;

                // The abort surfaces in DoAsyncOperation as an exception stored in ErrorState, and
                // its finally block still closes the form.
                thread.Abort();
            }

            public void LaunchAsyncOperation(object state)
            {
                this.state = state;

                thread = new Thread(new ThreadStart(DoAsyncOperation));
                thread.IsBackground = true;
                thread.Start();
            }

            private void DoAsyncOperation()
            {
                object[] asyncOperationState = (object[])state;

                ImportBufferForm form = (ImportBufferForm)asyncOperationState[0];
                Delegate dlg = (Delegate)asyncOperationState[1];
                object[] args = (object[])asyncOperationState[2];
                OperationResult opResult = (OperationResult)asyncOperationState[3];

                try
                {
                    // DynamicInvoke wraps any exception thrown by the target in a
                    // TargetInvocationException.
                    opResult.Result = dlg.DynamicInvoke(args);
                }
                catch (System.Reflection.TargetInvocationException tie)
                {
                    // Unwrapped so ImportBuffer rethrows the service's own exception; the wrapper
                    // is kept only when it has no inner exception.
                    opResult.ErrorState = tie.InnerException;

                    if (opResult.ErrorState == null)
                        opResult.ErrorState = tie;
                }
                catch (Exception ex)
                {
                    opResult.ErrorState = ex;
                }
                finally
                {
                    /* We have to do this to guarantee that we don't send the
                     * close message until after the Shown event of the form
                     * is sent, which causes the form to visible. */
                    lock (form.lockObject)
                    {
                        while (!form.isVisible)
                            Monitor.Wait(form.lockObject);
                    }

                    // Outside the lock: Close hides the form, and SetVisibleCore takes the lock.
                    CloseDelegate closeDlg = new CloseDelegate(form.Close);
                    // Close runs later on the UI thread and ends ShowDialog in ImportBuffer. It is
                    // posted, not waited for: a Cancel click there would wait on this thread.
                    form.BeginInvoke(closeDlg);
                }
            }
        }
	}
}
