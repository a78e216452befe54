/*
 * Runs a single-instance settings dialog for a battery charge-limit feature: the mode is read from
 * the registry through DateManager and the charge level from the hardware through
 * CSudLib.GetBCFMode, the two are merged into m_CurrentBCFCommand, and the radio buttons, checkbox
 * and combo are shown from it. Changes go through BCFControl.SetBCFState on Apply or OK. WndProc
 * handles power broadcasts and registry change notifications once FormSetting_Load has set
 * m_ListenMessage. The stored command, m_BCFAdvanceValue and the m_WaitRegNotify and
 * m_ComBoxEnable guard flags are shared by every handler. UpdateSettingStat sets the control
 * states and recomputes whether Apply is enabled, and UpdateIconView picks the charging picture.
 * Init opens the registry listener and FormSetting_Closing closes it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Sony.PELVOVAN.Utility.BCF
{
	/// <summary>
	/// Enabling Apply means the controls differ from m_CurrentBCFCommand, and both OK and Closing
	/// treat an enabled Apply as an unsaved change.
	/// </summary>
	public class FormSetting : System.Windows.Forms.Form
	{
		/// <summary>
		/// Called only from Main in a second instance, with the localized window title as its
		/// argument.
		/// </summary>
		[DllImport("BatteryCare.dll", CharSet=CharSet.Unicode)]
		public extern static bool DoTwice(string formName);
		/// <summary>
		/// Used only by HandleRunningInstance, together with SetForegroundWindow below.
		/// </summary>
		[DllImport("User32.dll")]
		private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
		[DllImport("User32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Values 9 to 11 are passed only to UpdateIcon; the others are passed to
		/// UpdateSettingStat, where any value without a case only resets the shared controls and
		/// recomputes Apply.
		/// </summary>
		public enum BCFState 
		{ 
			BCF_ZERO = 0, 
			BCF_MODE = 1,
			BCF_SUPER_MODE = 2,
			BCF_ADVANCE_MODE = 3,
			BCF_ADVANCE_MODE00 = 4,
			BCF_ADVANCE_MODE80 = 5,
			BCF_ADVANCE_MODE50 = 6,
			BCF_DISABLE = 7,
			BCF_ENABLED = 8,
			BCF_ICON_PLUG_ON = 9,
			BCF_ICON_PLUG_OFF = 10,
			BCF_ICON_PLUG_DISABLE = 11,
			BCF_BATTERY_READING = 12,
			BCF_ALL_DISTABLE = 13,
			BCF_BATTERY_NO_HAVE = 14,
			BCF_ALL_SET_DISABLE = 15
		}
		/// <summary>
		/// Exposes m_BCFAdvanceValue, the displayed advanced-level text that GetSetInfo compares
		/// with the StringTable strings to choose the level.
		/// </summary>
		public  string ecoAdvanceValue
		{
			set { m_BCFAdvanceValue = value; }
			get { return m_BCFAdvanceValue; }
		}
		
		private const string NOTADMINISTRATOR = "NOTADMINISTRATOR";

		/// <summary>
		/// Indices into imageListIcon, whose image stream holds four images (0 to 3) and is used
		/// only in the plug-off and disabled cases.
		/// </summary>
		private const int ICON_PLUG_OFF50 = 1;
		private const int ICON_PLUG_OFF80 = 2;
		private const int ICON_PLUG_OFF100 = 3;
		private const int ICON_DISABLE = 0;
		private const int NOTINITIALIZE = 255;

		/// <summary>
		/// Well-known wParam values that arrive with WM_POWERBROADCAST (0x218, written here as
		/// 536).
		/// </summary>
		private const int PBT_APMPOWERSTATUSCHANGE = 10;
		private const int PBT_APMRESUMESUSPEND = 7;
		private const int PBT_APMRESUMEAUTOMATIC = 6;
		private const int PBT_APMRESUMECRITICAL = 18;
		private const int WM_POWERBROADCAST = 536;
		/// <summary>
		/// Message id that WndProc treats as a registry change notification while m_WaitRegNotify
		/// is true.
		/// </summary>
		private const int REG_CHANGE_NOTIFY = 0x0500;
		private const int PBT_APMQUERYSUSPEND = 0;
		private const int WM_DISPLAYCHANGE = 126;
		private const int WS_SHOWNORMAL = 1;
		private System.Windows.Forms.CheckBox checkBoxBCFEnable;
		/// <summary>
		/// Holds one of the three StringTable level strings; DisplayBatterySet fills it from the
		/// hardware, the combo handler fills it from the user, and each UpdateSettingStat call
		/// writes it back into the combo.
		/// </summary>
		private string m_BCFAdvanceValue;
		private  bool m_ListenMessage = false;
		/// <summary>
		/// The last known battery presence, compared in WndProc to tell a battery being inserted or
		/// removed apart from a plain AC change.
		/// </summary>
		private bool m_BatteryStatus;
		/// <summary>
		/// Number of re-reads still due from timerBatteryReader; StartBatteryRead sets it to 2.
		/// </summary>
		private int m_BatteryReadCount;
		/// <summary>
		/// Set by any combo selection change and cleared by StartBatteryRead; while it is set,
		/// ResetBatteryDisp leaves the combo text alone.
		/// </summary>
		private bool m_ComBoxModify;
		/// <summary>
		/// Filled by reference through WinApi.GetACLineState before each icon decision and read by
		/// UpdateIconView.
		/// </summary>
		private bool m_IsAConLine;
		private System.Windows.Forms.Label labelTilte1;
		private System.Windows.Forms.Label labelTitle2;
		private System.Windows.Forms.GroupBox groupBoxSetting2;
		private BCFControl m_BCFControl;

		private FormSetting.BCFState m_IconBCFStat = FormSetting.BCFState.BCF_ICON_PLUG_ON;
		/// <summary>
		/// The stored setting that Apply compares against; ParseInfo shows that Enable, ModeStatus
		/// and AdvanceModeStatus are read back from the integer Command.
		/// </summary>
		private BCFReaderCommand m_CurrentBCFCommand = new BCFReaderCommand();
		private CSudLib m_CSudLib = new CSudLib();
		/// <summary>
		/// Set to false around code that sets the combo text, so
		/// comboBoxBCFAdvance_SelectedIndexChanged does not take that text as a user choice.
		/// </summary>
		private bool m_ComBoxEnable = true;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancle;
		private System.Windows.Forms.Button buttonApply;
		private System.Windows.Forms.Button buttonDefaul;
		private System.Windows.Forms.Label labelBCFModeDesc;
		private System.Windows.Forms.Timer timerReadEC;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ComboBox comboBoxBCFAdvance;
		private System.Windows.Forms.RadioButton radioButtonBCFSuperModo;
		private System.Windows.Forms.RadioButton radioButtonBCFMode;
		/// <summary>
		/// Passed to ConfirmForm; its ConfirmFlag decides whether that dialog is shown before a
		/// stop-charge write.
		/// </summary>
		public  XmlData m_CurrentSet  = new XmlData();
		private System.Windows.Forms.PictureBox pictureBoxIcon;
		private System.Windows.Forms.Label labelIconDesc;
		private System.Windows.Forms.RadioButton radioButtonBCFAdvanceMode;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.RadioButton radioButtonNoBattery;
		private System.Windows.Forms.ImageList imageListIcon;
		private System.Windows.Forms.Timer timerUpdateIcon;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.PictureBox pictureBox100;
		private System.Windows.Forms.PictureBox pictureBox80;
		private System.Windows.Forms.Timer timerBatteryReader;
		private System.Windows.Forms.Timer timerReflesh;
        private System.Windows.Forms.PictureBox pictureBox50;
        private System.ComponentModel.IContainer components;
		/// <summary>
		/// Only tested against BCF_BATTERY_NO_HAVE (in DoWakeUp), so it works as a flag for "the
		/// battery was missing", and the initial value simply means not missing.
		/// </summary>
		private FormSetting.BCFState m_CurrentState = BCFState.BCF_ALL_DISTABLE;

		/// <summary>
		/// Paths are built next to the executable from Application.StartupPath.
		/// </summary>
		private string AVI_CHARGE_50 = Application.StartupPath + "\\charge50.avi";
		private string AVI_CHARGE_80 = Application.StartupPath + "\\charge80.avi";
		private string AVI_CHARGE_100 = Application.StartupPath + "\\charge100.avi";
		/// <summary>
		/// Cleared while the form writes the registry itself, so WndProc skips the
		/// REG_CHANGE_NOTIFY that the write raises.
		/// </summary>
		private bool m_WaitRegNotify = true;


		/// <summary>
		/// Any exception while building the controls or the BCFControl shows the missing-DLL
		/// message and calls Application.Exit; the combo text starts at the 100 string until a
		/// reading replaces it.
		/// </summary>
		public FormSetting()
		{
			try
			{
				InitializeComponent();
				m_BCFControl = new BCFControl(this);
				m_BCFAdvanceValue = StringTable.BCF_STR_100;   
			}
			catch
			{
				MessageBox.Show(StringTable.BCF_STR_DLL_UNFOUND,
					StringTable.BCF_STR_TITLE, 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Error);
				Application.Exit();
			}
		}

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


		/// <summary>
		/// Of the four timers, only timerReflesh starts enabled (2000 ms); timerReadEC and
		/// timerUpdateIcon (5000 ms) and timerBatteryReader (4000 ms) are started by code when
		/// needed.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormSetting));
            this.checkBoxBCFEnable = new System.Windows.Forms.CheckBox();
            this.labelTilte1 = new System.Windows.Forms.Label();
            this.labelTitle2 = new System.Windows.Forms.Label();
            this.groupBoxSetting2 = new System.Windows.Forms.GroupBox();
            this.labelBCFModeDesc = new System.Windows.Forms.Label();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancle = new System.Windows.Forms.Button();
            this.buttonApply = new System.Windows.Forms.Button();
            this.buttonDefaul = new System.Windows.Forms.Button();
            this.timerReadEC = new System.Windows.Forms.Timer(this.components);
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.radioButtonBCFAdvanceMode = new System.Windows.Forms.RadioButton();
            this.radioButtonNoBattery = new System.Windows.Forms.RadioButton();
            this.comboBoxBCFAdvance = new System.Windows.Forms.ComboBox();
            this.radioButtonBCFMode = new System.Windows.Forms.RadioButton();
            this.radioButtonBCFSuperModo = new System.Windows.Forms.RadioButton();
            this.pictureBoxIcon = new System.Windows.Forms.PictureBox();
            this.labelIconDesc = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.imageListIcon = new System.Windows.Forms.ImageList(this.components);
            this.timerUpdateIcon = new System.Windows.Forms.Timer(this.components);
            this.label2 = new System.Windows.Forms.Label();
            this.pictureBox100 = new System.Windows.Forms.PictureBox();
            this.pictureBox80 = new System.Windows.Forms.PictureBox();
            this.pictureBox50 = new System.Windows.Forms.PictureBox();
            this.timerBatteryReader = new System.Windows.Forms.Timer(this.components);
            this.timerReflesh = new System.Windows.Forms.Timer(this.components);
            this.groupBoxSetting2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox100)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox80)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox50)).BeginInit();
            this.SuspendLayout();
            // 
            // checkBoxBCFEnable
            // 
            resources.ApplyResources(this.checkBoxBCFEnable, "checkBoxBCFEnable");
            this.checkBoxBCFEnable.BackgroundImage = null;
            this.checkBoxBCFEnable.Checked = true;
            this.checkBoxBCFEnable.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxBCFEnable.Name = "checkBoxBCFEnable";
            this.checkBoxBCFEnable.Click += new System.EventHandler(this.checkBoxBCFEnable_Click);
            // 
            // labelTilte1
            // 
            resources.ApplyResources(this.labelTilte1, "labelTilte1");
            this.labelTilte1.Name = "labelTilte1";
            // 
            // labelTitle2
            // 
            resources.ApplyResources(this.labelTitle2, "labelTitle2");
            this.labelTitle2.Name = "labelTitle2";
            // 
            // groupBoxSetting2
            // 
            resources.ApplyResources(this.groupBoxSetting2, "groupBoxSetting2");
            this.groupBoxSetting2.BackgroundImage = null;
            this.groupBoxSetting2.Controls.Add(this.labelBCFModeDesc);
            this.groupBoxSetting2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxSetting2.Font = null;
            this.groupBoxSetting2.Name = "groupBoxSetting2";
            this.groupBoxSetting2.TabStop = false;
            // 
            // labelBCFModeDesc
            // 
            resources.ApplyResources(this.labelBCFModeDesc, "labelBCFModeDesc");
            this.labelBCFModeDesc.Name = "labelBCFModeDesc";
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.BackgroundImage = null;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancle
            // 
            resources.ApplyResources(this.buttonCancle, "buttonCancle");
            this.buttonCancle.BackgroundImage = null;
            this.buttonCancle.Name = "buttonCancle";
            this.buttonCancle.Click += new System.EventHandler(this.buttonCancle_Click);
            // 
            // buttonApply
            // 
            resources.ApplyResources(this.buttonApply, "buttonApply");
            this.buttonApply.BackgroundImage = null;
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // buttonDefaul
            // 
            resources.ApplyResources(this.buttonDefaul, "buttonDefaul");
            this.buttonDefaul.BackgroundImage = null;
            this.buttonDefaul.Name = "buttonDefaul";
            this.buttonDefaul.Click += new System.EventHandler(this.buttonDefaul_Click);
            // 
            // timerReadEC
            // 
            this.timerReadEC.Interval = 5000;
            this.timerReadEC.Tick += new System.EventHandler(this.timerReadEC_Tick);
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.BackgroundImage = null;
            this.groupBox1.Controls.Add(this.radioButtonBCFAdvanceMode);
            this.groupBox1.Controls.Add(this.radioButtonNoBattery);
            this.groupBox1.Controls.Add(this.comboBoxBCFAdvance);
            this.groupBox1.Controls.Add(this.radioButtonBCFMode);
            this.groupBox1.Controls.Add(this.radioButtonBCFSuperModo);
            this.groupBox1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBox1.Font = null;
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // radioButtonBCFAdvanceMode
            // 
            resources.ApplyResources(this.radioButtonBCFAdvanceMode, "radioButtonBCFAdvanceMode");
            this.radioButtonBCFAdvanceMode.BackgroundImage = null;
            this.radioButtonBCFAdvanceMode.Cursor = System.Windows.Forms.Cursors.Default;
            this.radioButtonBCFAdvanceMode.Name = "radioButtonBCFAdvanceMode";
            this.radioButtonBCFAdvanceMode.Click += new System.EventHandler(this.radioButtonBCFAdvanceMode_Click);
            // 
            // radioButtonNoBattery
            // 
            resources.ApplyResources(this.radioButtonNoBattery, "radioButtonNoBattery");
            this.radioButtonNoBattery.BackgroundImage = null;
            this.radioButtonNoBattery.ForeColor = System.Drawing.SystemColors.ControlText;
            this.radioButtonNoBattery.Name = "radioButtonNoBattery";
            this.radioButtonNoBattery.TabStop = true;
            // 
            // comboBoxBCFAdvance
            // 
            resources.ApplyResources(this.comboBoxBCFAdvance, "comboBoxBCFAdvance");
            this.comboBoxBCFAdvance.BackgroundImage = null;
            this.comboBoxBCFAdvance.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxBCFAdvance.Name = "comboBoxBCFAdvance";
            this.comboBoxBCFAdvance.SelectedIndexChanged += new System.EventHandler(this.comboBoxBCFAdvance_SelectedIndexChanged);
            // 
            // radioButtonBCFMode
            // 
            resources.ApplyResources(this.radioButtonBCFMode, "radioButtonBCFMode");
            this.radioButtonBCFMode.BackgroundImage = null;
            this.radioButtonBCFMode.Checked = true;
            this.radioButtonBCFMode.Name = "radioButtonBCFMode";
            this.radioButtonBCFMode.TabStop = true;
            this.radioButtonBCFMode.Click += new System.EventHandler(this.radioButtonBCFMode_Click);
            // 
            // radioButtonBCFSuperModo
            // 
            resources.ApplyResources(this.radioButtonBCFSuperModo, "radioButtonBCFSuperModo");
            this.radioButtonBCFSuperModo.BackgroundImage = null;
            this.radioButtonBCFSuperModo.Name = "radioButtonBCFSuperModo";
            this.radioButtonBCFSuperModo.Click += new System.EventHandler(this.radioButtonBCFSuperModo_Click);
            // 
            // pictureBoxIcon
            // 
            resources.ApplyResources(this.pictureBoxIcon, "pictureBoxIcon");
            this.pictureBoxIcon.BackgroundImage = null;
            this.pictureBoxIcon.ImageLocation = null;
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.TabStop = false;
            // 
            // labelIconDesc
            // 
            resources.ApplyResources(this.labelIconDesc, "labelIconDesc");
            this.labelIconDesc.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelIconDesc.Name = "labelIconDesc";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // imageListIcon
            // 
            this.imageListIcon.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageListIcon.ImageStream")));
            this.imageListIcon.TransparentColor = System.Drawing.Color.Transparent;
            this.imageListIcon.Images.SetKeyName(0, "");
            this.imageListIcon.Images.SetKeyName(1, "");
            this.imageListIcon.Images.SetKeyName(2, "");
            this.imageListIcon.Images.SetKeyName(3, "");
            // 
            // timerUpdateIcon
            // 
            this.timerUpdateIcon.Interval = 5000;
            this.timerUpdateIcon.Tick += new System.EventHandler(this.timerUpdateIcon_Tick);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.BackColor = System.Drawing.SystemColors.ControlText;
            this.label2.Font = null;
            this.label2.Name = "label2";
            // 
            // pictureBox100
            // 
            resources.ApplyResources(this.pictureBox100, "pictureBox100");
            this.pictureBox100.BackgroundImage = null;
            this.pictureBox100.Font = null;
            this.pictureBox100.ImageLocation = null;
            this.pictureBox100.Name = "pictureBox100";
            this.pictureBox100.TabStop = false;
            // 
            // pictureBox80
            // 
            resources.ApplyResources(this.pictureBox80, "pictureBox80");
            this.pictureBox80.BackgroundImage = null;
            this.pictureBox80.Font = null;
            this.pictureBox80.ImageLocation = null;
            this.pictureBox80.Name = "pictureBox80";
            this.pictureBox80.TabStop = false;
            // 
            // pictureBox50
            // 
            resources.ApplyResources(this.pictureBox50, "pictureBox50");
            this.pictureBox50.BackgroundImage = null;
            this.pictureBox50.Font = null;
            this.pictureBox50.ImageLocation = null;
            this.pictureBox50.Name = "pictureBox50";
            this.pictureBox50.TabStop = false;
            // 
            // timerBatteryReader
            // 
            this.timerBatteryReader.Interval = 4000;
            this.timerBatteryReader.Tick += new System.EventHandler(this.timerBatteryReader_Tick);
            // 
            // timerReflesh
            // 
            this.timerReflesh.Enabled = true;
            this.timerReflesh.Interval = 2000;
            this.timerReflesh.Tick += new System.EventHandler(this.timerReflesh_Tick);
            // 
            // FormSetting
            // 
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Controls.Add(this.label1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.buttonDefaul);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.labelTitle2);
            this.Controls.Add(this.pictureBoxIcon);
            this.Controls.Add(this.pictureBox80);
            this.Controls.Add(this.pictureBox50);
            this.Controls.Add(this.labelTilte1);
            this.Controls.Add(this.checkBoxBCFEnable);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancle);
            this.Controls.Add(this.groupBoxSetting2);
            this.Controls.Add(this.labelIconDesc);
            this.Controls.Add(this.pictureBox100);
            this.Controls.Add(this.label2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormSetting";
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FormSetting_Closing);
            this.Load += new System.EventHandler(this.FormSetting_Load);
            this.groupBoxSetting2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox100)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox80)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox50)).EndInit();
            this.ResumeLayout(false);

		}


		[STAThread]
		static void Main() 
		{
			// A named mutex keeps one instance; a second launch only loads strings and calls
			// DoTwice with the window title, then exits.
			bool singletonCreateNew;
			// Passing true asks for initial ownership, and singletonCreateNew is true only when
			// this call created the named mutex, so later launches take the else branch.
			System.Threading.Mutex singletonMutex = new System.Threading.Mutex(true,"{3566D30C-9791-4e5e-B5FC-60D589D6E4A3}",out singletonCreateNew);
			if(singletonCreateNew )
			{
				// When the strings fail to load, no form is run and the mutex is released straight
				// away.
				if( StringTable.LoadStringResource() )
				{
					try
					{
						// Any exception from this check is treated as a missing DLL.
						WinApi.TestDllExist();
					}
					catch
					{
						MessageBox.Show(StringTable.BCF_STR_DLL_UNFOUND,
							StringTable.BCF_STR_TITLE, 
							MessageBoxButtons.OK, 
							MessageBoxIcon.Error);
						// Released before returning so the mutex is not left held when the DLL
						// check fails.
						singletonMutex.ReleaseMutex();
						return;
					}
					Application.Run(new FormSetting());
				}
				singletonMutex.ReleaseMutex();
			}
			else
			{
				StringTable.LoadStringResource();
				DoTwice(StringTable.BCF_STR_TITLE);
			}
		}
		/// <summary>
		/// Returns another process with the same process name whose main module path equals this
		/// assembly's location, with forward slashes turned into backslashes before the compare, or
		/// null when there is none.
		/// </summary>
		public static Process RunningInstance() 
		{
			Process currentProcess = Process.GetCurrentProcess();
			Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
			foreach (Process process in processes) 
			{
				if (process.Id != currentProcess.Id) 
				{
					if (Assembly.GetExecutingAssembly().
						Location.Replace("/", "\\") == process.MainModule.FileName) 
					{
						return process;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// cmdShow 1 is the normal show state, so a minimized window is restored before it is
		/// brought to the front.
		/// </summary>
		public static void HandleRunningInstance(Process instance) 
		{
			ShowWindowAsync(instance.MainWindowHandle, WS_SHOWNORMAL);
			SetForegroundWindow(instance.MainWindowHandle);
		}
		/// <summary>
		/// Power broadcasts and registry notifications are handled here; whatever happens in that
		/// handling, the message is still passed on to base.WndProc.
		/// </summary>
		[PermissionSet(SecurityAction.Demand, Name="FullTrust")]
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			if( m_ListenMessage )
			{
				// Messages are only acted on after FormSetting_Load sets m_ListenMessage, so power
				// and registry events cannot touch the UI before its first state is built.
				int wparam = (int)m.WParam;
				try
				{
					if(WM_POWERBROADCAST == m.Msg)  
					{
						// Starts from the current command so the fields not overwritten below keep
						// their stored values.
						BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
						bCFReaderCommand.Command = m_CurrentBCFCommand.Command;

						// The three resume cases below run the same DoWakeUp, and any other power
						// event is ignored.
						switch(wparam)
						{
							case PBT_APMPOWERSTATUSCHANGE:               
								// Refreshed first so that UpdateIconView chooses between plug-on
								// and plug-off using the current AC state.
								WinApi.GetACLineState(ref m_IsAConLine);

								// If battery presence has not changed, only the AC line state may
								// differ, so refreshing the icon is enough.
								if(CheckBatteryOnLine() == m_BatteryStatus)
								{
									UpdateIconView();  
									break;
								}
								else
								{
									m_BatteryStatus = CheckBatteryOnLine();
									if(!m_BatteryStatus)
									{
										UpdateSettingStat(BCFState.BCF_BATTERY_NO_HAVE);
										m_CurrentState = BCFState.BCF_BATTERY_NO_HAVE;
									}
									else
									{
										// Resets the no-battery marker so DoWakeUp does not
										// rebuild the UI a second time.
										m_CurrentState = BCFState.BCF_ALL_DISTABLE;
										// The hardware reading goes into a local command, and only
										// its advanced level is merged into the stored command
										// after the mode is reloaded from the registry, the same
										// way Init does it.
										bCFReaderCommand.Command = m_CSudLib.GetBCFMode();
										DisplayBatterySet(bCFReaderCommand);
										m_CurrentBCFCommand.Command = DateManager.GetRegBCFInfo();
										m_CurrentBCFCommand.AdvanceModeStatus = 
										bCFReaderCommand.AdvanceModeStatus;

										// ModeOther means the advanced level could not be read
										// yet; timerReadEC polls until it can, then runs Init.
										if(bCFReaderCommand.AdvanceModeStatus == BCFReaderCommand.BCFMode.ModeOther)
										{
											UpdateSettingStat(BCFState.BCF_BATTERY_READING);
											timerReadEC.Start();
										}
										else
										{
											UpdateSettingStat(BCFState.BCF_ENABLED);
											// The flag is cleared while the form writes the
											// registry itself, and DoEvents dispatches the
											// resulting REG_CHANGE_NOTIFY while it is off, so this
											// write is not handled as an outside change.
											m_WaitRegNotify = false;
											DateManager.SetRegBCFInfo(m_CurrentBCFCommand.Command);
											Application.DoEvents();
											m_WaitRegNotify = true;
											UpdateSettingStat(ParseInfo(m_CurrentBCFCommand.Command));
											ResetControl();
											StartBatteryRead();
											// As in Init, the listener opens after the state is written.
											WinApi.OpenRegListen(this.Handle, DateManager.BCF_REG_PATH);
										}
									}    
									UpdateIconView();
									break;
								}
								
							case PBT_APMRESUMESUSPEND:
								DoWakeUp();
								break;
							case PBT_APMRESUMEAUTOMATIC:
								DoWakeUp();
								break;
							case PBT_APMRESUMECRITICAL:
								DoWakeUp();
								break;
							default:
								break;
						}
					}

					// Registry changes are re-read and shown only when they come from elsewhere;
					// see m_WaitRegNotify.
					if(m.Msg == REG_CHANGE_NOTIFY && m_WaitRegNotify)
					{
						// The same sequence as the battery-present branch above, except that
						// nothing is written back and no battery re-read is started.
						WinApi.GetACLineState(ref m_IsAConLine);
						BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
						bCFReaderCommand.Command = m_CSudLib.GetBCFMode();
						DisplayBatterySet(bCFReaderCommand);
						if(!CheckBatteryOnLine())
						{
							UpdateSettingStat(BCFState.BCF_BATTERY_NO_HAVE);
							m_CurrentState = BCFState.BCF_BATTERY_NO_HAVE;
						}
						else
						{
							m_CurrentBCFCommand.Command = DateManager.GetRegBCFInfo();
							m_CurrentBCFCommand.AdvanceModeStatus = bCFReaderCommand.AdvanceModeStatus;

							UpdateSettingStat(BCFState.BCF_ENABLED);
							UpdateSettingStat(ParseInfo(m_CurrentBCFCommand.Command));
							ResetControl();
						}
						UpdateIconView();
					}
				}
				catch{}
			}
			base.WndProc (ref m);
		}
		private bool CheckBatteryOnLine()
		{
			return WinApi.IsHaveBattery();
		}
		/// <summary>
		/// True only when the current Windows identity is in the built-in Administrators role;
		/// ResetControl uses this to decide whether settings can be changed.
		/// </summary>
		private bool CheckSettingEnabled()
		{
			WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			return principal.IsInRole(WindowsBuiltInRole.Administrator);        
		}
		private  bool CheckMachineEnabled()
		{
			return CSudLib.IsSustainMachine();
		}
		/// <summary>
		/// On resume the battery may have been removed or inserted; the controls are rebuilt from
		/// the stored command only when it was previously missing.
		/// </summary>
		private void DoWakeUp()
		{
			WinApi.GetACLineState(ref m_IsAConLine);
			m_BatteryStatus = CheckBatteryOnLine();
			if(!m_BatteryStatus)
			{
				UpdateSettingStat(BCFState.BCF_BATTERY_NO_HAVE);
				m_CurrentState = BCFState.BCF_BATTERY_NO_HAVE;
			}
			else if(m_CurrentState == BCFState.BCF_BATTERY_NO_HAVE)
			{
				m_CurrentState = BCFState.BCF_ALL_DISTABLE;
				// Started without a battery, the command was never read from the settings.
				m_CurrentBCFCommand.Command = DateManager.GetRegBCFInfo();
				UpdateSettingStat(BCFState.BCF_ENABLED);
				UpdateSettingStat(ParseInfo(m_CurrentBCFCommand.Command));
				ResetControl();
			}
			UpdateIconView();
			// Always re-syncs the advanced level for a few ticks after waking.
			StartBatteryRead();
			}
		/// <summary>
		/// Machines without the feature lock the whole UI; non-administrators see the state but
		/// cannot change it; administrators keep the controls as set.
		/// </summary>
		private void ResetControl()
		{
			if(CheckMachineEnabled())
			{
				// Administrators keep whatever enabled state the caller built; for others,
				// BCF_ALL_SET_DISABLE disables the inputs but keeps their checked values, so the
				// current setting stays visible.
				if(CheckSettingEnabled())
				{                   
					return;
				}           
				else
				{
					UpdateSettingStat(BCFState.BCF_ALL_SET_DISABLE);
				}
			}
			else
			{ 
				UpdateSettingStat(BCFState.BCF_ALL_DISTABLE);
				return;
			}
		}
		/// <summary>
		/// Only 50, 80 and 100 update the combo text; any other status keeps the previous value.
		/// </summary>
		private void DisplayBatterySet(BCFReaderCommand currentBCFCommand)
		{
			// For example, a ModeOther reading leaves the previous text (initially the 100 string)
			// in place, which is why callers poll or re-read instead.
			switch(currentBCFCommand.AdvanceModeStatus)
			{                
				case BCFReaderCommand.BCFMode.Mode050:
					m_BCFAdvanceValue = StringTable.BCF_STR_50;
					break;
				case BCFReaderCommand.BCFMode.Mode080:
					m_BCFAdvanceValue = StringTable.BCF_STR_80;
					break;
				case BCFReaderCommand.BCFMode.Mode100:
					m_BCFAdvanceValue = StringTable.BCF_STR_100;
					break;
				default:
					break;
			}
		}

		private  void FormSetting_Load(object sender, System.EventArgs e)
		{
			// The item order 100, 80, 50 is the display order; selection is always by text through
			// m_BCFAdvanceValue, never by index.
			comboBoxBCFAdvance.Items.Add(StringTable.BCF_STR_100);
			comboBoxBCFAdvance.Items.Add(StringTable.BCF_STR_80);
			comboBoxBCFAdvance.Items.Add(StringTable.BCF_STR_50);
			pictureBox100.Visible = false;   
			pictureBox80.Visible = false;
			pictureBox50.Visible = false;
			WinApi.GetACLineState(ref m_IsAConLine);
			m_BatteryStatus = CheckBatteryOnLine();
			// Order matters: unsupported machine first, then missing battery, then a readable or
			// still-reading charge level.
			if(!CSudLib.IsSustainMachine())
			{  
				UpdateSettingStat(BCFState.BCF_ALL_DISTABLE);
				UpdateIconView();
			}
			else if(!CheckBatteryOnLine())
			{
				UpdateSettingStat(BCFState.BCF_BATTERY_NO_HAVE);
				m_CurrentState = BCFState.BCF_BATTERY_NO_HAVE;
				UpdateIconView();
			}
			else
			{
				// Here the whole command comes from the hardware; Init later replaces the mode
				// part with the registry value and keeps only the advanced level from this
				// reading.
				m_CurrentBCFCommand.Command = m_CSudLib.GetBCFMode();
				DisplayBatterySet(m_CurrentBCFCommand);
				if(m_CurrentBCFCommand.AdvanceModeStatus == BCFReaderCommand.BCFMode.ModeOther)
				{
					UpdateSettingStat(BCFState.BCF_BATTERY_READING);
					UpdateIconView();
					timerReadEC.Start();
				}
				else
				{                                   
					Init();
				}
			}
			// Set last so WndProc ignores messages until the initial state is shown.
			m_ListenMessage = true;
			this.AcceptButton = buttonOK;
			}
		/// <summary>
		/// The mode comes from the registry, but the advanced level comes from the hardware
		/// reading; the merged command is written back so both agree.
		/// </summary>
		private void Init()
		{
			m_CurrentBCFCommand.Command = DateManager.GetRegBCFInfo();      
			BCFReaderCommand currentCommand = new BCFReaderCommand();
			currentCommand.Command = m_CSudLib.GetBCFMode();
			m_CurrentBCFCommand.AdvanceModeStatus = currentCommand.AdvanceModeStatus;

			// BCF_ENABLED runs first so the radio buttons are enabled; the parsed state then
			// applies, so a stored command with Enable false ends in BCF_DISABLE with the radios
			// disabled again.
			UpdateSettingStat(BCFState.BCF_ENABLED);                        
			UpdateSettingStat(ParseInfo(m_CurrentBCFCommand.Command));     
			DateManager.SetRegBCFInfo(m_CurrentBCFCommand.Command);

			WinApi.GetACLineState(ref m_IsAConLine);  
			// Runs after the parsed state, because ResetControl may only narrow what that state
			// enabled.
			ResetControl();
			// The listener is opened only after the state is written, so that write does not raise
			// a change notification.
			WinApi.OpenRegListen(this.Handle, DateManager.BCF_REG_PATH);
			UpdateIconView();
		}

		/// <summary>
		/// When the checkbox is off, only Enable is set and the mode fields are left at their
		/// defaults.
		/// </summary>
		private  BCFReaderCommand GetSetInfo()
		{
			// Worked case: checkbox on, advanced radio checked and combo text equal to the 80
			// string gives Enable true, ModeStatus ModeOther, BCFAdvanceEnable true and
			// AdvanceModeStatus Mode080.
			BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
			if(checkBoxBCFEnable.Checked)
			{
				bCFReaderCommand.Enable = true;
			}
			else
			{
				bCFReaderCommand.Enable = false;
				return bCFReaderCommand;
			}
			if(radioButtonBCFMode.Checked)
			{
				bCFReaderCommand.ModeStatus = BCFReaderCommand.BCFMode.Mode080;
			}
			else if(radioButtonBCFSuperModo.Checked)
			{
				bCFReaderCommand.ModeStatus = BCFReaderCommand.BCFMode.Mode050;
			}
			else if(radioButtonBCFAdvanceMode.Checked)
			{
				bCFReaderCommand.ModeStatus = BCFReaderCommand.BCFMode.ModeOther;
				bCFReaderCommand.BCFAdvanceEnable = true;

				if(StringTable.BCF_STR_100 == m_BCFAdvanceValue)
				{
					bCFReaderCommand.AdvanceModeStatus = BCFReaderCommand.BCFMode.Mode100;
				}                    
				else if(StringTable.BCF_STR_80== m_BCFAdvanceValue)
				{
					bCFReaderCommand.AdvanceModeStatus = BCFReaderCommand.BCFMode.Mode080;
				}
				else if(StringTable.BCF_STR_50 == m_BCFAdvanceValue)
				{
					bCFReaderCommand.AdvanceModeStatus = BCFReaderCommand.BCFMode.Mode050;
				}
				else
				{
					// Text that matches none of the three strings falls back to the 100 level.
					bCFReaderCommand.AdvanceModeStatus = BCFReaderCommand.BCFMode.Mode100;
				}
			}
			return bCFReaderCommand;
		}
		/// <summary>
		/// Disabled yields BCF_DISABLE. With ModeOther, an unknown advanced level yields
		/// BCF_BATTERY_READING; without it, any mode other than 50 or 80 yields BCF_ADVANCE_MODE00.
		/// </summary>
		private  BCFState ParseInfo(int ecoInfo)
		{
			// Worked case: an enabled command with ModeStatus Mode050 gives BCF_SUPER_MODE, and
			// one with ModeOther and AdvanceModeStatus Mode100 gives BCF_ADVANCE_MODE00.
			BCFState bCFState;
			BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
			bCFReaderCommand.Command = ecoInfo;
			if(bCFReaderCommand.Enable)
			{
				if(BCFReaderCommand.BCFMode.ModeOther == bCFReaderCommand.ModeStatus)
				{
					switch(bCFReaderCommand.AdvanceModeStatus)
					{
						case BCFReaderCommand.BCFMode.Mode050:
							bCFState = BCFState.BCF_ADVANCE_MODE50;
							break;
						case BCFReaderCommand.BCFMode.Mode080:
							bCFState = BCFState.BCF_ADVANCE_MODE80;
							break;
						case BCFReaderCommand.BCFMode.Mode100:
							bCFState = BCFState.BCF_ADVANCE_MODE00;
							break;
						default:
							bCFState = BCFState.BCF_BATTERY_READING;
							break;
					}                   
				}
				else
				{
					switch(bCFReaderCommand.ModeStatus)
					{
						case BCFReaderCommand.BCFMode.Mode050:
							bCFState = BCFState.BCF_SUPER_MODE;
							break;
						case BCFReaderCommand.BCFMode.Mode080:
							bCFState = BCFState.BCF_MODE;
							break;
						default:
							bCFState = BCFState.BCF_ADVANCE_MODE00;
							break;
					}                   
				}
			}
			else
			{
				return BCFState.BCF_DISABLE;
			}
			return bCFState;
		}
		/// <summary>
		/// Each radio click goes through UpdateSettingStat, which also recomputes whether Apply
		/// should be enabled for the new choice.
		/// </summary>
		private void radioButtonBCFMode_Click(object sender, System.EventArgs e)
		{
			UpdateSettingStat(BCFState.BCF_MODE);
		}
		private void radioButtonBCFSuperModo_Click(object sender, System.EventArgs e)
		{
			UpdateSettingStat(BCFState.BCF_SUPER_MODE);
		}
		private void radioButtonBCFAdvanceMode_Click(object sender, System.EventArgs e)
		{
			UpdateSettingStat(BCFState.BCF_ADVANCE_MODE);
		}


		/// <summary>
		/// Close raises FormSetting_Closing, which asks for confirmation when Apply is enabled.
		/// </summary>
		private void buttonCancle_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Each call first resets the shared controls, then applies the case, then recomputes
		/// Apply. Some cases call this method again, so the inner call's tail runs before the outer
		/// one.
		/// </summary>
		private void UpdateSettingStat(BCFState uiControlCode)
		{
			// Lowered by the locked and reading states so that, at the end, Apply is forced off
			// instead of compared.
			bool updateBCFState = true;
			// These shared resets run on every call, including re-entrant ones, so each case only
			// sets what differs from this baseline.
			radioButtonNoBattery.Visible = false;
			comboBoxBCFAdvance.Enabled = false;
			labelTilte1.Enabled = true;
			labelTitle2.Enabled = true;
			label1.Enabled = true;
			labelBCFModeDesc.Enabled = true;
			labelIconDesc.Enabled = true;
			buttonDefaul.Enabled = true;


			switch(uiControlCode)
			{
				case BCFState.BCF_MODE:
					labelBCFModeDesc.Visible = true;
					checkBoxBCFEnable.Checked = true;
					labelBCFModeDesc.Text = StringTable.BCF_STR_MODE;
					radioButtonBCFMode.Checked = true;
					comboBoxBCFAdvance.Enabled = false;

					break;
				case BCFState.BCF_SUPER_MODE:
					checkBoxBCFEnable.Checked = true;
					labelBCFModeDesc.Text = StringTable.BCF_STR_SUPER_MODE;
					radioButtonBCFSuperModo.Checked = true;
					break;
				// The four advanced cases give the same controls; the level shown comes from
				// m_BCFAdvanceValue at the end of the method, not from which case ran.
				case BCFState.BCF_ADVANCE_MODE:
					comboBoxBCFAdvance.Enabled = true;
					labelBCFModeDesc.Text = StringTable.BCF_STR_ADVANCE_MODE;
					radioButtonBCFAdvanceMode.Checked = true;
					break;
				case BCFState.BCF_ADVANCE_MODE00:
					comboBoxBCFAdvance.Enabled = true;
					labelBCFModeDesc.Text = StringTable.BCF_STR_ADVANCE_MODE;
					radioButtonBCFAdvanceMode.Checked = true;
					break;
				case BCFState.BCF_ADVANCE_MODE80:
					comboBoxBCFAdvance.Enabled = true;
					labelBCFModeDesc.Text = StringTable.BCF_STR_ADVANCE_MODE;
					radioButtonBCFAdvanceMode.Checked = true;
					break;
				case BCFState.BCF_ADVANCE_MODE50:
					comboBoxBCFAdvance.Enabled = true;
					labelBCFModeDesc.Text = StringTable.BCF_STR_ADVANCE_MODE;
					radioButtonBCFAdvanceMode.Checked = true;
					break;
				// The checkbox stays enabled here, so the user can switch the feature back on;
				// BCF_ENABLED then re-enables the radio buttons.
				case BCFState.BCF_DISABLE:
					radioButtonBCFMode.Enabled = false;
					radioButtonBCFSuperModo.Enabled = false;
					radioButtonBCFAdvanceMode.Enabled = false;
					checkBoxBCFEnable.Checked = false;
					labelBCFModeDesc.Text = StringTable.BCF_STR_DISTABLE;
					break;
				case BCFState.BCF_ENABLED:
					radioButtonBCFMode.Enabled = true;
					radioButtonBCFSuperModo.Enabled = true;
					radioButtonBCFAdvanceMode.Enabled = true;
					checkBoxBCFEnable.Enabled = true;
					buttonDefaul.Enabled = true;
					if(radioButtonBCFAdvanceMode.Checked)
					{
						comboBoxBCFAdvance.Enabled = true;
					}
					// Re-enters with the mode of whichever radio button is checked, so the
					// description text follows the selection.
					if(radioButtonBCFSuperModo.Checked)
					{
						UpdateSettingStat(BCFState.BCF_SUPER_MODE);
					}
					else if(radioButtonBCFMode.Checked)
					{
						UpdateSettingStat(BCFState.BCF_MODE);
					}
					else
					{
						UpdateSettingStat(BCFState.BCF_ADVANCE_MODE);
					}
					break;
				// Unchecks and disables everything and resets the selection to the first mode
				// radio, so a later BCF_ENABLED starts from that mode unless a parsed state
				// changes it.
				case BCFState.BCF_ALL_DISTABLE:
					checkBoxBCFEnable.Enabled = false;
					checkBoxBCFEnable.Checked = false;
					radioButtonBCFMode.Checked = true;
					radioButtonBCFMode.Enabled = false;
					radioButtonBCFSuperModo.Enabled = false;
					radioButtonBCFAdvanceMode.Enabled = false;
					buttonDefaul.Enabled = false;
					buttonApply.Enabled = false;
					updateBCFState = false;
					labelTilte1.Enabled = false;
					labelTitle2.Enabled = false;
					label1.Enabled = false;
					labelBCFModeDesc.Enabled = false;
					labelIconDesc.Enabled = false;
					break;
				// Unlike BCF_ALL_DISTABLE, the checked values and the labels are kept, so a
				// non-administrator still sees the stored setting.
				case BCFState.BCF_ALL_SET_DISABLE:
					checkBoxBCFEnable.Enabled = false;
					radioButtonBCFMode.Enabled = false;
					radioButtonBCFSuperModo.Enabled = false;
					radioButtonBCFAdvanceMode.Enabled = false;
					buttonDefaul.Enabled = false;
					buttonApply.Enabled = false;
					updateBCFState = false;
					break;
				case BCFState.BCF_BATTERY_READING:
					// Locks everything first, then overlays the reading message; the settings
					// after the call override what it set.
					UpdateSettingStat(BCFState.BCF_ALL_DISTABLE);
					labelBCFModeDesc.Text = "";
					buttonApply.Enabled = false;
					updateBCFState = false;
					radioButtonNoBattery.Text = StringTable.BCF_STR_BATTERY_READING;
					radioButtonNoBattery.Visible = true;
					comboBoxBCFAdvance.Enabled = false;
					buttonDefaul.Enabled = false;
					break;
				// Unchecks the box before the nested lock so that the final state reads as
				// disabled even after the nested call.
				case BCFState.BCF_BATTERY_NO_HAVE:
					checkBoxBCFEnable.Checked = false;
					UpdateSettingStat(BCFState.BCF_ALL_DISTABLE);
					labelBCFModeDesc.Text = "";
					buttonApply.Enabled = false;
					updateBCFState = false;
					radioButtonNoBattery.Text = StringTable.BCF_STR_BATTERY_NO_FOUND;
					radioButtonNoBattery.Visible = true;
					comboBoxBCFAdvance.Enabled = false;
					radioButtonBCFMode.Checked = true;
					buttonDefaul.Enabled = false;
					break;
				default:
					break;
			}
			// Cleared so the programmatic text change does not run as a user choice in
			// comboBoxBCFAdvance_SelectedIndexChanged.
			m_ComBoxEnable = false;
			// Runs for every state, so the combo always ends up showing m_BCFAdvanceValue even
			// while it is disabled.
			comboBoxBCFAdvance.Text = m_BCFAdvanceValue;
			m_ComBoxEnable = true;
			// Apply is enabled only when the form differs from m_CurrentBCFCommand: the enable flag
			// or the mode differs, or both are ModeOther and the advanced level differs.
			if(updateBCFState)
			{
				// Each GetSetInfo call builds a fresh command from the controls; for example,
				// stored Enable true with Mode080 and the super radio now checked gives ModeStatus
				// Mode050, so the modes differ and Apply is enabled.
				if(m_CurrentBCFCommand.Enable == GetSetInfo().Enable
					&& m_CurrentBCFCommand.ModeStatus == GetSetInfo().ModeStatus)
				{
					if(BCFReaderCommand.BCFMode.ModeOther == GetSetInfo().ModeStatus)
					{
						if(m_CurrentBCFCommand.AdvanceModeStatus 
							== GetSetInfo().AdvanceModeStatus)
						{
							buttonApply.Enabled = false;
						}
						else
						{
							buttonApply.Enabled = true;
						}
					}
					else
					{
						buttonApply.Enabled = false;
					}
				}
				else
				{
					buttonApply.Enabled = true;
				}
			}
			else
			{
				buttonApply.Enabled = false;
			}
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{    
			// A pending change is applied before closing; Apply then disables the button, so
			// Closing does not prompt unless the write failed.
			if(buttonApply.Enabled)
			{
				buttonApply_Click(sender,e);
			}      
			Close();
		}
		public void UpdateIconView()
		{   
			// Reading the AC state here means every caller gets a current plug decision, not just
			// WndProc.
			WinApi.GetACLineState(ref m_IsAConLine);
			// The charging icon is shown only for a supported machine with a battery, the feature
			// enabled and a known advanced level; otherwise the disabled icon.
			if(CheckBatteryOnLine() && CheckMachineEnabled() && m_CurrentBCFCommand.Enable
				&& m_CurrentBCFCommand.AdvanceModeStatus != BCFReaderCommand.BCFMode.ModeOther)
			{
				if(m_IsAConLine)
				{
					m_IconBCFStat = BCFState.BCF_ICON_PLUG_ON;
				}
				else
				{
					m_IconBCFStat = BCFState.BCF_ICON_PLUG_OFF;
				}
			}
			else
			{
				m_IconBCFStat = BCFState.BCF_ICON_PLUG_DISABLE;
			}
			UpdateIcon(m_IconBCFStat);            
		}
		/// <summary>
		/// The main mode is checked before the advanced level, so a 50 or 80 main mode wins over
		/// whatever the advanced field holds.
		/// </summary>
		private void UpdateIcon(BCFState ecoStat)
		{
			// The chosen icon state name is written to the console output.
			Console.WriteLine(ecoStat.ToString());
			// All three pictures are hidden first so that at most one is visible afterwards.
			pictureBox100.Visible = false;   
			pictureBox80.Visible = false;
			pictureBox50.Visible = false;
			try
			{
				switch(ecoStat)
				{
					// Plugged in shows one of the three charging pictures and hides
					// pictureBoxIcon; unplugged uses an image-list picture in pictureBoxIcon
					// instead.
					case BCFState.BCF_ICON_PLUG_ON:
						labelIconDesc.Text = StringTable.BCF_STR_ICON_LINKING;                    
						if(BCFReaderCommand.BCFMode.Mode050 == m_CurrentBCFCommand.ModeStatus)
						{
							pictureBox50.Visible = true;
						}
						else if(BCFReaderCommand.BCFMode.Mode080 == m_CurrentBCFCommand.ModeStatus)
						{
							pictureBox80.Visible = true;
						}
						else if(BCFReaderCommand.BCFMode.Mode050 
							== m_CurrentBCFCommand.AdvanceModeStatus)
						{
							pictureBox50.Visible = true;
						}
						else if(BCFReaderCommand.BCFMode.Mode080 
							== m_CurrentBCFCommand.AdvanceModeStatus)
						{
							pictureBox80.Visible = true;
						}
						else
						{
							pictureBox100.Visible = true;
						}
						pictureBoxIcon.Visible = false;
						labelIconDesc.Visible = true;
						break;
					case BCFState.BCF_ICON_PLUG_OFF:
						labelIconDesc.Text = StringTable.BCF_STR_ICON_STOP;
						if(BCFReaderCommand.BCFMode.Mode050 == m_CurrentBCFCommand.ModeStatus)
						{
							pictureBoxIcon.Image = imageListIcon.Images[ICON_PLUG_OFF50];
						}
						else if(BCFReaderCommand.BCFMode.Mode080 == m_CurrentBCFCommand.ModeStatus)
						{
							pictureBoxIcon.Image = imageListIcon.Images[ICON_PLUG_OFF80];
						}
						else if(BCFReaderCommand.BCFMode.Mode050 
							== m_CurrentBCFCommand.AdvanceModeStatus)
						{
							pictureBoxIcon.Image = imageListIcon.Images[ICON_PLUG_OFF50];
						}
						else if(BCFReaderCommand.BCFMode.Mode080 
							== m_CurrentBCFCommand.AdvanceModeStatus)
						{
							pictureBoxIcon.Image = imageListIcon.Images[ICON_PLUG_OFF80];
						}
						else
						{
							pictureBoxIcon.Image = imageListIcon.Images[ICON_PLUG_OFF100];
						}
						pictureBoxIcon.Visible = true;
						labelIconDesc.Visible = true;
						break;
					// The disabled case shows image 0 whatever the stored mode is.
					case BCFState.BCF_ICON_PLUG_DISABLE:
						labelIconDesc.Visible = true;
						pictureBoxIcon.Visible = true;
						pictureBoxIcon.Image = imageListIcon.Images[ICON_DISABLE];
						labelIconDesc.Text = StringTable.BCF_STR_ICON_DISATLC;
						break;
					default:
						break;
				}
			}
			catch
			{}
		}
		/// <summary>
		/// Click runs after the checkbox has toggled, so Checked here is the new value.
		/// </summary>
		private void checkBoxBCFEnable_Click(object sender, System.EventArgs e)
		{
			if(checkBoxBCFEnable.Checked)
			{
				UpdateSettingStat(BCFState.BCF_ENABLED);
			}
			else
			{
				UpdateSettingStat(BCFState.BCF_DISABLE);
			}
		}  

		private void buttonApply_Click(object sender, System.EventArgs e)
		{  
			// Disabled at once so a second click cannot apply again while a dialog is open.
			buttonApply.Enabled = false;
			// Built once from the controls, and this same value is checked, written and then
			// stored.
			int regCommand = GetSetInfo().Command;
			if(m_BCFControl.IsSetBCFAdvance(regCommand))
			{
				// Declining the confirmation restores the UI from the stored command and writes
				// nothing.
				if(!WriteConfirm(StringTable.BCF_STR_WRITE_CONFIRM))
				{
					BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
					bCFReaderCommand.Command = m_CSudLib.GetBCFMode();
					DisplayBatterySet(bCFReaderCommand);
					// The state is rebuilt from the stored command, so the user's unapplied choice
					// is dropped along with the write.
					BCFState bCFState = ParseInfo(m_CurrentBCFCommand.Command);
					UpdateSettingStat(bCFState);
					UpdateSettingStat(bCFState);
					return;
				}
			}

			// The write goes ahead whatever the ConfirmForm dialog returns; the dialog only
			// informs.
			if(m_BCFControl.IsStopChargeUp(regCommand))
			{
				if(m_CurrentSet.ConfirmFlag)
				{
					ConfirmForm form = new ConfirmForm(m_CurrentSet);
					form.ShowDialog();     
				}
			}  
			// On a failed write Apply is re-enabled so the unsaved change can be retried or
			// confirmed on close.
			if(!m_BCFControl.SetBCFState(regCommand))
			{
				MessageBox.Show(StringTable.BCF_STR_WRITE_EC_ERROR,
					StringTable.BCF_STR_TITLE, 
					MessageBoxButtons.OK, 
					MessageBoxIcon.Error);
				buttonApply.Enabled = true;
				return;
			}       
			// Stored only after a successful write, so the Apply comparison uses what was actually
			// set.
			m_CurrentBCFCommand.Command = regCommand;
			// One-shot refresh 5 seconds later, after the charge state has had time to change.
			timerUpdateIcon.Start();            
			UpdateIconView();
		}	

		private void buttonDefaul_Click(object sender, System.EventArgs e)
		{
			// The default comes from DateManager and is only shown; nothing is written until
			// Apply, which UpdateSettingStat enables when the default differs from the stored
			// command.
			int regCommand = DateManager.GetRegBCFDefaultInfo();
			BCFState bCFState = ParseInfo(regCommand);
			BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
			bCFReaderCommand.Command = m_CSudLib.GetBCFMode();
			DisplayBatterySet(bCFReaderCommand);
			// As at opening, BCF_ENABLED first enables the modes; passing through BCF_MODE then resets
			// the radio selection before the default state is applied.
			UpdateSettingStat(BCFState.BCF_ENABLED);
			UpdateSettingStat(BCFState.BCF_MODE);
			UpdateSettingStat(bCFState);
		}
		public bool WriteConfirm(string msg)
		{
			// Button2 makes No the default, so pressing Enter declines.
			return (DialogResult.Yes == MessageBox.Show(msg,
				StringTable.BCF_STR_TITLE, 
				MessageBoxButtons.YesNo, 
				MessageBoxIcon.Question, 
				MessageBoxDefaultButton.Button2));
		}

		private void comboBoxBCFAdvance_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(m_ComBoxEnable)
			{
				// Only user changes are taken; m_ComBoxModify is set in both cases so
				// ResetBatteryDisp leaves the combo alone after any change.
				m_BCFAdvanceValue = comboBoxBCFAdvance.Text;
				UpdateSettingStat(BCFState.BCF_ADVANCE_MODE);
			}
			m_ComBoxModify = true;
		}

		/// <summary>
		/// Polls every 5 seconds while the advanced level reads as ModeOther, then initialises
		/// once.
		/// </summary>
		private void timerReadEC_Tick(object sender, System.EventArgs e)
		{
			BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
			bCFReaderCommand.Command = m_CSudLib.GetBCFMode();
			if(bCFReaderCommand.AdvanceModeStatus != BCFReaderCommand.BCFMode.ModeOther)
			{
				timerReadEC.Stop();
				DisplayBatterySet(bCFReaderCommand);
				Init();
			}
		}

		private void FormSetting_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// An enabled Apply means unsaved changes; answering No cancels the close.
			if(buttonApply.Enabled)
			{
				if(!WriteConfirm(StringTable.BCF_STR_CANCLE_CONFIRM))
				{
					e.Cancel = true;
					return;
				}
			}
			// Runs whenever the close goes ahead.
			WinApi.CloseRegListen();
		}

		private void timerUpdateIcon_Tick(object sender, System.EventArgs e)
		{
			// Stopped first, so each Start after an Apply gives exactly one refresh.
			timerUpdateIcon.Stop();
			UpdateIconView();
		}
		/// <summary>
		/// With a count of 2 and a 4000 ms interval, re-reads happen at about 4 s and 8 s, and the
		/// tick at 12 s stops the timer.
		/// </summary>
		private void StartBatteryRead()
		{
			m_BatteryReadCount = 2;
			// Cleared so the coming re-reads may update the combo until the user picks a level
			// again.
			m_ComBoxModify = false;
			timerBatteryReader.Start();
		}

		private void timerBatteryReader_Tick(object sender, System.EventArgs e)
		{
			// A count of 2 gives two re-reads; the third tick finds 0 and stops the timer.
			if(m_BatteryReadCount > 0)
			{
				m_BatteryReadCount--;
				ResetBatteryDisp();
			}
			else
			{
				timerBatteryReader.Stop();
				return;
			}
		}
		/// <summary>
		/// Returns early when the hardware level matches the stored one, so the registry is only
		/// written on a real change.
		/// </summary>
		private void ResetBatteryDisp()
		{
			BCFReaderCommand bCFReaderCommand = new BCFReaderCommand();
			bCFReaderCommand.Command = m_CSudLib.GetBCFMode();
			if(m_CurrentBCFCommand.AdvanceModeStatus == bCFReaderCommand.AdvanceModeStatus)
			{
				return;
			}
			// Only the advanced level is taken from the hardware; the enable flag and the mode
			// stay as stored.
			m_CurrentBCFCommand.AdvanceModeStatus = bCFReaderCommand.AdvanceModeStatus;
			m_WaitRegNotify = false;
			DateManager.SetRegBCFInfo(m_CurrentBCFCommand.Command);
			// Blocks the UI for a second, then pumps messages so the notification from this write
			// is dispatched while m_WaitRegNotify is still false.
			Thread.Sleep(1000);
			Application.DoEvents();
			m_WaitRegNotify = true;
			// A level chosen by the user in the combo is not overwritten by the hardware reading.
			if(!m_ComBoxModify)
			{
				m_ComBoxEnable = false;
				// Sets m_BCFAdvanceValue from the new level and shows it, with m_ComBoxEnable off
				// so the change is not taken as a user selection.
				DisplayBatterySet(m_CurrentBCFCommand);
				comboBoxBCFAdvance.Text = m_BCFAdvanceValue;
				m_ComBoxEnable = true;
			}
			// The level may now differ, so the charging picture is chosen again.
			UpdateIconView();
		}

		/// <summary>
		/// Repaints the charging pictures every 2 seconds.
		/// </summary>
		private void timerReflesh_Tick(object sender, System.EventArgs e)
		{
			pictureBox50.Refresh();
			pictureBox80.Refresh();
			pictureBox100.Refresh();
		}

	}
}
