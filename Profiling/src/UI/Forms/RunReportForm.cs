/*
 * Runs one report in the background behind a small modal progress dialog, then shows its results
 * in a report browser. RunReport starts the report through IReport.BeginRun and keeps the returned
 * handle. It then opens the dialog, which blocks until the dialog closes. The report's progress
 * callback stores the newest status and percent in shared fields. A 200 ms UI timer copies them to
 * the label and bar, and closes the dialog once the handle reports completion. Links clicked in
 * the browser are parsed by DefaultLinkHandler and passed to ExecuteCommand, which either drills
 * down, possibly opening a nested RunReportForm, or sets a filter on the main form.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;

using Brareza.Profiling.Reporting;

namespace Brareza.Profiling.UI.Forms {
	/// <summary>
	/// Each instance handles exactly one report run. Callers go through the static RunReport,
	/// because the constructor is protected.
	/// </summary>
	public class RunReportForm : Form {
        private Button cancelButton;
        private Timer timer;
        private System.Windows.Forms.ProgressBar reportProgress;
        private System.Windows.Forms.Label reportLabel;
        private SaveFileDialog saveReportDialog;
        private ToolTip toolTip;
        private System.ComponentModel.IContainer components;

        private IWin32Window parent;
        private ReportRepository repository;
        private IReport report;
        private IDbConnection sqlConnection;
        private IDbConnection codeConnection;
        private IDbConnection gcConnection;
        private Hashtable properties;
        private ReportBrowserForm browser;
        private DataSet dataSet;
        private string htmlFile;

        private string defaultStatus;
        /// <summary>
        /// The report's progress callback writes these two fields and timer_Tick reads them on the
        /// UI thread. Marking them volatile means each side reads the other's latest write instead
        /// of a cached value.
        /// </summary>
        private volatile string lastStatus;
        private volatile int lastPercent;

        private delegate void SetProgressDelegate(string status, int percent);


        /// <summary>
        /// Only stores its arguments. Nothing runs until the private RunReport is called.
        /// </summary>
        protected RunReportForm(IWin32Window parent, ReportRepository repository, IReport report, IDbConnection sqlConnection, IDbConnection codeConnection, IDbConnection gcConnection, Hashtable properties) {
            InitializeComponent();

            setProgressDelegate = new SetProgressDelegate(SetProgress);

            this.parent = parent;
            // Drill-down dialogs pass the parent dialog as their parent, so the main form is
            // taken from that dialog.
            this.mainForm = parent as MainForm;
            if( this.mainForm == null && parent is RunReportForm )
                this.mainForm = ((RunReportForm) parent).mainForm;
            this.repository = repository;
            this.report = report;
            this.sqlConnection = sqlConnection;
            this.codeConnection = codeConnection;
            this.gcConnection = gcConnection;
            this.properties = properties;
        }

        protected override void Dispose( bool disposing ) {
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(RunReportForm));
            this.cancelButton = new System.Windows.Forms.Button();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.reportProgress = new System.Windows.Forms.ProgressBar();
            this.reportLabel = new System.Windows.Forms.Label();
            this.saveReportDialog = new System.Windows.Forms.SaveFileDialog();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(384, 48);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(72, 24);
            this.cancelButton.TabIndex = 4;
            this.cancelButton.Text = "&Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // timer
            // 
            this.timer.Interval = 200;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // reportProgress
            // 
            this.reportProgress.Location = new System.Drawing.Point(8, 48);
            this.reportProgress.Name = "reportProgress";
            this.reportProgress.Size = new System.Drawing.Size(368, 24);
            this.reportProgress.Step = 1;
            this.reportProgress.TabIndex = 2;
            // 
            // reportLabel
            // 
            this.reportLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right)));
            this.reportLabel.Location = new System.Drawing.Point(8, 8);
            this.reportLabel.Name = "reportLabel";
            this.reportLabel.Size = new System.Drawing.Size(448, 32);
            this.reportLabel.TabIndex = 3;
            this.reportLabel.Text = "<report name>";
            this.reportLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // saveReportDialog
            // 
            this.saveReportDialog.DefaultExt = "htm";
            this.saveReportDialog.Filter = "HTML Files (*.htm;*.html)|*.htm;*.html|All Files (*.*)|*.*";
            this.saveReportDialog.Title = "Save Report";
            // 
            // RunReportForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(466, 82);
            this.ControlBox = false;
            this.Controls.Add(this.reportLabel);
            this.Controls.Add(this.reportProgress);
            this.Controls.Add(this.cancelButton);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RunReportForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Builds a dialog for the report and runs it. The call returns after the progress dialog
        /// closes, and the browser, if one is shown, stays open without blocking the caller.
        /// </summary>
        public static void RunReport(IWin32Window parent, ReportRepository repository, IReport report, IDbConnection sqlConnection, IDbConnection codeConnection, IDbConnection gcConnection, Hashtable properties) {
            RunReportForm dialog = new RunReportForm(parent, repository, report, sqlConnection, codeConnection, gcConnection, properties);
            dialog.RunReport();
        }

        private void RunReport() {
            // prepare outside environment
            Hashtable connections = new Hashtable();
            connections["SQL"] = sqlConnection;
            connections["Code"] = codeConnection;
            connections["GC"] = gcConnection;

            // begin running the report in a background thread
            DataSetResultsWriter rsw = new DataSetResultsWriter(report.Name);
            ReportProgressCallback callback = new ReportProgressCallback(this.ProgressCallback);
            // The report receives the three connections under the keys "SQL", "Code" and "GC". The
            // returned handle is what timer_Tick and cancelButton_Click use to poll, read errors
            // and end the run.
            handle = report.BeginRun(rsw, connections, properties, callback);

            // keep a copy of the last reported status, so the dialog
            // has something to start with
            defaultStatus = report.Name;

            // the dialog calls a named query as if it were a report
            if( defaultStatus == null || defaultStatus.Length == 0 )
                defaultStatus = "Custom Query";

            reportLabel.Text = this.defaultStatus;

            // start the progress bar updating
            timer.Enabled = true;
            // The timer only writes to the label when progressSet is true, so these seed values
            // keep the label steady until the first real callback arrives.
            lastStatus = defaultStatus;
            lastPercent = 0;

            // show the dialog and wait until done
            ShowDialog(parent);

            // if the user cancelled, don't show the report
            if( cancelled )
                return;

            // show the report
            bool autoSave = properties.ContainsKey("AutoSave");
            // Only the presence of the "AutoSave" key counts, not its value. An explicit
            // "AutoSavePath" string takes priority; otherwise the reports module picks the next
            // free .htm name for this report.
            if( autoSave ) {
                htmlFile = properties["AutoSavePath"] as string;
                if( htmlFile == null )
                    htmlFile = ProfilerApplication.CurrentApplication.ReportsModule.FindNextFileName(report, "htm");
            }

            dataSet = rsw.DataSet;
            // When AutoSave is absent, htmlFile stays null and no file is written, but the browser
            // is still shown.
            if( htmlFile != null ) {
                Render(dataSet, htmlFile);
            }

            browser = new ReportBrowserForm();
            browser.Text = report.Name;
            // The handler is bound to this form, so drill-downs and filters act on this run's data
            // set, properties and connections.
            browser.Link += new DefaultLinkHandler(this, rsw.DataSet).GetLinkHandler();
            browser.ShowDataSet(dataSet);
            browser.Show();
        }

        /// <summary>
        /// Writes the data set as HTML to outputFile, overwriting it. A null or empty path writes
        /// nothing.
        /// </summary>
        private void Render(DataSet dataSet, string outputFile) {
            if( outputFile == null || outputFile.Length == 0 )
                return;
            try {
                // The encoding writes no byte-order mark and does not throw on invalid characters.
                using( StreamWriter streamWriter = new StreamWriter(outputFile, false, new UTF8Encoding(false,false)) ) {
                    XmlTextWriter writer = new XmlTextWriter(streamWriter);
                    // This inner catch keeps a rendering failure from skipping the flushes, so
                    // partial output still reaches the file before it closes.
                    try {
                        HtmlRenderer renderer = new HtmlRenderer();
                        renderer.Render(dataSet, writer);
                    } catch( Exception ex ) {
                        Trace.WriteLine(ex.ToString());
                    }
                    writer.Flush();
                    streamWriter.Flush();
                }
            } catch( Exception ex ) {
                // This catches failures to open or write the file. Errors are only traced, and
                // RunReport goes on to show the browser anyway.
                Trace.WriteLine(ex.ToString());
            }
        }

        private void ProgressCallback(ReportHandle handle, string status, int percent) {
            // Repeated identical reports are dropped so the timer is not signalled for no change.
            // A null status keeps the previous status but still updates the percent.
            if( status == lastStatus && percent == lastPercent )
                return;

            // remember the latest status for the main thread
            if( status != null )
                lastStatus = status;
            lastPercent = percent;

            // signal the main thread that there's work to do
            progressSet = true;
        }

        /// <summary>
        /// Set by the cancel button. RunReport checks it after ShowDialog returns, and if it is
        /// set, skips rendering and the browser.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Set by ProgressCallback and tested on each timer tick to decide whether the label and
        /// bar need refreshing.
        /// </summary>
        private bool progressSet;
        private SetProgressDelegate setProgressDelegate;

        /// <summary>
        /// The percent must lie within the bar's Minimum and Maximum, 0 to 100 by default, or the
        /// ProgressBar throws.
        /// </summary>
        private void SetProgress(string status, int percent) {
            // update the UI - this must run in the main thread
            if( status != null && status.Length > 0 )
                reportLabel.Text = status;
            reportProgress.Value = percent;
        }

        /// <summary>
        /// The position of the moving block drawn while progress is still zero. It cycles from 0 up
        /// to twice the travel distance.
        /// </summary>
        private int animationOffset;
        private ReportHandle handle;
        private MainForm mainForm;

        /// <summary>
        /// Unrecognised commands are ignored. The keys "r", "p", "l" and "f" come from the link's
        /// query string. A missing key yields null.
        /// </summary>
        protected virtual void ExecuteCommand(ReportBrowserForm browser, DataSet dataSet, string command, StringDictionary parameters) {
            switch( command ) {
            case "drilldown":
                RunDrillDown(parameters["r"], parameters["p"], parameters["l"]);
                break;

            case "sqlfilter":
                // set the filter and ensure the SQL tab is shown
                if( mainForm != null ) {
                    mainForm.SetSqlFilter(parameters["f"], true);
                    mainForm.BringToFront();
                    mainForm.ShowSqlTab();
                }
                break;

            case "codefilter":
                // set the filter and ensure the code tab is shown
                if( mainForm != null ) {
                    mainForm.SetCodeFilter(parameters["f"], true);
                    mainForm.BringToFront();
                    mainForm.ShowCodeTab();
                }
                break;
            }
        }

        /// <summary>
        /// Adapts the browser's Link event to ExecuteCommand on the owning form, keeping the data
        /// set that was current when the browser opened.
        /// </summary>
        private class DefaultLinkHandler {
            private RunReportForm host;
            private DataSet dataSet;

            public DefaultLinkHandler(RunReportForm host, DataSet dataSet) {
                this.host = host;
                this.dataSet = dataSet;
            }

            public LinkEventHandler GetLinkHandler() {
                return new LinkEventHandler(LinkHandler);
            }

            /// <summary>
            /// For example, "drilldown/?r=a%20b&amp;p=x&amp;flag" gives the command "drilldown" and
            /// the parameters r="a b", p="x" and flag="flag". StringDictionary keys are
            /// case-insensitive, and a repeated key keeps its last value.
            /// </summary>
            private void LinkHandler(ReportBrowserForm sender, LinkEventArgs e) {
                // implement the default behavior
                string subUrl;
                StringDictionary dict = new StringDictionary();

                int pos = e.SubUrl.IndexOf('?');
                if( pos >= 0 ) {
                    // the link contains parameters - parse them
                    subUrl = e.SubUrl.Substring(0, pos);
                    string queryString = e.SubUrl.Substring(pos+1);
                    string[] parameters = queryString.Split('&');
                    for( int i=0; i<parameters.Length; ++i ) {
                        pos = parameters[i].IndexOf('=');
                        // A parameter with no '=' is stored with its decoded text as both key and
                        // value.
                        if( pos < 0 )
                            dict[System.Web.HttpUtility.UrlDecode(parameters[i])] = System.Web.HttpUtility.UrlDecode(parameters[i]);
                        else
                            dict[System.Web.HttpUtility.UrlDecode(parameters[i].Substring(0,pos))]
                                = System.Web.HttpUtility.UrlDecode(parameters[i].Substring(pos+1));
                    }
                } else {
                    // the link contains no parameters
                    subUrl = e.SubUrl;
                }

                // trim off any trailing slashes, then execute
                subUrl = subUrl.TrimEnd(new char[] { '/', '\\' });
                host.ExecuteCommand(sender, dataSet, subUrl, dict);
            }
        }


        /// <summary>
        /// Tables already in this run's data set are searched first, and a match is shown in the
        /// same browser. Only when none matches does it look up another report among the drill-down
        /// reports of an XmlReport.
        /// </summary>
        private void RunDrillDown(string reportPath, string reportParameter, string linkTarget) {
            if( repository == null )
                return;

            // search current data set
            if( dataSet != null ) {
                foreach( DataTable table in dataSet.Tables ) {
                    string target = table.ExtendedProperties["LinkTarget"] as string;
                    // The match is against the table's "LinkTarget" extended property, which must
                    // equal linkTarget exactly.
                    if( target != null && target == linkTarget ) {
                        browser.ShowTable(table);
                        return;
                    }
                }
            }

            // drill down into another report
            XmlReport owner = report as XmlReport;
            if( ! (owner != null) )
                return;

            // load the new report
            IReport drillReport = owner.DrillDownReports[reportPath] as IReport;
            if( drillReport == null )
                return;

            // add any LINKON attributes
            Hashtable hash = (Hashtable) properties.Clone();
            // The properties are cloned so the LINKON values reach only the drill-down run and
            // never this form's own table. A malformed parameter is ignored, and the drill-down
            // still runs. The new dialog gets this form as its parent, so it inherits mainForm.
            if( reportParameter != null && reportParameter.Length > 0 ) {
                try {
                    XmlReport.AddLinkOnToReport(hash, reportParameter);
                } catch {
                }
            }

            // run the report
            RunReportForm.RunReport(this, repository, drillReport, sqlConnection, codeConnection, gcConnection, hash);
        }

        /// <summary>
        /// Ends the run through the handle, then closes the dialog. ShowDialog returns with
        /// cancelled set, so no report is shown.
        /// </summary>
        private void cancelButton_Click(object sender, System.EventArgs e) {
            cancelled = true;
            timer.Enabled = false;
            handle.Report.EndRun(handle);
            Close();
        }

        private void timer_Tick(object sender, System.EventArgs e) {
            // Completion is checked before progress, so the final tick can still refresh the bar
            // while the dialog closes.
            if( handle.Report.IsComplete(handle) ) {
                // the report is done, so stop updating the UI
                timer.Enabled = false;

                // check for errors
                Exception ex = handle.Report.GetError(handle);
                // Any error the report recorded is shown, except a ThreadAbortException, which is
                // not reported.
                if( ex != null && !(ex is System.Threading.ThreadAbortException) ) {
                    MessageBox.Show("Report failed: " + ex.Message, "Report Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // clean up
                handle.Report.EndRun(handle);
                Close();
            }

            if( progressSet ) {
                // update the UI
                if( lastStatus != null && lastStatus.Length > 0 ) {
                    reportLabel.Text = lastStatus;
                    toolTip.SetToolTip(reportLabel, lastStatus);
                }
                if( reportProgress.Value == 0 && lastPercent != 0 ) {
                    // a very nasty bug in ProgressBar causes corrupted rendering when
                    // the progress moves from zero to non-zero... work around it
                    reportProgress.Invalidate();
                }
                reportProgress.Value = lastPercent;
            }

            // animate the progress bar until we have something to report
            if( reportProgress.Value == 0 ) {
                DrawAnimation(animationOffset, SystemColors.Control);
                // With the designer width of 368 and a block width of 8, the offset steps by 2
                // through 0 to 718 and then wraps.
                animationOffset = (animationOffset + 2) % ((reportProgress.Width - 8) * 2);
                DrawAnimation(animationOffset, SystemColors.Highlight);
            }
        }

        /// <summary>
        /// Fills an 8-pixel-wide, full-height block on the bar in colour c. Ticks call it twice:
        /// once to erase the old block with the control colour, and once to draw the new one with
        /// the highlight colour.
        /// </summary>
        private void DrawAnimation(int frame, Color c) {
            int left;

            int top = 0;
            int width = 8;
            int height = reportProgress.Height;

            int pbarWidth = reportProgress.Width;
            frame %= (pbarWidth - width) * 2;
            // The block bounces. Offsets below pbarWidth - width move it right, and larger ones
            // mirror it back left. For example, with a bar 368 wide, offset 400 gives left = 720 -
            // 400 = 320.
            if( animationOffset >= pbarWidth - width ) {
                left = (pbarWidth-width)*2 - animationOffset;
            } else {
                left = animationOffset;
            }

            // This paints straight onto the control, outside its own painting, so the next repaint
            // of the bar clears the block.
            using( Graphics g = reportProgress.CreateGraphics() ) {
                using( SolidBrush brush = new SolidBrush(c) ) {
                    g.FillRectangle(brush, left, top, width, height);
                }
            }
        }
    }
}
