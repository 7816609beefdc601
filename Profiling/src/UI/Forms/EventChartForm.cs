/*
 * Plots average durations of selected profiled code and SQL events against time in a chart window.
 * ChartEvents opens the form and calls RefreshData, which clears the chart and runs ThreadRun on a
 * background thread. That thread picks a bucket width from the code-trace time span, builds four
 * series by averaging durations per bucket, and marshals each new series and point to the UI
 * thread. It then scales each series by a power of ten so that its peak nears the largest peak.
 * Clicking a legend entry opens a menu to rescale or hide a series, and an overlay selection can
 * be sent to the main form as a time filter.
 */
namespace Brareza.Profiling.UI.Forms
{
	using System;
	using System.Drawing;
	using System.Data;
	using System.Threading;
	using System.ComponentModel;
	using System.Windows.Forms;

	using Brareza.Profiling.UI.Controls.ChartControl;
	using Brareza.Profiling.CodeProfiling;
	using Brareza.Profiling.SQLProfiling;

	public class EventChartForm : System.Windows.Forms.Form
	{
		#region Fields

		private Chart chart;
		private GradientAnomalyOverlay overlay;
		private System.Windows.Forms.ContextMenu contextMenu;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem zoomInItem;
		private System.Windows.Forms.MenuItem zoomOutItem;
		private System.Windows.Forms.MenuItem customSeriesItem;
		private System.Windows.Forms.MenuItem configurationItem;
		private System.Windows.Forms.MenuItem inventoryItem;
		private System.Windows.Forms.MenuItem itemLoadItem;
		private System.Windows.Forms.MenuItem activityItem;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private CodeProfilerDataStore codeStore;
		private SqlProfilerDataStore sqlStore;
		private MainForm mainForm;
		/// <summary>
		/// OnClosed sets this on the UI thread, and the worker thread polls it between steps so
		/// that loading stops once the form is gone.
		/// </summary>
		bool closed = false;
		/// <summary>
		/// ThreadRun fills these only when the given stores are the SQL Server kinds. Every query
		/// runs on their ReadConnection while holding a lock on that connection.
		/// </summary>
		SqlServerDataStoreCode sqlCodeStore = null;
		SqlServerDataStoreSql sqlSqlStore = null;
		/// <summary>
		/// DetermineInterval sets the bucket width in seconds and the bucket count before any
		/// series is built. firstStartTime is the left edge of bucket zero.
		/// </summary>
		int intervalSeconds;
		int totalIntervals;
		DateTime firstStartTime;
		DateTime lastStartTime;
		/// <summary>
		/// The series whose legend entry was last clicked; the zoom items act on it.
		/// </summary>
		private ChartSeriesSettings menuSeries;


		#endregion

		#region Construction

		/// <summary>
		/// The overlay is attached only after InitializeComponent has created the chart. It gets
		/// its own menu, separate from the legend menu.
		/// </summary>
		public EventChartForm(MainForm mainForm, CodeProfilerDataStore codeStore, SqlProfilerDataStore sqlStore)
		{
			InitializeComponent();
			this.mainForm = mainForm;
			this.codeStore = codeStore;
			this.sqlStore = sqlStore;

			overlay = new GradientAnomalyOverlay();
			overlay.Chart = chart;
			overlay.ContextMenu = CreateContextMenu();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Methods - Public

		#region InitializeComponent

		/// <summary>
		/// The legend menu holds the two zoom items, a separator and one check item per series
		/// title; the custom-series item is hidden.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(EventChartForm));
			this.chart = new Brareza.Profiling.UI.Controls.ChartControl.Chart();
			this.contextMenu = new System.Windows.Forms.ContextMenu();
			this.zoomInItem = new System.Windows.Forms.MenuItem();
			this.zoomOutItem = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.customSeriesItem = new System.Windows.Forms.MenuItem();
			this.configurationItem = new System.Windows.Forms.MenuItem();
			this.inventoryItem = new System.Windows.Forms.MenuItem();
			this.itemLoadItem = new System.Windows.Forms.MenuItem();
			this.activityItem = new System.Windows.Forms.MenuItem();
			this.SuspendLayout();
			// 
			// chart
			// 
			this.chart.Dock = System.Windows.Forms.DockStyle.Fill;
			this.chart.Grid.Line.Color = System.Drawing.SystemColors.ControlLight;
			this.chart.Legend.Border.Color = System.Drawing.SystemColors.ControlLight;
			this.chart.Legend.Visible = true;
			this.chart.Location = new System.Drawing.Point(0, 0);
			this.chart.Name = "chart";
			this.chart.Size = new System.Drawing.Size(800, 533);
			this.chart.TabIndex = 0;
			this.chart.Title.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.chart.Title.Text = "Duration (ms) Vs. Time";
			this.chart.XAxis.Labels.Rotation = 45F;
			this.chart.XAxis.Scale.BaseUnit = Brareza.Profiling.UI.Controls.ChartControl.ChartTimeUnits.Hours;
			this.chart.XAxis.Scale.MajorUnit = 2;
			this.chart.XAxis.Scale.Maximum = new System.DateTime(2006, 1, 13, 13, 51, 14, 349);
			this.chart.XAxis.Scale.Minimum = new System.DateTime(2006, 1, 12, 13, 51, 14, 349);
			this.chart.XAxis.Scale.MinorUnit = 0;
			this.chart.XAxis.Title.Text = "Time";
			this.chart.YAxis.Scale.MajorUnit = 10;
			this.chart.YAxis.Scale.MinorUnit = 1;
			this.chart.YAxis.Title.Text = "Duration (ms)";
			this.chart.MouseDown += new System.Windows.Forms.MouseEventHandler(this.chart_MouseDown);
			// 
			// contextMenu
			// 
			this.contextMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.zoomInItem,
																						this.zoomOutItem,
																						this.menuItem3,
																						this.activityItem,
																						this.configurationItem,
																						this.inventoryItem,
																						this.itemLoadItem,
																						this.customSeriesItem});
			// 
			// zoomInItem
			// 
			this.zoomInItem.Index = 0;
			this.zoomInItem.Text = "Zoom In";
			this.zoomInItem.Click += new System.EventHandler(this.zoomInItem_Click);
			// 
			// zoomOutItem
			// 
			this.zoomOutItem.Index = 1;
			this.zoomOutItem.Text = "Zoom Out";
			this.zoomOutItem.Click += new System.EventHandler(this.zoomOutItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 2;
			this.menuItem3.Text = "-";
			// 
			// customSeriesItem
			// 
			this.customSeriesItem.Index = 7;
			this.customSeriesItem.Text = "Add Custom Series...";
			this.customSeriesItem.Visible = false;
			this.customSeriesItem.Click += new System.EventHandler(this.customSeriesItem_Click);
			// 
			// configurationItem
			// 
			this.configurationItem.Checked = true;
			this.configurationItem.Index = 4;
			this.configurationItem.Text = "Client Configuration";
			this.configurationItem.Click += new System.EventHandler(this.configurationItem_Click);
			// 
			// inventoryItem
			// 
			this.inventoryItem.Checked = true;
			this.inventoryItem.Index = 5;
			this.inventoryItem.Text = "Basic Inventory Capture";
			this.inventoryItem.Click += new System.EventHandler(this.inventoryItem_Click);
			// 
			// itemLoadItem
			// 
			this.itemLoadItem.Checked = true;
			this.itemLoadItem.Index = 6;
			this.itemLoadItem.Text = "Item Load";
			this.itemLoadItem.Click += new System.EventHandler(this.itemLoadItem_Click);
			// 
			// activityItem
			// 
			this.activityItem.Checked = true;
			this.activityItem.Index = 3;
			this.activityItem.Text = "All Code Blocks";
			this.activityItem.Click += new System.EventHandler(this.activityItem_Click);
			// 
			// EventChartForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(800, 533);
			this.Controls.Add(this.chart);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "EventChartForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Brareza Profiler";
			this.ResumeLayout(false);

		}
		#endregion 

		/// <summary>
		/// The form is shown before loading starts, so points appear while the background thread
		/// adds them.
		/// </summary>
		public static void ChartEvents(MainForm mainForm, CodeProfilerDataStore codeStore, SqlProfilerDataStore sqlStore)
		{
			EventChartForm f = new EventChartForm(mainForm, codeStore, sqlStore);
			f.Show();
			f.RefreshData();
		}

		public virtual void RefreshData()
		{
			CreateSeriesSettings();
		}
		#endregion

		#region Methods - Private

		#region CreateSeriesSettings

		/// <summary>
		/// These delegate types are used to re-post the add calls to the UI thread.
		/// </summary>
		private delegate void AddChartSeriesSettingsDelegate(ChartSeriesSettings s);
		private delegate void AddChartSeriesValueDelegate(ChartSeriesSettings s,ChartSeriesValue v);
		/// <summary>
		/// The chart is cleared on the calling thread before the worker starts. The worker is a
		/// background thread, so it does not keep the process alive after the windows close.
		/// </summary>
		private void CreateSeriesSettings()
		{
			chart.Data.Clear();

			Thread t = new Thread(new ThreadStart(ThreadRun));
			t.IsBackground = true;
			t.Start();
		}

		/// <summary>
		/// Does nothing unless both stores are the SQL Server kinds, because every query goes
		/// through their connections. The four series are built one after another on this thread.
		/// </summary>
		private void ThreadRun()
		{
			this.sqlCodeStore = codeStore as SqlServerDataStoreCode;
			if (sqlCodeStore == null)
				return;

			this.sqlSqlStore = sqlStore as SqlServerDataStoreSql;
			if (sqlSqlStore == null)
				return;
			
			DetermineInterval();

			decimal maxActivityCodeValue;
			ChartSeriesSettings activitySeries = CreateActivitySeries(out maxActivityCodeValue);
			decimal maxConfigurationCodeValue;
			ChartSeriesSettings configurationSeries = CreateSeriesCode("Client Configuration", "ClientPolicies", "GetClientConfig", null, Color.Red, out maxConfigurationCodeValue);
			decimal maxInventoryCodeValue;
			ChartSeriesSettings inventoryCodeSeries = CreateSeriesCode("Basic Inventory Capture", "ClientMessageProcessing", "OnFHMessage", "itemGuid: 1592b913-72f3-4c36-91d2-d4eda21d2f96", Color.Blue, out maxInventoryCodeValue);
			decimal maxItemLoadSqlValue;
			ChartSeriesSettings itemLoadSqlSeries = CreateSeriesSql("Item Load", "spItemLoad", Color.Green, out maxItemLoadSqlValue);
			// Scaling is skipped when the form closed during loading, which also avoids touching
			// series that came back null.
			if (closed)
				return;

			// Example: peaks of 2000, 150, 40 and 0 give a maxValue of 2000. The 150 series gets
			// Pow10(13.3) = 10 and the 40 series gets Pow10(50) = 10. A series with a zero peak,
			// including a null series, keeps its scale, which is why every division is guarded.
			decimal maxValue = Math.Max(maxActivityCodeValue, Math.Max(maxConfigurationCodeValue, Math.Max(maxInventoryCodeValue, maxItemLoadSqlValue)));
			if (maxActivityCodeValue > 0)
				activitySeries.Scale = Pow10(maxValue / maxActivityCodeValue);
			if (maxConfigurationCodeValue > 0)
				configurationSeries.Scale = Pow10(maxValue / maxConfigurationCodeValue);
			if (maxInventoryCodeValue > 0)
				inventoryCodeSeries.Scale = Pow10(maxValue / maxInventoryCodeValue);
			if (maxItemLoadSqlValue > 0)
				itemLoadSqlSeries.Scale = Pow10(maxValue / maxItemLoadSqlValue);

			chart.Invalidate();
		}

		/// <summary>
		/// Rounds down to a power of ten: 50 gives 10, 9.9 gives 1 and 1 gives 1. Callers divide
		/// the largest peak by a smaller or equal one, so d is at least 1.
		/// </summary>
		private decimal Pow10(decimal d)
		{
			double e = Math.Floor(Math.Log10((double)d));
			return (decimal)Math.Pow(10, e);
		}


		/// <summary>
		/// The flag is set after the base handler runs. The worker checks it only between rows or
		/// buckets, so a query that is already running still finishes.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed (e);
			closed = true;
		}

		/// <summary>
		/// When called from the worker, this re-posts itself to the UI thread with BeginInvoke, so
		/// the chart's data is changed only on the form's thread. The worker does not wait for the
		/// add to finish.
		/// </summary>
		private void AddChartSeriesSettings(ChartSeriesSettings s)
		{
			if (InvokeRequired)
			{
				AddChartSeriesSettingsDelegate d = new AddChartSeriesSettingsDelegate(AddChartSeriesSettings);
				BeginInvoke(d, new object[] { s });
				return;
			}

			chart.Data.Add(s);
		}

		/// <summary>
		/// Uses the same pattern for a single point. Posted calls run in order, so a series is
		/// added before its points.
		/// </summary>
		private void AddChartSeriesValue(ChartSeriesSettings s, ChartSeriesValue v)
		{
			if (InvokeRequired)
			{
				AddChartSeriesValueDelegate d = new AddChartSeriesValueDelegate(AddChartSeriesValue);
				BeginInvoke(d, new object[] { s, v });
				return;
			}

			s.Values.Add(v);
		}

		/// <summary>
		/// Reads the first and last code-trace start times and the seconds between them, then
		/// splits that span into about 100 buckets.
		/// </summary>
		void DetermineInterval()
		{
			// The lock is needed because one read connection serves every query in this form, and
			// each series method takes the same lock.
			lock (sqlCodeStore.ReadConnection)
			{
				using (IDbCommand cmd = sqlCodeStore.ReadConnection.CreateCommand())
				{
					cmd.CommandText = "select min(StartTime), max(StartTime), DATEDIFF(s,min(StartTime),max(StartTime)) from dbo.Prf_CodeTrace";
					using (IDataReader rdr = cmd.ExecuteReader())
					{
						// When there are no rows, MIN returns NULL, so the defaults apply: 15 s
						// buckets, a single bucket, starting now.
						if (!rdr.Read() || rdr.IsDBNull(0))
						{
							this.intervalSeconds = 15;
							this.totalIntervals = 1;
							this.firstStartTime = DateTime.Now;
							this.lastStartTime = DateTime.Now.AddDays(1);
						}
						else
						{
							this.firstStartTime = rdr.GetDateTime(0);
							this.lastStartTime = rdr.GetDateTime(1);
							int sec = rdr.GetInt32(2);
							TimeSpan ts = TimeSpan.FromSeconds(sec);
							// Example: a 3600 s span gives round(36) = 36 s buckets and
							// ceiling(3600 / 36) = 100 intervals. A 200000 s span gives 2000,
							// capped to 900, so 223 intervals. A 0 s span gives 1 s buckets and 0
							// intervals.
							this.intervalSeconds = Math.Max(1, Math.Min((int) Math.Round(ts.TotalSeconds / 100), 900));
							this.totalIntervals = (int)Math.Ceiling(ts.TotalSeconds / intervalSeconds);
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs one averaging query per bucket over top-level code durations, meaning rows whose
		/// SubOperation is empty. A bucket with no rows therefore gets a 0 point rather than no
		/// point. The series is posted before its points. If the form closes, this returns null
		/// with the peak found so far.
		/// </summary>
		private ChartSeriesSettings CreateActivitySeries(out decimal maxValue)
		{
			maxValue = 0;
			if (closed)
				return null;

			ChartSeriesSettings activityCode = CreateSeriesSettings("All Code Blocks", Color.LightGray);
			activityCode.Line.Dash = System.Drawing.Drawing2D.DashStyle.Dash;
			AddChartSeriesSettings(activityCode);

			if (sqlCodeStore == null)
				return activityCode;

			lock (sqlCodeStore.ReadConnection)
			{
				using (IDbCommand cmd = sqlCodeStore.ReadConnection.CreateCommand())
				{
					cmd.CommandText = "SELECT avg(d.Duration) FROM dbo.Prf_CodeTrace c join dbo.Prf_CodeDurationTrace d on c.EntryID=d.EntryID where LEN(d.SubOperation) = 0 and c.StartTime>=@StartTime and c.StartTime<@EndTime";
					IDbDataParameter pStart = cmd.CreateParameter();
					pStart.ParameterName = "@StartTime";
					pStart.DbType = DbType.DateTime;
					IDbDataParameter pEnd = cmd.CreateParameter();
					pEnd.ParameterName = "@EndTime";
					pEnd.DbType = DbType.DateTime;
					cmd.Parameters.Add(pStart);
					cmd.Parameters.Add(pEnd);

					DateTime start = this.firstStartTime;
					DateTime end = start.AddSeconds(this.intervalSeconds);
					// Each bucket is [start, end), so a row that falls exactly on a boundary is
					// counted once.
					for (int i = 0; i < totalIntervals; i++)
					{
						if (closed)
							return null;

						pStart.Value = start;
						pEnd.Value = end;
						
						object o = cmd.ExecuteScalar();

						decimal avgDuration;
						// AVG over no rows returns NULL, which is read here as 0.
						if (Convert.IsDBNull(o))
							avgDuration = 0;
						else
							avgDuration = Convert.ToDecimal(o);

						AddChartSeriesValue(activityCode, new ChartSeriesValue(start, avgDuration));
						maxValue = Math.Max(avgDuration, maxValue);

						start = start.AddSeconds(this.intervalSeconds);
						end = end.AddSeconds(this.intervalSeconds);

						// A redraw is requested after each bucket, so the line grows while
						// loading.
						chart.Invalidate();
					}
				}
			}

			return activityCode;
		}

		/// <summary>
		/// Streams the SQL traces whose command text contains the substring, ordered by start time,
		/// and averages their durations per bucket in one pass. Returns null with a zero peak when
		/// the form is closed or the SQL store is empty.
		/// </summary>
		private ChartSeriesSettings CreateSeriesSql(string name, string substring, Color c, out decimal maxValue)
		{
			maxValue = 0;
			if (closed)
				return null;

			if (sqlSqlStore.Count == 0)
				return null;

			ChartSeriesSettings sq = CreateSeriesSettings(name, c);
			AddChartSeriesSettings(sq);

			if (sqlSqlStore == null)
				return sq;

			DateTime rangeStart = DateTime.MinValue;
			DateTime rangeEnd = DateTime.MinValue;
			DateTime timeZeroValue = this.firstStartTime;

			long count = 0;
			double v = 0;

			lock (sqlSqlStore.ReadConnection)
			{
				using (IDbCommand cmd = sqlSqlStore.ReadConnection.CreateCommand())
				{
					cmd.CommandText = "SELECT t.StartTime, t.Duration FROM dbo.Prf_SqlTrace t where CommandText like @Substring order by t.StartTime ASC";
					IDbDataParameter pSubstring = cmd.CreateParameter();
					pSubstring.ParameterName = "@Substring";
					pSubstring.DbType = DbType.String;
					pSubstring.Value = "%" + substring + "%";
					cmd.Parameters.Add(pSubstring);
					cmd.CommandTimeout = 1000 * 30;

					using (IDataReader rdr = cmd.ExecuteReader())
					{
						while (rdr.Read())
						{
							if (closed)
								return null;

							DateTime start = rdr.GetDateTime(0);
							double duration = rdr.GetDouble(1);

							// The first row starts the running sum, and its bucket is found by
							// flooring its offset from firstStartTime. Example: with 36 s buckets,
							// a row 100 s in lands in bucket 2, which spans 72 to 108 s. A row
							// before firstStartTime gets a negative index and so a bucket to its
							// left.
							if (count == 0)
							{
								count = 1;
								v = duration;

								int sec = (int) Math.Floor((start - timeZeroValue).TotalSeconds / intervalSeconds);

								rangeStart = timeZeroValue.AddSeconds(sec * intervalSeconds);
								rangeEnd = rangeStart.AddSeconds(this.intervalSeconds);
							}
							else
							{
								// Rows arrive in time order, so the first row at or past rangeEnd
								// closes the current bucket. Its average is posted, and the new
								// row opens the next bucket. Any empty buckets skipped in between
								// get no point.
								if (start >= rangeEnd)
								{
									// compute some value!
									decimal value = ((decimal)v) / count;
									AddChartSeriesValue(sq, new ChartSeriesValue(rangeStart, value));
									count = 1;
									v = duration;
									maxValue = Math.Max(maxValue, value);

									int sec = (int) Math.Floor((start - timeZeroValue).TotalSeconds / intervalSeconds);
									rangeStart = timeZeroValue.AddSeconds(sec * intervalSeconds);
									rangeEnd = rangeStart.AddSeconds(this.intervalSeconds);

									chart.Invalidate();
								}
								else
								{
									count++;
									v += duration;
								}
							}
						}
					}
				}
			}
			// The last open bucket is flushed only here, after the reader ends.
			if (count > 0)
			{
				decimal value = ((decimal)v) / count;
				AddChartSeriesValue(sq, new ChartSeriesValue(rangeStart, value));
				maxValue = Math.Max(maxValue, value);
				chart.Invalidate();
			}

			return sq;
		}

		/// <summary>
		/// Uses the same single-pass bucketing as CreateSeriesSql, over top-level code durations
		/// with an exact category and subcategory. When paramSubstring is non-empty, it also adds a
		/// LIKE match on the parameters text.
		/// </summary>
		private ChartSeriesSettings CreateSeriesCode(string name, string category, string subCategory, string paramSubstring, Color c, out decimal maxValue)
		{
			maxValue = 0;
			if (closed)
				return null;

			ChartSeriesSettings sc = CreateSeriesSettings(name, c);
			AddChartSeriesSettings(sc);

			if (sqlCodeStore == null)
				return sc;

			DateTime rangeStart = DateTime.MinValue;
			DateTime rangeEnd = DateTime.MinValue;
			DateTime timeZeroValue = this.firstStartTime;

			long count = 0;
			double v = 0;

			lock (sqlCodeStore.ReadConnection)
			{
				using (IDbCommand cmd = sqlCodeStore.ReadConnection.CreateCommand())
				{
					bool hasParamSubstring = paramSubstring != null && paramSubstring.Length > 0;
					// string.Format inserts only fixed clause text; the filter values are still
					// sent as parameters.
					cmd.CommandText = string.Format("SELECT c.StartTime, d.Duration FROM dbo.Prf_CodeTrace c join dbo.Prf_CodeDurationTrace d on c.EntryID=d.EntryID where LEN(d.SubOperation) = 0 and c.Category=@Category and c.SubCategory=@SubCategory {0} order by c.StartTime ASC", hasParamSubstring ? "AND c.Parameters LIKE @Parameters" : string.Empty);
					IDbDataParameter pCategory = cmd.CreateParameter();
					pCategory.ParameterName = "@Category";
					pCategory.DbType = DbType.String;
					pCategory.Value = category;
					IDbDataParameter pSubCategory = cmd.CreateParameter();
					pSubCategory.ParameterName = "@SubCategory";
					pSubCategory.DbType = DbType.String;
					pSubCategory.Value = subCategory;
					cmd.Parameters.Add(pCategory);
					cmd.Parameters.Add(pSubCategory);
					// The parameter is added only when the clause that refers to it was inserted.
					if (hasParamSubstring)
					{
						IDbDataParameter pParameters = cmd.CreateParameter();
						pParameters.ParameterName = "@Parameters";
						pParameters.DbType = DbType.String;
						pParameters.Value = "%" + paramSubstring + "%";
						cmd.Parameters.Add(pParameters);
					}

					using (IDataReader rdr = cmd.ExecuteReader())
					{
						while (rdr.Read())
						{
							if (closed)
								return null;

							DateTime start = rdr.GetDateTime(0);
							double duration = rdr.GetDouble(1);

							if (count == 0)
							{
								count = 1;
								v = duration;

								int sec = (int) Math.Floor((start - timeZeroValue).TotalSeconds / intervalSeconds);

								rangeStart = timeZeroValue.AddSeconds(sec * intervalSeconds);
								rangeEnd = rangeStart.AddSeconds(this.intervalSeconds);
							}
							else
							{
								if (start >= rangeEnd)
								{
									// compute some value!
									decimal value = ((decimal)v) / count;
									AddChartSeriesValue(sc, new ChartSeriesValue(rangeStart, value));
									count = 1;
									v = duration;
									maxValue = Math.Max(maxValue, value);

									int sec = (int) Math.Floor((start - timeZeroValue).TotalSeconds / intervalSeconds);
									rangeStart = timeZeroValue.AddSeconds(sec * intervalSeconds);
									rangeEnd = rangeStart.AddSeconds(this.intervalSeconds);

									chart.Invalidate();
								}
								else
								{
									count++;
									v += duration;
								}
							}
						}
					}
				}
			}
			if (count > 0)
			{
				decimal value = ((decimal)v) / count;
				AddChartSeriesValue(sc, new ChartSeriesValue(rangeStart, value));
				maxValue = Math.Max(maxValue, value);
				chart.Invalidate();
			}

			return sc;
		}


		/// <summary>
		/// Builds the title by joining category and subcategory with a backslash.
		/// </summary>
		private ChartSeriesSettings CreateSeriesSettings(string category, string subCategory, Color c)
		{
			return CreateSeriesSettings(category + @"\" + subCategory, c);
		}

		/// <summary>
		/// The title must equal the string that the matching menu toggle compares against, because
		/// series are found by their title.
		/// </summary>
		private ChartSeriesSettings CreateSeriesSettings(string name, Color c)
		{
			ChartSeriesSettings s = new ChartSeriesSettings();

			s.Title.Text = name;
			s.Mark.Shape = ChartMarkShapes.Diamond;
			s.Mark.FillColor = c;
			s.Mark.BorderColor = c;
			s.Labels.Visible = false;
			s.Projections.Visible = false;
			s.Line.Color = c;
			s.Labels.Visible = false;

			return s;
		}
		#endregion

		/// <summary>
		/// This menu is shown by the overlay, separate from the legend menu.
		/// </summary>
		private ContextMenu CreateContextMenu()
		{
			ContextMenu menu = new ContextMenu();
			menu.MenuItems.Add("Show Overlapping Events", new EventHandler(ContextMenuClickHandler));
			return menu;
		}

		/// <summary>
		/// Nothing happens when either end of the overlay selection is unset (MinValue) or both
		/// ends are equal. A right-to-left selection is swapped so that start comes before end.
		/// </summary>
		private void ContextMenuClickHandler(object sender, EventArgs e)
		{
			if (mainForm != null)
			{
				DateTime start = overlay.SelectionStart;
				DateTime end = overlay.SelectionEnd;

				if (start != DateTime.MinValue && end != DateTime.MinValue && start != end)
				{
					if (start > end)
					{
						DateTime t = start;
						start = end;
						end = t;
					}

					mainForm.SetTimeRestrictionFilter(start, end);
					mainForm.BringToFront();
				}
			}
		}

		#endregion

		/// <summary>
		/// Only a click on a legend entry opens the menu, and the clicked series is remembered for
		/// the zoom items.
		/// </summary>
		private void chart_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			Point loc = new Point(e.X, e.Y);
			
			ChartSeriesSettings s = this.chart.GetLegendItemAt(loc);

			if (s != null)
			{
				menuSeries = s;
				contextMenu.Show(this.chart, loc);
			}
		}

		/// <summary>
		/// Zooming up returns the power of ten one above the scale's own, so 10 or 15 give 100.
		/// Zooming down steps one power lower while the exponent is positive: 100 gives 10 and 10
		/// gives 1. At exponent 0 or below it returns the scale's own power, so 1 stays 1 and 0.5
		/// becomes 0.1.
		/// </summary>
		private decimal Zoom(decimal scale, bool up)
		{
			if (up)
			{
				double i = Math.Floor(Math.Log10((double)scale));
				return (decimal)Math.Pow(10, i + 1);
			}

			double e = Math.Floor(Math.Log10((double)scale));

			if (e <= 0)
				return (decimal)Math.Pow(10, e);

			return (decimal)Math.Pow(10, e - 1);
		}

		private void zoomInItem_Click(object sender, System.EventArgs e)
		{
			if (menuSeries == null)
				return;

			menuSeries.Scale = Zoom(menuSeries.Scale, true);

			chart.Invalidate();
		}

		private void zoomOutItem_Click(object sender, System.EventArgs e)
		{
			if (menuSeries == null)
				return;

			menuSeries.Scale = Zoom(menuSeries.Scale, false);

			chart.Invalidate();
		}

		/// <summary>
		/// Flips the check first, then shows or hides the line of the series with this title. If no
		/// such series exists, only the check changes.
		/// </summary>
		private void activityItem_Click(object sender, System.EventArgs e)
		{
			activityItem.Checked = !activityItem.Checked;

			foreach (ChartSeriesSettings s in this.chart.Data)
				if (s.Title.Text == "All Code Blocks")
				{
					s.Line.Visible = activityItem.Checked;
					break;
				}
			chart.Invalidate();
		}

		/// <summary>
		/// Works like activityItem_Click, for the series titled Client Configuration.
		/// </summary>
		private void configurationItem_Click(object sender, System.EventArgs e)
		{
			configurationItem.Checked = !configurationItem.Checked;

			foreach (ChartSeriesSettings s in this.chart.Data)
				if (s.Title.Text == "Client Configuration")
				{
					s.Line.Visible = configurationItem.Checked;
					break;
				}
			chart.Invalidate();
		}

		/// <summary>
		/// Works like activityItem_Click, for the series titled Basic Inventory Capture.
		/// </summary>
		private void inventoryItem_Click(object sender, System.EventArgs e)
		{
			inventoryItem.Checked = !inventoryItem.Checked;

			foreach (ChartSeriesSettings s in this.chart.Data)
				if (s.Title.Text == "Basic Inventory Capture")
				{
					s.Line.Visible = inventoryItem.Checked;
					break;
				}
			chart.Invalidate();
		}

		/// <summary>
		/// Works like activityItem_Click, for the series titled Item Load.
		/// </summary>
		private void itemLoadItem_Click(object sender, System.EventArgs e)
		{
			itemLoadItem.Checked = !itemLoadItem.Checked;

			foreach (ChartSeriesSettings s in this.chart.Data)
				if (s.Title.Text == "Item Load")
				{
					s.Line.Visible = itemLoadItem.Checked;
					break;
				}
			chart.Invalidate();
		}

		private void customSeriesItem_Click(object sender, System.EventArgs e)
		{
		}
	}
}
