/*
 * Wizard page that offers five mutually exclusive choices of what the profiler collects. When the
 * user moves on, it stores the chosen one as a string under the "TraceType" wizard key. The
 * designer code lays out the heading, the read-only description box and the radio buttons, with
 * the first timings option checked by default. OnNextPage then reads the buttons and hands control
 * to the base page.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Profiling.UI.Controls.ConfigurationWizard
{
	/// <summary>
	/// Summary description for BasicOptionsPage.
	/// </summary>
	public class BasicOptionsPage : StandardWizardBasePage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Each radio button maps to one TraceType value in OnNextPage: radioPartial to "Partial",
		/// radioPartialErrors to "PartialErrors", radioBoth to "Both", radioCode to "Code" and
		/// radioSql to "Sql".
		/// </summary>
		private System.Windows.Forms.RadioButton radioPartial;
        private System.Windows.Forms.RadioButton radioBoth;
        private System.Windows.Forms.RadioButton radioCode;
        private System.Windows.Forms.RadioButton radioSql;
        private System.Windows.Forms.RadioButton radioPartialErrors;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public BasicOptionsPage() : base()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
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

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(BasicOptionsPage));
            this.label1 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.radioPartial = new System.Windows.Forms.RadioButton();
            this.radioBoth = new System.Windows.Forms.RadioButton();
            this.radioCode = new System.Windows.Forms.RadioButton();
            this.radioSql = new System.Windows.Forms.RadioButton();
            this.radioPartialErrors = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.label1.Location = new System.Drawing.Point(16, 72);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(464, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Basic Options";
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
            this.textBox1.Size = new System.Drawing.Size(464, 24);
            this.textBox1.TabIndex = 1;
            this.textBox1.TabStop = false;
            this.textBox1.Text = "Use this page to select the type of data you want Brareza Profiler to collect:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(8, 280);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(472, 23);
            this.label2.TabIndex = 2;
            this.label2.Text = "To continue, click Next.";
            this.label2.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            // 
            // radioPartial
            // 
            this.radioPartial.Checked = true;
            this.radioPartial.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.radioPartial.Location = new System.Drawing.Point(32, 136);
            this.radioPartial.Name = "radioPartial";
            this.radioPartial.Size = new System.Drawing.Size(448, 24);
            this.radioPartial.TabIndex = 0;
            this.radioPartial.Text = "Detailed code and database timings (default).";
            // 
            // radioBoth
            // 
            this.radioBoth.Location = new System.Drawing.Point(32, 184);
            this.radioBoth.Name = "radioBoth";
            this.radioBoth.Size = new System.Drawing.Size(448, 24);
            this.radioBoth.TabIndex = 2;
            this.radioBoth.Text = "Detailed code and database timings, as well as all SQL query data.";
            // 
            // radioCode
            // 
            this.radioCode.Location = new System.Drawing.Point(32, 208);
            this.radioCode.Name = "radioCode";
            this.radioCode.Size = new System.Drawing.Size(448, 24);
            this.radioCode.TabIndex = 3;
            this.radioCode.Text = "Detailed code timings.";
            // 
            // radioSql
            // 
            this.radioSql.Location = new System.Drawing.Point(32, 232);
            this.radioSql.Name = "radioSql";
            this.radioSql.Size = new System.Drawing.Size(448, 24);
            this.radioSql.TabIndex = 4;
            this.radioSql.Text = "Detailed database timings, as well as all SQL query data.";
            // 
            // radioPartialErrors
            // 
            this.radioPartialErrors.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.radioPartialErrors.Location = new System.Drawing.Point(32, 160);
            this.radioPartialErrors.Name = "radioPartialErrors";
            this.radioPartialErrors.Size = new System.Drawing.Size(448, 24);
            this.radioPartialErrors.TabIndex = 1;
            this.radioPartialErrors.Text = "Detailed code and database timings, as well as failed SQL query data.";
            // 
            // BasicOptionsPage
            // 
            this.Controls.Add(this.radioPartialErrors);
            this.Controls.Add(this.radioSql);
            this.Controls.Add(this.radioCode);
            this.Controls.Add(this.radioBoth);
            this.Controls.Add(this.radioPartial);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label2);
            this.Name = "BasicOptionsPage";
            this.TopBarBackColor = System.Drawing.Color.Black;
            this.TopBarImage = ((System.Drawing.Image)(resources.GetObject("$this.TopBarImage")));
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.textBox1, 0);
            this.Controls.SetChildIndex(this.label1, 0);
            this.Controls.SetChildIndex(this.radioPartial, 0);
            this.Controls.SetChildIndex(this.radioBoth, 0);
            this.Controls.SetChildIndex(this.radioCode, 0);
            this.Controls.SetChildIndex(this.radioSql, 0);
            this.Controls.SetChildIndex(this.radioPartialErrors, 0);
            this.ResumeLayout(false);

        }
		#endregion
		
		protected override bool OnNextPage()
		{
		    // Only one button in the group can be checked, so the order of these tests does not
		    // change the stored value. If none is checked, false is returned and the base step is
		    // skipped.
		    if (radioBoth.Checked == true)
                Wizard.SetWizardData("TraceType", "Both");
		    else if (radioPartial.Checked == true)
                Wizard.SetWizardData("TraceType", "Partial");
		    else if (radioPartialErrors.Checked == true)
                Wizard.SetWizardData("TraceType", "PartialErrors");
		    else if (radioCode.Checked == true)
                Wizard.SetWizardData("TraceType", "Code");
		    else if (radioSql.Checked == true)
                Wizard.SetWizardData("TraceType", "Sql");
		    else
                return false;

            // Reached only once TraceType has been stored, and the base result becomes this page's
            // result.
            return base.OnNextPage();
		}

		protected override void OnBackPage()
		{
			base.OnBackPage ();
		}

		protected override void OnPageActive()
		{
            base.OnPageActive();
		}
    }
}
