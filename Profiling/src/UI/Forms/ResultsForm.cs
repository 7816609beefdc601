/*
 * Shows a DataTable read-only in a modal grid dialog, built and opened by the static ShowResults.
 * The grid is virtual: its GettingCell handler gives grid row 0 one caption cell per column and
 * every other row a single shared store. That store reads values through the table's DefaultView.
 * Clicking a header flips that column's sort direction and rewrites DefaultView.Sort, which
 * changes the order the store returns rows in. The handler indexes columnHeaders and uses
 * virtualStore, and InitializeGridData fills both, so it has to run before the grid asks for
 * cells.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;

using Brareza.Diagnostics.SourceGrid;
using Brareza.Diagnostics.SourceGrid.Cells;
using Brareza.Diagnostics.SourceGrid.Cells.Virtual;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Summary description for ResultsForm.
	/// </summary>
	public class ResultsForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel panel1;
        private Brareza.Diagnostics.UI.Controls.WindowGrid resultsGrid;
        private System.Windows.Forms.Button okButton;
        private Label labelDescription;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Protected, so outside code gets a form only through ShowResults, which also loads the
		/// data.
		/// </summary>
		protected ResultsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            InitializeGrid();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ResultsForm));
            this.resultsGrid = new Brareza.Diagnostics.UI.Controls.WindowGrid();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelDescription = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // resultsGrid
            // 
            this.resultsGrid.AlternatingBackgroundColor = System.Drawing.Color.Empty;
            this.resultsGrid.AutoSizeMinHeight = 10;
            this.resultsGrid.AutoSizeMinWidth = 10;
            this.resultsGrid.AutoStretchColumnsToFitWidth = false;
            this.resultsGrid.AutoStretchRowsToFitHeight = false;
            this.resultsGrid.BackColor = System.Drawing.SystemColors.Window;
            this.resultsGrid.BookmarkBackColor = System.Drawing.Color.Yellow;
            this.resultsGrid.BookmarkForeColor = System.Drawing.Color.Empty;
            this.resultsGrid.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.resultsGrid.ContextMenuStyle = Brareza.Diagnostics.SourceGrid.ContextMenuStyle.None;
            this.resultsGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.resultsGrid.FlickerPrevention = false;
            this.resultsGrid.GridToolTipActive = true;
            this.resultsGrid.HighlightBackColor = System.Drawing.Color.Empty;
            this.resultsGrid.HighlightForeColor = System.Drawing.Color.Empty;
            this.resultsGrid.LoadingText = "";
            this.resultsGrid.Location = new System.Drawing.Point(0, 0);
            this.resultsGrid.Name = "resultsGrid";
            this.resultsGrid.ResyncDelay = 0;
            this.resultsGrid.Size = new System.Drawing.Size(536, 357);
            this.resultsGrid.SpecialKeys = Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Default;
            this.resultsGrid.TabIndex = 0;
            this.resultsGrid.Click += new System.EventHandler(this.resultsGrid_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.labelDescription);
            this.panel1.Controls.Add(this.okButton);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 357);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(536, 40);
            this.panel1.TabIndex = 1;
            // 
            // labelDescription
            // 
            this.labelDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.labelDescription.Location = new System.Drawing.Point(8, 8);
            this.labelDescription.Name = "labelDescription";
            this.labelDescription.Size = new System.Drawing.Size(440, 23);
            this.labelDescription.TabIndex = 1;
            this.labelDescription.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(456, 8);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(72, 24);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "&Ok";
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // ResultsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(536, 397);
            this.Controls.Add(this.resultsGrid);
            this.Controls.Add(this.panel1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ResultsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Results";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

        private void InitializeGrid()
        {
            resultsGrid.FixedRows = 1;
            resultsGrid.FixedColumns = 0;
            resultsGrid.Selection.SelectionMode = GridSelectionMode.Row;

            Color c = resultsGrid.BackColor;
            // Alternating rows use a colour 5% darker than the background, with each channel
            // truncated: a white background gives 255 * 0.95 = 242.25, which becomes 242.
            resultsGrid.AlternatingBackgroundColor = Color.FromArgb((int)(c.R * 0.95), (int)(c.G * 0.95), (int)(c.B * 0.95));

            // The grid stores no cells; it asks this handler for a cell at each position as it
            // draws.
            resultsGrid.GettingCell += new PositionEventHandler(resultsGrid_GettingCell);
            resultsGrid.ResyncDelay = -1;
        }

		#region Inner classes

		#region ColumnHeader
		/// <summary>
		/// Header cell that returns a fixed caption and reports no sort. Sorting is handled by the
		/// form's click handler, so sort requests from the grid are ignored.
		/// </summary>
		class ColumnHeader : Brareza.Diagnostics.SourceGrid.Cells.Virtual.ColumnHeader
		{
			string caption;

			public ColumnHeader(string caption)
			{
				this.caption = caption;
			}

			public override object GetValue(Position position)
			{
				return caption;
			}

			public override void SetValue(Position position, Object value)
			{
				throw new NotSupportedException();
			}

            public override SortStatus GetSortStatus(Position p_Position)
            {
                return new SortStatus(GridSortMode.None, false);
            }

            public override void SetSortMode(Position p_Position, GridSortMode p_Mode)
            {
            }
        }
		#endregion 

        #region DataTableVirtualStore
        class DataTableVirtualStore : CellVirtual
		{
			DataTable table;

			public DataTableVirtualStore(DataTable table)
			{
				this.table = table;
			}

			public DataTable Table
			{
				get { return table; }
				set { table = value; }
			}

			public override object GetValue(Position position)
			{
				DataRowCollection rows = table.Rows;
				// Grid row 0 is the header, so grid row 1 reads view row 0.
				int r = position.Row-1;
				int c = position.Column;
				// Rows outside the table give null. Any failure while reading from the view gives
				// an empty string instead of an exception.
				if (r < 0 || r >= rows.Count) return null;
				try
				{
					return table.DefaultView[r][c];
				}
				catch
				{
					return string.Empty;
				}
			}

			public override void SetValue(Position position, object value)
			{
				throw new NotSupportedException();
			}
		}
        #endregion

		#endregion

		ArrayList columnHeaders = new ArrayList();
		DataTable table;
		DataTableVirtualStore virtualStore;

		private void resultsGrid_GettingCell(object sender, PositionEventArgs e)
		{
			Position p = e.Position;
			if (p.Row == 0)
			{
				// Header cells were added in column order, so the column index selects the
				// caption.
				e.Cell = (ICellVirtual)columnHeaders[e.Position.Column];
			}
			else
			{
				// One store instance serves every data cell; the position passed to GetValue picks
				// the value.
				e.Cell = virtualStore;
			}
		}

		private void InitializeGridData(DataTable table)
		{
			this.table = table;
			virtualStore = new DataTableVirtualStore(table);
			virtualStore.BindToGrid(resultsGrid);
            foreach (DataColumn c in table.Columns)
            {
                ColumnHeader header = new ColumnHeader(c.Caption);
                header.BindToGrid(resultsGrid);
                columnHeaders.Add(header);
            }
			// The extra row holds the headers.
			resultsGrid.Redim(table.Rows.Count + 1, table.Columns.Count);
            labelDescription.Text = table.Rows.Count.ToString() + " rows.";
			resultsGrid.InvalidateDataAndHighlighting();

            int index = 0;
            float w = resultsGrid.ClientRectangle.Width;
            float x = 0;
            // Each column gets the client width divided by the column count, truncated: a width of
            // 500 with 3 columns gives 166 each.
            foreach (ColumnInfo c in resultsGrid.Columns)
            {
                if (index < resultsGrid.ColumnsCount)
                {
                    c.Width = (int)(w / resultsGrid.ColumnsCount);
                    x += c.Width;
                }
                else
                {
                    c.Width = (int)(w - x);
                    break;
                }
            }
		}

		public static void ShowResults(IWin32Window parent, DataTable table)
		{
			ShowResults(parent, table, null);
		}

		public static void ShowResults(IWin32Window parent, DataTable table, string caption)
		{
			ResultsForm form = new ResultsForm();
			// A null or empty caption leaves the title as "Results"; otherwise it becomes "Results
			// - caption".
			if (caption != null && caption.Length > 0)
			{
				form.Text += " - " + caption;
			}
			form.InitializeGridData(table);
			// Blocks until the dialog is closed.
			form.ShowDialog(parent);
		}

		/// <summary>
		/// Maps a column index to the direction last applied to that column; a column that has
		/// never been sorted has no entry.
		/// </summary>
		Hashtable sorting = new Hashtable();

		private void SetOrdering(int column, bool ascending)
		{
			StringBuilder s = new StringBuilder();
			s.Append(table.Columns[column].ColumnName);
			if (ascending) s.Append(" ASC");
			else s.Append(" DESC");
			// Produces an expression such as "Name DESC". Only the view is reordered; the table's
			// rows stay as they are. The grid is then invalidated so it reads the rows again.
			table.DefaultView.Sort = s.ToString();
			resultsGrid.InvalidateDataAndHighlighting();
		}

		private void SwitchSorting(int column)
		{
			try
			{
				object s = sorting[column];
				// The first click on a column sorts ascending and later clicks alternate: ASC,
				// then DESC, then ASC.
				bool ascending = (s != null) ? !(bool)s : true;
				sorting[column] = ascending;
				SetOrdering(column, ascending);
			}
			catch (Exception e)
			{
				// Errors are only written to the trace output; the grid keeps its previous order.
				Trace.WriteLine(e.ToString());
			}
		}

		private void resultsGrid_Click(object sender, EventArgs e)
		{
			try
			{
                // The mouse position is converted to grid coordinates, and only clicks on the
                // header row change the sort. Any exception here is swallowed.
                Position p = resultsGrid.PositionAtPoint(resultsGrid.PointToClient(Control.MousePosition), true);
				if (p.Row == 0)
				{
					SwitchSorting(p.Column);
				}
			}
			catch
			{
			}
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			// Setting DialogResult makes ShowDialog return OK.
			this.DialogResult = DialogResult.OK;
			Close();
		}
	}
}
