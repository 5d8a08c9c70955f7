/*
 * Runs a hidden main window that connects telephony line events to one call window per call. The
 * constructor builds BL, hands it this form, subscribes to BL's two call requests and starts a
 * background thread. Every 3 seconds that thread asks the UI thread to reread the extension from
 * the registry and reinitialise the lines when it has changed. The OnTAPIEvent handlers log on the
 * thread that raised them and pass all form work to the UI thread with BeginInvoke. There they
 * find or create CallData records, open fmCallData windows and rebuild the calls grid from
 * m_bl.TableCallData. Two timers reload contacts, and closing the form disposes BL.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using JulMar.Atapi;
using Microsoft.Win32;
using Serilog;

namespace RaldaLia
{
	/// <summary>
	/// Main form of the program, kept hidden and minimised; it owns the BL instance and forwards
	/// each call's line events to that call's own window.
	/// </summary>
	public class fmRaldaLia : Form, IDisposable
	{
		/// <summary>
		/// Business-logic object created in the constructor; every handler reads call records and
		/// line settings through it, and IDisposable.Dispose sets it to null.
		/// </summary>
		protected BL m_bl;

		/// <summary>
		/// Captured from the thread that builds the form, or a plain default context when that
		/// thread has none.
		/// </summary>
		private System.Threading.SynchronizationContext context;
		/// <summary>
		/// Background thread running RegistryCheck; the constructor starts it and nothing in this
		/// form stops it.
		/// </summary>
		private System.Threading.Thread registryThread;

		/// <summary>
		/// Set only in OnMakeNewOutgoingCall when its call could not be placed; read when TAPI
		/// reports an outbound call to that number.
		/// </summary>
		private DatevCallData lastDatevCallData;

		#region Form Controls
		private System.Windows.Forms.Button btnDial;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnDrop;
		private System.Windows.Forms.DataGridView gvActiveCalls;
		private System.Windows.Forms.ComboBox cbTAPILines;
		private System.Windows.Forms.ComboBox cbAddresses;
		private System.Windows.Forms.ListBox lbDebugStates;
		private System.Windows.Forms.Button btnClearDebugStates;
		private System.Windows.Forms.Label lblDedugCallStates;
		private System.Windows.Forms.Button btnHold;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ImageList imglCallDir;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		private System.Windows.Forms.ContextMenuStrip notifyIconContextMenu;
		private System.Windows.Forms.ToolStripMenuItem mnuShowCallList;
		private System.Windows.Forms.ToolStripMenuItem mnuCloseProg;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.CheckBox cdNeedDatevCallEvents;
		private System.Windows.Forms.RadioButton rbCallIn;
		private System.Windows.Forms.RadioButton rbCallOut;
		private DataGridViewTextBoxColumn CallDataState;
		private DataGridViewTextBoxColumn CallDirection;
		private DataGridViewTextBoxColumn ClientPhoneNumber;
		private DataGridViewTextBoxColumn ClientName;
		private DataGridViewTextBoxColumn BeginCall;
		private DataGridViewTextBoxColumn EndCall;
		private DataGridViewTextBoxColumn TapiCallID;
		private DataGridViewTextBoxColumn CallData;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Timer timerReloadPersons;
		private System.Windows.Forms.Timer timerReloadInstitutions;

		#endregion

		/// <summary>
		/// Exposes the line combo box so code outside the form can fill or read it.
		/// </summary>
		public ComboBox CBTAPILines
        {
			get { return this.cbTAPILines; }
        }

		/// <summary>
		/// The order of steps matters: the controls exist before they are resized, BL exists before
		/// SetMainForm and the event subscriptions, and InitLines runs last. A failure in the BL
		/// constructor is logged and rethrown, so no form is created.
		/// </summary>
		public fmRaldaLia()
		{
			InitializeComponent();

			this.Visible = false;
			// Starts at the minimum height, 220 with the designer values.
			this.Height = this.MinimumSize.Height;
			// With the designer minimum of 420x220, the form can grow to at most 920x720.
			this.MaximumSize = new Size(this.MinimumSize.Width + 500, this.MinimumSize.Height + 500);

			// The dial button, debug list, its label and its clear button are hidden and disabled,
			// which leaves the calls grid as the visible content.
			btnDial.Visible = false;
			btnDial.Enabled = false;
			btnClearDebugStates.Visible = false;
			btnClearDebugStates.Enabled = false;
			lbDebugStates.Visible = false;
			lbDebugStates.Enabled = false;
			lblDedugCallStates.Visible = false;
			lblDedugCallStates.Enabled = false;
			// The grid takes over the space of the hidden bottom button row, growing by 24 px.
			gvActiveCalls.Height = gvActiveCalls.Height + btnDial.Height; 
			// The grid is anchored to the bottom too, so it grows with the window.
			gvActiveCalls.Anchor |= AnchorStyles.Bottom;
			// Hides the tray icon that the designer set visible.
			notifyIcon.Visible = false;

			context = System.Threading.SynchronizationContext.Current;
			if (context == null)
			{
				// SynchronizationContext is null in a non-UI thread (e.g. registryThread), 
				// but we use BeginInvoke for UI control in other methods under the registryThread,
				// so we create SynchronizationContext.
				context = new System.Threading.SynchronizationContext();
			}

			try
			{
				m_bl = new BL();
			}
			catch (Exception e)
			{
				Log.Error("Couldn't initialize BL, exception: {0}", e.ToString());
				throw;
			}
			
			// Pass main form object to m_bl.
			m_bl.SetMainForm(this);

			// Start cycle for checking state of registry ("Extension" value).
			registryThread = new System.Threading.Thread(RegistryCheck);
			registryThread.IsBackground = true;
			registryThread.Start();

			// Both BL requests go to handlers that queue their work on the UI thread.
			m_bl.OnMakeNewOutgoingCall += OnMakeNewOutgoingCall;
			m_bl.OnDialIncomingCall += OnDialIncomingCall;

			// Lines start with the current extension; CheckExtension reinitialises them later
			// whenever the registry value differs from m_bl.TapiExtension.
			m_bl.InitLines();
		}


		#region Methods

		/// <summary>
		/// Runs only when the form is disposed through the IDisposable interface, such as in a
		/// using block. A direct Dispose() call goes to Dispose(bool) and keeps the event
		/// subscriptions.
		/// </summary>
		void IDisposable.Dispose()
		{
			m_bl.OnMakeNewOutgoingCall -= OnMakeNewOutgoingCall;
			m_bl.OnDialIncomingCall -= OnDialIncomingCall;

			m_bl.SetMainForm(null);
			m_bl = null;

			components.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// Infinite cycle for checking state of registry ("Extension" value) 
		/// </summary>
		private void RegistryCheck()
		{	
			// Runs for the process lifetime; as a background thread it does not keep the process
			// alive after the form closes.
			while (true)
			{
				// The first check comes 3 seconds after start and then one every 3 seconds; each
				// check only queues work on the UI thread, so this loop never waits for it.
				System.Threading.Thread.Sleep(3000);
				CheckExtension();					
			}
		}

		/// <summary>
		/// May be called from any thread. The registry read and InitLines run on the UI thread
		/// through BeginInvoke.
		/// </summary>
		public void CheckExtension()
        {
			// The registry read, the comparison and InitLines all run inside this delegate on the
			// UI thread, so they do not overlap with the other UI-thread handlers.
			System.Threading.ThreadStart uiUpdate = delegate ()
			{
				RegistryKey config = Registry.CurrentUser;
				// Opens the settings key under the current user; OpenSubKey returns null for a
				// missing key, which takes the logging branch.
				config = config.OpenSubKey(BL.regKey_PBXSettings);

				if (config != null)
				{
					string extension = "";
					object val = config.GetValue("user");
					// Closed so that the next pass reads the value anew (Mono's registry keeps an
					// open key's values as first read).
					config.Close();

					try
					{
						// A missing "user" value gives null here; the caught exception turns it
						// into an empty extension.
						extension = val.ToString();
					}
					catch
					{
						extension = "";
					}

					// Lines are reinitialised only when the extension changes, so the 3-second
					// poll does not reopen them on every pass.
					if (m_bl.TapiExtension != extension)
					{
						// For example, a change from "21" to "22" stores "22" and reinitialises
						// the lines; a missing value after "21" stores an empty string and also
						// reinitialises them.
						m_bl.TapiExtension = extension;
						m_bl.InitLines();
					}
				}
				else
				{
					Log.Error("Couldn't open registry key SOFTWARE\\Talrira\\CTIConnect\\Settings");
				}
			};

			// Call in main thread:
			BeginInvoke(uiUpdate);
		}
		#endregion


		/// <summary>
		/// Manual path for an outgoing call; the constructor hides and disables this button.
		/// </summary>
		private void btnDial_Click(object sender, EventArgs e)
		{
			// The checkbox value is passed to the constructor; when it is unchecked, the number
			// and name start empty.
			CallData fd = new CallData(cdNeedDatevCallEvents.Checked);
			fd.DatevDirection = DatevCtiBuddyLib.ENUM_DIRECTION.eDirOutgoing;
			if (fd.NeedDatevCallEvents == false)
			{
				fd.DatevPhoneNumber = "";
				fd.DatevClientName = "";
			}

			// The grid is refreshed after the fmCallData window is constructed and before it is
			// shown, so it lists whatever m_bl.TableCallData holds at that point.
			fmCallData f = new fmCallData(m_bl, fd);
			GVActiveCallsRefresh();
			f.Show();
		}

		/// <summary>
		/// Load runs before the form is first shown, so hiding here keeps the window off screen at
		/// start.
		/// </summary>
		private void fmRaldaLia_Load(object sender, EventArgs e)
		{
			this.Hide();  // Форма остается диспетчерезированной, но она невидна.
		}

		// Deinit objects and threads on close app.
		private void fmRaldaLia_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Releases the lines and other BL resources once the form has closed.
			m_bl.Dispose();
		}

		// When the user switches TAPI we need to choose a new one.
		private void cbTAPIDevices_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The combo box items are TapiLine objects, cast back here.
			JulMar.Atapi.TapiLine line = (JulMar.Atapi.TapiLine)cbTAPILines.SelectedItem;
			Log.Information("Tapi selected index changed: line {0}", line.Id);
			// The chosen line becomes BL's current line, and its addresses refill the address
			// combo box; cbAddresses_SelectedIndexChanged then sets the current address when that
			// selection changes.
			m_bl.CurTapiLine = line;

			cbAddresses.DataSource = line.Addresses;
			cbAddresses.SelectedItem = 0;
		}

		private void cbAddresses_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Keeps BL's current address in step with the address combo box.
			m_bl.CurTapiAddress = (JulMar.Atapi.TapiAddress)cbAddresses.SelectedItem;
		}

		private void btnClearDebugStates_Click(object sender, EventArgs e)
		{
			lbDebugStates.Items.Clear();
		}

		private void fmRaldaLia_Resize(object sender, EventArgs e)
		{
			// A minimised window is hidden; mnuShowCallList_Click shows it again and restores it
			// to Normal.
			if (WindowState == FormWindowState.Minimized)
				Hide();
		}

		private void notifyIcon_DoubleClick(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Closes the form, which raises FormClosing and then FormClosed, where BL is disposed.
		/// </summary>
		private void mnuCloseProg_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void mnuShowCallList_Click(object sender, EventArgs e)
		{
			Show();
			WindowState = FormWindowState.Normal;
		}

		private void fmRaldaLia_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Closing is never cancelled, so the window's close button ends the program just as
			// "Exit" does.
			e.Cancel = false;
		}

		/// <summary>
		/// Runs on the form's normal disposal; it releases only the designer components and leaves
		/// the BL event subscriptions in place.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout: creates all controls, wires their handlers and sets the form to start
		/// minimised with a 420x220 minimum size; both reload timers start enabled here.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmRaldaLia));
			this.btnDial = new System.Windows.Forms.Button();
			this.btnDrop = new System.Windows.Forms.Button();
			this.gvActiveCalls = new System.Windows.Forms.DataGridView();
			this.CallDataState = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.CallDirection = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.ClientPhoneNumber = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.ClientName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.BeginCall = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.EndCall = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.TapiCallID = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.CallData = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.cbTAPILines = new System.Windows.Forms.ComboBox();
			this.cbAddresses = new System.Windows.Forms.ComboBox();
			this.lbDebugStates = new System.Windows.Forms.ListBox();
			this.lblDedugCallStates = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.imglCallDir = new System.Windows.Forms.ImageList(this.components);
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.notifyIconContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuShowCallList = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCloseProg = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.btnHold = new System.Windows.Forms.Button();
			this.btnClearDebugStates = new System.Windows.Forms.Button();
			this.cdNeedDatevCallEvents = new System.Windows.Forms.CheckBox();
			this.rbCallIn = new System.Windows.Forms.RadioButton();
			this.rbCallOut = new System.Windows.Forms.RadioButton();
			this.button1 = new System.Windows.Forms.Button();
			this.timerReloadPersons = new System.Windows.Forms.Timer(this.components);
			this.timerReloadInstitutions = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.gvActiveCalls)).BeginInit();
			this.notifyIconContextMenu.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnDial
			// 
			this.btnDial.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnDial.AutoEllipsis = true;
			this.btnDial.BackColor = System.Drawing.Color.Transparent;
			this.btnDial.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.btnDial.Image = ((System.Drawing.Image)(resources.GetObject("btnDial.Image")));
			this.btnDial.Location = new System.Drawing.Point(4, 270);
			this.btnDial.Name = "btnDial";
			this.btnDial.Size = new System.Drawing.Size(24, 24);
			this.btnDial.TabIndex = 0;
			this.btnDial.UseVisualStyleBackColor = false;
			this.btnDial.Click += new System.EventHandler(this.btnDial_Click);
			// 
			// btnDrop
			// 
			this.btnDrop.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnDrop.BackColor = System.Drawing.Color.Transparent;
			this.btnDrop.Image = ((System.Drawing.Image)(resources.GetObject("btnDrop.Image")));
			this.btnDrop.Location = new System.Drawing.Point(34, 270);
			this.btnDrop.Name = "btnDrop";
			this.btnDrop.Size = new System.Drawing.Size(24, 24);
			this.btnDrop.TabIndex = 1;
			this.btnDrop.UseVisualStyleBackColor = false;
			this.btnDrop.Visible = false;
			// 
			// gvActiveCalls
			// 
			this.gvActiveCalls.AccessibleName = "Anrufprotokoll";
			this.gvActiveCalls.AllowUserToAddRows = false;
			this.gvActiveCalls.AllowUserToDeleteRows = false;
			this.gvActiveCalls.AllowUserToResizeRows = false;
			this.gvActiveCalls.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.gvActiveCalls.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.gvActiveCalls.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.CallDataState,
            this.CallDirection,
            this.ClientPhoneNumber,
            this.ClientName,
            this.BeginCall,
            this.EndCall,
            this.TapiCallID,
            this.CallData});
			this.gvActiveCalls.Location = new System.Drawing.Point(4, 31);
			this.gvActiveCalls.Name = "gvActiveCalls";
			this.gvActiveCalls.ReadOnly = true;
			this.gvActiveCalls.RowHeadersVisible = false;
			this.gvActiveCalls.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.AutoSizeToDisplayedHeaders;
			this.gvActiveCalls.RowTemplate.Height = 18;
			this.gvActiveCalls.RowTemplate.ReadOnly = true;
			this.gvActiveCalls.Size = new System.Drawing.Size(597, 119);
			this.gvActiveCalls.StandardTab = true;
			this.gvActiveCalls.TabIndex = 16;
			this.gvActiveCalls.TabStop = false;
			this.gvActiveCalls.CellEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.gvActiveCalls_CellEnter);
			// 
			// CallDataState
			// 
			this.CallDataState.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.CallDataState.FillWeight = 54F;
			this.CallDataState.HeaderText = "Zustand";
			this.CallDataState.Name = "CallDataState";
			this.CallDataState.ReadOnly = true;
			this.CallDataState.Width = 50;
			// 
			// CallDirection
			// 
			this.CallDirection.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.CallDirection.FillWeight = 54F;
			this.CallDirection.HeaderText = "Richtung";
			this.CallDirection.Name = "CallDirection";
			this.CallDirection.ReadOnly = true;
			this.CallDirection.Width = 75;
			// 
			// ClientPhoneNumber
			// 
			this.ClientPhoneNumber.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.ClientPhoneNumber.HeaderText = "Telefonnummer";
			this.ClientPhoneNumber.Name = "ClientPhoneNumber";
			this.ClientPhoneNumber.ReadOnly = true;
			this.ClientPhoneNumber.Width = 105;
			// 
			// ClientName
			// 
			this.ClientName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
			this.ClientName.HeaderText = "Adressatenname";
			this.ClientName.Name = "ClientName";
			this.ClientName.ReadOnly = true;
			// 
			// BeginCall
			// 
			this.BeginCall.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.BeginCall.FillWeight = 120F;
			this.BeginCall.HeaderText = "Beginn";
			this.BeginCall.Name = "BeginCall";
			this.BeginCall.ReadOnly = true;
			this.BeginCall.Width = 110;
			// 
			// EndCall
			// 
			this.EndCall.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.EndCall.FillWeight = 120F;
			this.EndCall.HeaderText = "Ende";
			this.EndCall.Name = "EndCall";
			this.EndCall.ReadOnly = true;
			this.EndCall.Width = 110;
			// 
			// TapiCallID
			// 
			this.TapiCallID.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.TapiCallID.FillWeight = 150F;
			this.TapiCallID.HeaderText = "TapiCallID";
			this.TapiCallID.Name = "TapiCallID";
			this.TapiCallID.ReadOnly = true;
			this.TapiCallID.Visible = false;
			this.TapiCallID.Width = 81;
			// 
			// CallData
			// 
			this.CallData.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
			this.CallData.FillWeight = 150F;
			this.CallData.HeaderText = "CallData";
			this.CallData.Name = "CallData";
			this.CallData.ReadOnly = true;
			this.CallData.Visible = false;
			this.CallData.Width = 72;
			// 
			// cbTAPILines
			// 
			this.cbTAPILines.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cbTAPILines.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbTAPILines.FormattingEnabled = true;
			this.cbTAPILines.Location = new System.Drawing.Point(64, 4);
			this.cbTAPILines.Name = "cbTAPILines";
			this.cbTAPILines.Size = new System.Drawing.Size(346, 21);
			this.cbTAPILines.TabIndex = 9;
			this.cbTAPILines.SelectedIndexChanged += new System.EventHandler(this.cbTAPIDevices_SelectedIndexChanged);
			// 
			// cbAddresses
			// 
			this.cbAddresses.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.cbAddresses.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbAddresses.FormattingEnabled = true;
			this.cbAddresses.Location = new System.Drawing.Point(483, 4);
			this.cbAddresses.Name = "cbAddresses";
			this.cbAddresses.Size = new System.Drawing.Size(118, 21);
			this.cbAddresses.TabIndex = 10;
			this.cbAddresses.SelectedIndexChanged += new System.EventHandler(this.cbAddresses_SelectedIndexChanged);
			// 
			// lbDebugStates
			// 
			this.lbDebugStates.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lbDebugStates.FormattingEnabled = true;
			this.lbDebugStates.IntegralHeight = false;
			this.lbDebugStates.Location = new System.Drawing.Point(4, 169);
			this.lbDebugStates.Name = "lbDebugStates";
			this.lbDebugStates.Size = new System.Drawing.Size(597, 94);
			this.lbDebugStates.TabIndex = 11;
			// 
			// lblDedugCallStates
			// 
			this.lblDedugCallStates.AutoSize = true;
			this.lblDedugCallStates.Location = new System.Drawing.Point(1, 153);
			this.lblDedugCallStates.Name = "lblDedugCallStates";
			this.lblDedugCallStates.Size = new System.Drawing.Size(93, 13);
			this.lblDedugCallStates.TabIndex = 14;
			this.lblDedugCallStates.Text = "Dedug Call states:";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(2, 7);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(59, 13);
			this.label1.TabIndex = 17;
			this.label1.Text = "TAPI Linie:";
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(429, 7);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(48, 13);
			this.label2.TabIndex = 18;
			this.label2.Text = "Adresse:";
			// 
			// imglCallDir
			// 
			this.imglCallDir.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imglCallDir.ImageStream")));
			this.imglCallDir.TransparentColor = System.Drawing.Color.Transparent;
			this.imglCallDir.Images.SetKeyName(0, "Трубка_зеленая_Out.png");
			this.imglCallDir.Images.SetKeyName(1, "Трубка_зеленая_In.png");
			// 
			// notifyIcon
			// 
			this.notifyIcon.ContextMenuStrip = this.notifyIconContextMenu;
			this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
			this.notifyIcon.Text = "BrataTor";
			this.notifyIcon.Visible = true;
			// 
			// notifyIconContextMenu
			// 
			this.notifyIconContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuShowCallList,
            this.mnuCloseProg,
            this.toolStripMenuItem1});
			this.notifyIconContextMenu.Name = "notifyIconContextMenu";
			this.notifyIconContextMenu.Size = new System.Drawing.Size(153, 54);
			// 
			// mnuShowCallList
			// 
			this.mnuShowCallList.Name = "mnuShowCallList";
			this.mnuShowCallList.Size = new System.Drawing.Size(152, 22);
			this.mnuShowCallList.Text = "Show list of calls";
			this.mnuShowCallList.Click += new System.EventHandler(this.mnuShowCallList_Click);
			// 
			// mnuCloseProg
			// 
			this.mnuCloseProg.Name = "mnuCloseProg";
			this.mnuCloseProg.Size = new System.Drawing.Size(152, 22);
			this.mnuCloseProg.Text = "Exit";
			this.mnuCloseProg.Click += new System.EventHandler(this.mnuCloseProg_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			this.toolStripMenuItem1.Size = new System.Drawing.Size(149, 6);
			// 
			// btnHold
			// 
			this.btnHold.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnHold.BackColor = System.Drawing.Color.Transparent;
			this.btnHold.Image = ((System.Drawing.Image)(resources.GetObject("btnHold.Image")));
			this.btnHold.Location = new System.Drawing.Point(64, 270);
			this.btnHold.Name = "btnHold";
			this.btnHold.Size = new System.Drawing.Size(24, 24);
			this.btnHold.TabIndex = 15;
			this.btnHold.UseVisualStyleBackColor = false;
			this.btnHold.Visible = false;
			// 
			// btnClearDebugStates
			// 
			this.btnClearDebugStates.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClearDebugStates.Image = global::RaldaLia.Properties.Resources.Delphi_7_16__5;
			this.btnClearDebugStates.Location = new System.Drawing.Point(577, 270);
			this.btnClearDebugStates.Name = "btnClearDebugStates";
			this.btnClearDebugStates.Size = new System.Drawing.Size(24, 24);
			this.btnClearDebugStates.TabIndex = 12;
			this.btnClearDebugStates.UseVisualStyleBackColor = true;
			this.btnClearDebugStates.Click += new System.EventHandler(this.btnClearDebugStates_Click);
			// 
			// cdNeedDatevCallEvents
			// 
			this.cdNeedDatevCallEvents.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cdNeedDatevCallEvents.AutoSize = true;
			this.cdNeedDatevCallEvents.Location = new System.Drawing.Point(104, 275);
			this.cdNeedDatevCallEvents.Name = "cdNeedDatevCallEvents";
			this.cdNeedDatevCallEvents.Size = new System.Drawing.Size(131, 17);
			this.cdNeedDatevCallEvents.TabIndex = 19;
			this.cdNeedDatevCallEvents.Text = "NeedDatevCallEvents";
			this.cdNeedDatevCallEvents.UseVisualStyleBackColor = true;
			this.cdNeedDatevCallEvents.Visible = false;
			// 
			// rbCallIn
			// 
			this.rbCallIn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.rbCallIn.AutoSize = true;
			this.rbCallIn.Location = new System.Drawing.Point(266, 274);
			this.rbCallIn.Name = "rbCallIn";
			this.rbCallIn.Size = new System.Drawing.Size(68, 17);
			this.rbCallIn.TabIndex = 20;
			this.rbCallIn.Text = "Incoming";
			this.rbCallIn.UseVisualStyleBackColor = true;
			this.rbCallIn.Visible = false;
			// 
			// rbCallOut
			// 
			this.rbCallOut.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.rbCallOut.AutoSize = true;
			this.rbCallOut.Checked = true;
			this.rbCallOut.Location = new System.Drawing.Point(357, 274);
			this.rbCallOut.Name = "rbCallOut";
			this.rbCallOut.Size = new System.Drawing.Size(68, 17);
			this.rbCallOut.TabIndex = 21;
			this.rbCallOut.TabStop = true;
			this.rbCallOut.Text = "Outgoing";
			this.rbCallOut.UseVisualStyleBackColor = true;
			this.rbCallOut.Visible = false;
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.button1.Location = new System.Drawing.Point(431, 271);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(37, 23);
			this.button1.TabIndex = 22;
			this.button1.Text = "pers";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Visible = false;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// timerReloadPersons
			// 
			this.timerReloadPersons.Enabled = true;
			this.timerReloadPersons.Interval = 600000;
			this.timerReloadPersons.Tick += new System.EventHandler(this.timerReloadPersons_Tick);
			// 
			// timerReloadInstitutions
			// 
			this.timerReloadInstitutions.Enabled = true;
			this.timerReloadInstitutions.Interval = 14400000;
			this.timerReloadInstitutions.Tick += new System.EventHandler(this.timerReloadInstitutions_Tick);
			// 
			// fmRaldaLia
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(604, 296);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.rbCallOut);
			this.Controls.Add(this.rbCallIn);
			this.Controls.Add(this.cdNeedDatevCallEvents);
			this.Controls.Add(this.btnDial);
			this.Controls.Add(this.btnDrop);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.gvActiveCalls);
			this.Controls.Add(this.btnHold);
			this.Controls.Add(this.lblDedugCallStates);
			this.Controls.Add(this.btnClearDebugStates);
			this.Controls.Add(this.lbDebugStates);
			this.Controls.Add(this.cbAddresses);
			this.Controls.Add(this.cbTAPILines);
			this.DoubleBuffered = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(420, 220);
			this.Name = "fmRaldaLia";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "BrataTor";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fmRaldaLia_FormClosing);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.fmRaldaLia_FormClosed);
			this.Load += new System.EventHandler(this.fmRaldaLia_Load);
			this.Resize += new System.EventHandler(this.fmRaldaLia_Resize);
			((System.ComponentModel.ISupportInitialize)(this.gvActiveCalls)).EndInit();
			this.notifyIconContextMenu.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		// -----------------------------------------------------------------------------------------------------

		
		public void OnTAPIEvent_LineStateChanged(object sender, LineInfoChangeEventArgs e)
		{
			// Logged on the TAPI thread before any marshalling.
			Log.Information("Tapi line state changed ({0}): {1}", e.Change.ToString(), e.Line.Addresses);
			System.Threading.ThreadStart uiUpdate = delegate ()
			{
			};

			// Call in main thread:
			BeginInvoke(uiUpdate);
		}

		/// <summary>
		/// TAPI raises its events off the UI thread, so all form and grid work is marshalled
		/// through BeginInvoke.
		/// </summary>
		public void OnTAPIEvent_NewIncomingCall(object sender, NewCallEventArgs e)
		{
			// Call in main thread:
			System.Threading.ThreadStart uiUpdate = delegate ()
			{
				// This direction text is used only in the log line below.
				string callDir = string.Empty;
				switch (e.Call.CallOrigin)
				{
					case CallOrigins.Outbound:
						callDir    = "Out";
						break;
					case CallOrigins.Inbound:
						callDir = "In";
						break;
					default:
						callDir = "Unknown";
						break;
				}

				Log.Information("New call: id=0x{0:X}, CallDir={1}, State={2}, CallerId={3}, CallerName={4}, CalledId={5}, CalledName={6}, RelatedId={7}, TrunkId={8}",
					e.Call.Id,
					callDir,
					e.Call.CallState.ToString(),
					e.Call.CallerId,
					e.Call.CallerName,
					e.Call.CalledId,
					e.Call.CalledName,
					e.Call.RelatedId,
					e.Call.TrunkId);

				Log.Information("Current TAPI extension: {0}", m_bl.CurTapiLineExtension);

				// Counts as inbound when TAPI reports an inbound origin, or when the caller is not
				// our extension but the called party is. Everything else, including an unknown
				// origin, takes the outbound branch.
				if (e.Call.CallOrigin == CallOrigins.Inbound || (e.Call.CallerId != m_bl.CurTapiLineExtension && e.Call.CalledId == m_bl.CurTapiLineExtension))
				{
					Log.Information("Inbound call");

					// For an inbound call the other party is the caller.
					string clientName = e.Call.CallerName;
					string clientPhone = e.Call.CallerId;

					// Inbound calls are built with false and outbound ones with true, matching the
					// NeedDatevCallEvents flag set in btnDial_Click.
					CallData fd = new CallData(false);
					// The TAPI call is attached to the record, and the later handlers look records
					// up by e.Call.Id through m_bl.GetCallData.
					fd.ActiveCallDataState = RaldaLia.CallData.ActiveCallDataStateType.OFFERED;
					fd.TapiCallData = e.Call;
					fd.DatevDirection = DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming;
					fd.DatevCallState = DatevCtiBuddyLib.ENUM_CALLSTATE.eCSOffered;
					fd.DatevPhoneNumber = clientPhone;
					fd.DatevClientName = clientName;
					// Sets this application's privilege on the call to monitoring.
					e.Call.Privilege = Privilege.Monitor;

					// Each new call gets its own fmCallData window, shown before the grid is
					// refreshed.
					fmCallData f = new fmCallData(m_bl, fd);
					f.Show();

					GVActiveCallsRefresh();
				}
				else
				{
					Log.Information("Outbound call");
					// For an outbound call the other party is the called side.
					string clientName = e.Call.CalledName;
					string clientPhone = e.Call.CalledId;

					CallData fd = new CallData(true);
					fd.ActiveCallDataState = RaldaLia.CallData.ActiveCallDataStateType.OFFERED;
					fd.TapiCallData = e.Call;
					// Attaches the data of the most recent OnMakeNewOutgoingCall request, once and
					// only to a call to the number it asked for; other calls keep their own record.
					if (lastDatevCallData != null && m_bl.CorrectPhoneNum(lastDatevCallData.CalledNumber) == m_bl.CorrectPhoneNum(clientPhone))
					{
						// Clearing the field after use means a second outbound call to the same
						// number gets no attached data; the numbers match only when
						// CorrectPhoneNum returns equal strings for both.
						fd.DatevCallData = lastDatevCallData;
						lastDatevCallData = null;
					}
					fd.DatevDirection = DatevCtiBuddyLib.ENUM_DIRECTION.eDirOutgoing;
					fd.DatevCallState = DatevCtiBuddyLib.ENUM_CALLSTATE.eCSOffered;
					fd.DatevPhoneNumber = clientPhone;
					fd.DatevClientName = clientName;
					e.Call.Privilege = Privilege.Monitor;

					fmCallData f = new fmCallData(m_bl, fd);
					f.Show();

					GVActiveCallsRefresh();
				}

			};

			BeginInvoke(uiUpdate);
		}

		
		public void OnTAPIEvent_Ringing(object sender, System.EventArgs e)
		{
			System.Threading.ThreadStart uiUpdate = delegate ()
			{
				Log.Information("Ringing");
			};

			BeginInvoke(uiUpdate);
		}

		public void OnTAPIEvent_CallInfoChange(object sender, CallInfoChangeEventArgs e)
		{
			// Logged on the raising thread; the lookup and forwarding happen later on the UI
			// thread.
			Log.Information("Call info changed: CallId={0}, CallerId={1}, CalledId={2}, ConnectedId={3}", 
				e.Call.Id,
				e.Call.CallerId,
				e.Call.CalledId,
				e.Call.ConnectedId);

			System.Threading.ThreadStart uiUpdate = delegate ()
			{
				// Calls that m_bl does not track are ignored.
				CallData cd = m_bl.GetCallData(e.Call.Id);
				if (cd == null)
				{
					return;
				}

				// Forwards the event unchanged to the call's own window, which handles the
				// details.
				cd.Form.OnTAPIEvent_CallInfoChange(sender, e);
			};

			BeginInvoke(uiUpdate);
		}

		
		public void OnTAPIEvent_CallStateChange(object sender, CallStateEventArgs e)
		{
			Log.Information("Call state changed: CallId={0}, CallState={1}", e.Call.Id, e.CallState);

			System.Threading.ThreadStart uiUpdate = delegate ()
			{
				// Only events for tracked calls that have a window are forwarded; other events are
				// dropped after the log line above.
				CallData cd = m_bl.GetCallData(e.Call.Id);
				if (cd != null)
				{
					if (cd.Form != null)
                    {
						cd.Form.OnTAPIEvent_CallStateChange(sender, e);
					}
				}
			};

			BeginInvoke(uiUpdate);
		}

		

		/// <summary>
		/// Handles BL's request to place an outgoing call; all of the work is queued on the UI
		/// thread with BeginInvoke.
		/// </summary>
		public void OnMakeNewOutgoingCall(CallData cd)
		{
			System.Threading.ThreadStart uiUpdate = delegate ()
			{
				Log.Information("Making new outgoing call");

				lastDatevCallData = cd.DatevCallData;

				// The TAPI call is attached before the window is built, so the new fmCallData
				// receives it. DATEV's record is held for a later outbound call only when no
				// call could be placed here.
				cd.TapiCallData = m_bl.CurTapiAddress_MakeCall(cd.DatevPhoneNumber);
				if (cd.TapiCallData != null)
					lastDatevCallData = null;
				fmCallData f = new fmCallData(m_bl, cd);
				f.Show();

				GVActiveCallsRefresh();

				// Triggered only after Show, so the call window is already on screen when dialling
				// starts.
				f.DoOutgoingCallClick();

			};

			BeginInvoke(uiUpdate);
		}

		/// <summary>
		/// Brings a call's existing window (cd.Form) to the front and triggers its dial action on
		/// the UI thread; any exception, including one from a missing window, is logged and not
		/// rethrown.
		/// </summary>
		public void OnDialIncomingCall(CallData cd)
		{
			// Call in main thread:
			System.Threading.ThreadStart uiUpdate = delegate ()
			{
				Log.Information("Dialing incoming call");

				try
				{
					fmCallData f = cd.Form;
					// The window is shown and activated before DoDialClick, so it is in front when
					// its dial action runs.
					f.Show();

					f.Activate();

					f.DoDialClick();

					GVActiveCallsRefresh();
				}
				catch (Exception e)
                {
					Log.Error("Exception: {0}", e.ToString());
				}
			};

			BeginInvoke(uiUpdate);
		}
		
		/// <summary>
		/// Touches the grid, so it must run on the UI thread; every call to it in this form comes
		/// from a UI event handler or a BeginInvoke delegate.
		/// </summary>
		internal void GVActiveCallsRefresh()
		{
			// The grid is rebuilt from scratch on every refresh; no row survives between calls.
			gvActiveCalls.Rows.Clear();

			int addRowNum;
			foreach (CallData callData in m_bl.TableCallData)
			{
				// Rows.Add returns the index of the new row, which is used to fill its cells by
				// column name.
				addRowNum = gvActiveCalls.Rows.Add();

				gvActiveCalls.Rows[addRowNum].Cells["CallDataState"].Value = callData.ActiveCallDataStateStr;
				gvActiveCalls.Rows[addRowNum].Cells["CallDirection"].Value = callData.DatevDirectionStr;
				gvActiveCalls.Rows[addRowNum].Cells["ClientName"].Value    = callData.DatevClientName;
				gvActiveCalls.Rows[addRowNum].Cells["ClientPhoneNumber"].Value = callData.DatevPhoneNumber;

				// DateTime.MinValue means the call has not started, so the cell is left blank.
				if (!string.IsNullOrEmpty(callData.BeginCallStr)
					&& callData.BeginCall != DateTime.MinValue)
				{
					gvActiveCalls.Rows[addRowNum].Cells["BeginCall"].Value = callData.BeginCallStr;
				}

				if (!string.IsNullOrEmpty(callData.EndCallStr)
					&& callData.EndCall != DateTime.MinValue)
				{
					gvActiveCalls.Rows[addRowNum].Cells["EndCall"].Value = callData.EndCallStr;
				}

				// link to call data object
				gvActiveCalls.Rows[addRowNum].Cells["CallData"].Value = callData;
			}
		}

		private CallData GetActiveCallData(int tapiCallId)
        {
			return m_bl.GetCallData(tapiCallId);
		}

		private void gvActiveCalls_CellEnter(object sender, DataGridViewCellEventArgs e)
		{
			// Entering a row brings that call's window to the front; rows without data or without
			// a window are skipped.
			CallData cd = (CallData)gvActiveCalls.Rows[e.RowIndex].Cells["CallData"].Value;
			if (cd == null)
			{
				return;
			}

			fmCallData fm = cd.Form;
			if (fm == null)
			{
				return;
			}

			fm.Activate();
		}

		/// <summary>
		/// Advances the enumerator num+1 times. With num = 1 it moves twice and returns the second
		/// image, keyed "Трубка_зеленая_In.png".
		/// </summary>
		public Bitmap imglCallDir_Get(int num)
		{
			// Reset puts the enumerator before the first image, so the first MoveNext of the loop
			// lands on index 0.
			IEnumerator enumerator = this.imglCallDir.Images.GetEnumerator();
			enumerator.Reset();
			for (int i = 0; i <= num; i++)
			{
				enumerator.MoveNext();
			}
			return (Bitmap)enumerator.Current;
		}

		/// <summary>
		/// Hidden button that runs the same person reload as the 10-minute timer.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			m_bl.ReloadContacts_Persons();
		}

		private void timerReloadPersons_Tick(object sender, EventArgs e)
		{
			// Fires every 600000 ms, which is 10 minutes.
			m_bl.ReloadContacts_Persons();
		}

		private void timerReloadInstitutions_Tick(object sender, EventArgs e)
		{
			// Fires every 14400000 ms, which is 4 hours.
			m_bl.ReloadContacts_Institutions();
		}
	}
}
