/*
 * A dialog whose texts come from StringTable at load. Pressing OK, or Enter through AcceptButton,
 * closes it. If the box is ticked, OK first clears ConfirmFlag on the shared XmlData, which saves
 * the settings file at once.
 */
namespace Sony.PELVOVAN.Utility.BCF
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class ConfirmForm : Form
	{
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Label labelTitle;
		private System.Windows.Forms.CheckBox checkBoxConfirm;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.GroupBox groupBox1;
		private XmlData m_XmlData;

		public ConfirmForm(XmlData xmlData)
		{
			m_XmlData = xmlData;
			InitializeComponent();
		}
		protected override void Dispose( bool disposing )
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ConfirmForm));
            this.labelTitle = new System.Windows.Forms.Label();
            this.checkBoxConfirm = new System.Windows.Forms.CheckBox();
            this.buttonOK = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.SuspendLayout();
            // 
            // labelTitle
            // 
            this.labelTitle.AccessibleDescription = null;
            this.labelTitle.AccessibleName = null;
            resources.ApplyResources(this.labelTitle, "labelTitle");
            this.labelTitle.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.labelTitle.Name = "labelTitle";
            // 
            // checkBoxConfirm
            // 
            this.checkBoxConfirm.AccessibleDescription = null;
            this.checkBoxConfirm.AccessibleName = null;
            resources.ApplyResources(this.checkBoxConfirm, "checkBoxConfirm");
            this.checkBoxConfirm.BackgroundImage = null;
            this.checkBoxConfirm.Name = "checkBoxConfirm";
            // 
            // buttonOK
            // 
            this.buttonOK.AccessibleDescription = null;
            this.buttonOK.AccessibleName = null;
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.BackgroundImage = null;
            this.buttonOK.Font = null;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.AccessibleDescription = null;
            this.groupBox1.AccessibleName = null;
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.BackgroundImage = null;
            this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox1.Font = null;
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // ConfirmForm
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.checkBoxConfirm);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfirmForm";
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.ConfirmForm_Load);
            this.ResumeLayout(false);

		}

		private void ConfirmForm_Load(object sender, System.EventArgs e)
		{
			labelTitle.Text = StringTable.BCF_STR_STOP_CHARGE_UP_CONFIRM;
			checkBoxConfirm.Text = StringTable.BCF_STR_NEXT_CONFIRM;
			checkBoxConfirm.Checked = false;
			this.AcceptButton = buttonOK;
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// Closing by the title bar skips this handler, so the flag changes only through OK
			// with the box ticked.
			if(checkBoxConfirm.Checked)
			{
				m_XmlData.ConfirmFlag = false;
			}
			this.Close();
		}

	}
}
