/*
 * Shows one telephone call in a small popup window and keeps the call's record, the accounting
 * software and the main window up to date while the call runs. The constructor links the form to a
 * CallData, lays it out by call direction, looks up the caller among the loaded contacts for
 * incoming calls, then adds the call to the BL table and the history. TAPI events arrive on other
 * threads through the two OnTAPIEvent handlers and are posted with BeginInvoke to the UI thread.
 * There ChangeButtons refreshes the buttons and the state handler records start and end, sends
 * state changes and rewrites the history. Three timers share the form's state: a 500 ms timer
 * saves the note after a quiet period and blinks the hold icon, a one-second timer updates the
 * caption with the duration, and a one-second timer closes the window after the call ends. Closing
 * the window hangs up a call whose Drop button is still enabled and removes the call from the BL
 * table.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Runtime.InteropServices;
using Serilog;
using RaldaLia.Properties;

namespace RaldaLia
{
    /// <summary>
    /// One popup per call. The constructor refuses a CallData that already carries a form, and the
    /// class adds an explicit IDisposable.Dispose next to the Form's own Dispose(bool).
    /// </summary>
    public class fmCallData : System.Windows.Forms.Form, IDisposable
    {
        /// <summary>
        /// Shared business logic, used for telephony actions, contact lists, notifications and
        /// history. It is set in the constructor and nulled by IDisposable.Dispose, and FormClosing
        /// checks for that.
        /// </summary>
        protected BL m_bl;
        /// <summary>
        /// The call shown by this form. The form writes the contact, note, state and times back
        /// into it, and the BL reads them for history and notifications.
        /// </summary>
        private CallData callData;
        private SynchronizationContext context = null;

        private const double MaxPeriod_KeyPress_sec = 3.0;  // таймаут нажатия кнопки на клавиатуре (в сек.)
        /// <summary>
        /// Seconds since the last key release in the note editor. txtCallNote_KeyUp sets it to zero
        /// and each note-saver tick adds about half a second, so it counts only the quiet time
        /// after typing.
        /// </summary>
        double curPeriod_KeyPress_sec;

        /// <summary>
        /// The same glyph the designer puts on btnHold. It is kept here so the hold button can get
        /// its icon back after the blink has emptied the text.
        /// </summary>
        private const string btnHold_Text = "\uf04c";

        private const int MaxPeriod_FormClose = 3;  // таймаут закрытия формы (в сек.)
        /// <summary>
        /// Counts ticks of timerCloseForm once it is enabled. Nothing resets it, so after the limit
        /// every later tick tries to close again.
        /// </summary>
        int curPeriod_FormClose;

        /// <summary>
        /// Zero until the first tick of timerCallDuration. SetFormCaption leaves the duration out
        /// of the caption while it is zero.
        /// </summary>
        TimeSpan callDuration;

        /// <summary>
        /// Set by the first Connected event. It separates a connected call from one that ended
        /// while ringing, and it stops later Connected events from restarting the call.
        /// </summary>
        bool isCallStarted;
        /// <summary>
        /// Set by the first Disconnected or Idle event, so the end bookkeeping runs once even when
        /// both events arrive.
        /// </summary>
        bool isCallFinished;

        /// <summary>
        /// Tells cmbClientName_ContactChanged whether a new-call notice has already been sent.
        /// After that, a contact change is reported as a changed addressee.
        /// </summary>
        bool isDatevCallEventsStarted;

        /// <summary>
        /// Win32 mouse_event flags. The code combines only the left-button down and up flags.
        /// </summary>
        const int MOUSEEVENTF_LEFTDOWN = 0x02;
        const int MOUSEEVENTF_LEFTUP = 0x04;
        const int MOUSEEVENTF_RIGHTDOWN = 0x08;
        const int MOUSEEVENTF_RIGHTUP = 0x10;

        #region Managed Code

        private System.Windows.Forms.Button btnClearDebugStates;
        private System.Windows.Forms.ListBox lbDebugStates;
        private System.Windows.Forms.TextBox txtCallNote;
        private System.Windows.Forms.PictureBox pbAvatar_user;
        private System.Windows.Forms.TextBox txtClientName;
        private System.Windows.Forms.TextBox txtPhoneNumber;
        private System.Windows.Forms.CheckBox btnShowNote;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button btnDial;
        private System.Windows.Forms.Button btnDrop;
        private System.Windows.Forms.Button btnHold;
        private System.Windows.Forms.Timer timerDatevNoteSaver;
        private System.Windows.Forms.Timer timerCallDuration;
        private System.Windows.Forms.Timer timerCloseForm;
        private System.Windows.Forms.ToolTip toolTip;
        private ComboBox cmbClientName;
        private Label lblSoftphoneError;
        private ListBox lbClientsNames;

        /// <summary>
        /// Native mouse input call from user32, used by cmbClientName_DropDown to send a click at
        /// the cursor position.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        static extern void mouse_event(int dwFlags, int dx, int dy, int cButtons, uint dwExtraInfo);

        #endregion

        /// <summary>
        /// Read by AdjustGUI, DoDialClick and SetFormCaption to choose per-direction behaviour.
        /// </summary>
        DatevCtiBuddyLib.ENUM_DIRECTION CallDir {
            get { 
                // Without call data the direction counts as unknown, so callers need no null
                // check.
                if (callData == null)
                {                
                    return DatevCtiBuddyLib.ENUM_DIRECTION.eDirUnknown;
                }
                return callData.DatevDirection; 
            } 
        }
        /// <summary>
        /// True only between connect and end, and while the call is not already on hold.
        /// </summary>
        public bool IsDoHoldEnabled { get { return isCallStarted && !isCallFinished && callData.TapiCallData.CallState != JulMar.Atapi.CallState.OnHold; } }
        /// <summary>
        /// Outline colour for the round avatar. AdjustGUI sets it from the registration state and
        /// MakeAvatarImage reads it, so AdjustGUI must run before an avatar is drawn for the
        /// outline to match.
        /// </summary>
        System.Drawing.Color Avatar_Contur_CurColor = color_RegisteredDatevContact;
        /// <summary>
        /// Pen width in pixels for the avatar outline.
        /// </summary>
        int Avatar_Contur_Width = 4;

        /// <summary>
        /// Caller id seen at the last Connected event that started or switched the call. A later
        /// Connected event with a different id counts as a new party.
        /// </summary>
        string tapiCall_ClientID_Prev = string.Empty;
        /// <summary>
        /// Set once in the constructor to a direction prefix, a timestamp in yyyy-MM-dd HH-mm-ss
        /// form and ".txt".
        /// </summary>
        string callLogName = string.Empty;

        private static System.Drawing.Color color_UnregisteredDatevContact = System.Drawing.Color.FromArgb(0xF3, 0xB6, 0xB6);
        private static System.Drawing.Color color_RegisteredDatevContact = System.Drawing.Color.DarkGray;

        /// <summary>
        /// Builds the popup for a call whose CallData has no form yet. The call's direction, phone
        /// number and client name must already be set in cd, because the layout and the contact
        /// lookup read them here.
        /// </summary>
        public fmCallData(BL bl, CallData cd)
        {
            Log.Information("Creating new call popup window for CallId {0}", cd.TapiCallID);
            try
            {
                if (cd.Form != null)
                {
                    throw new Exception("Call popup has already been created");
                }
            } catch (Exception ex)
            {
                Log.Error("Exception: {0}", ex.ToString());
                // Logged, then passed on: no second popup is built for the call.
                throw;
            }

            // Controls must exist before any of the steps below touch them.
            InitializeComponent();
            
            // The designer starts with the note editor shown and btnShowNote checked. Unchecking
            // it fires CheckedChanged, which runs Show_txtCallNote(false) a second time.
            Show_txtCallNote(false);
            // Starts at the narrowest allowed width, which is 350 px from the designer's
            // MinimumSize.
            this.Width = this.MinimumSize.Width;
            btnShowNote.Checked = false;

            // Captures the current SynchronizationContext. When the constructor runs without one,
            // a plain SynchronizationContext is created instead.
            context = SynchronizationContext.Current;
            if (context == null)
                context = new SynchronizationContext();

            m_bl = bl;

            // callData must be set before the direction branch, because both
            // PrepareContactForIncomingCall_ByPhone and AdjustGUI read it.
            callData = cd;
            // Links this popup to the call data before any contact lookup or notification runs.
            callData.SetForm(this);

            // Placeholder text in gray. txtCallNote_Enter clears it and the note-saver timer
            // refuses to save it.
            txtCallNote.ForeColor = System.Drawing.SystemColors.GrayText;
            txtCallNote.Text = "Notiz eingeben";

            isDatevCallEventsStarted = false;

            // Incoming calls show the editable combo box, so the user can search for and confirm a
            // contact. The caller's number is looked up first, which also sets the contact, the
            // outline and the avatar.
            if (callData.DatevDirection == DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming)
            {
                txtClientName.Visible = false;
                cmbClientName.Visible = true;
                PrepareContactForIncomingCall_ByPhone(callData.DatevPhoneNumber, callData.DatevClientName);
                // The prefix tells the direction. For example, an incoming call gets "In__", then
                // the date and time, then ".txt".
                callLogName = "In__" + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt";
            }
            else if (callData.DatevDirection == DatevCtiBuddyLib.ENUM_DIRECTION.eDirOutgoing)
            {
                txtClientName.Visible = true;
                cmbClientName.Visible = false;
                // AdjustGUI runs before the avatar is drawn, so the outline colour already matches
                // the registration state.
                AdjustGUI();
                AdjustAvatar_DatevRegistered();
                callLogName = "Out__" + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt";
            }
            else
            {
                txtClientName.Visible = true;
                cmbClientName.Visible = false;
                callLogName = "Unknown__" + System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".txt";
                AdjustGUI();
                // Calls of unknown direction are never added to TableCallData or written to the
                // history.
                return;
            }
            // The call is registered and written to the history once, at creation. Later state
            // changes call WriteCallToHistory again.
            m_bl.TableCallData.Add(callData);
            m_bl.WriteCallToHistory(callData);
        }

        /// <summary>
        /// Runs only when the form is disposed through an IDisposable reference. base.Dispose leads
        /// on into the Dispose(bool) override.
        /// </summary>
        void IDisposable.Dispose()
        {
            // The BL is shared with the main form and the other popups; fmRaldaLia disposes it.
            m_bl = null;
            components.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Dial's visibility follows its enabled state, so a disabled Dial button disappears from
        /// the row.
        /// </summary>
        private void btnDial_SetEnabled(bool v) {
            btnDial.Enabled = v;
            btnDial.Visible = v;
        }
        private void btnDrop_SetEnabled(bool v) {
            btnDrop.Enabled = v;
        }
        private void btnHold_SetEnabled(bool v) {
            btnHold.Enabled = v;
        }

        /// <summary>
        /// Maps the TAPI call state and the call's feature flags onto the three call buttons. It
        /// runs after every TAPI info or state event and from AdjustGUI. Without call data or TAPI
        /// data, all three are turned off.
        /// </summary>
        private void ChangeButtons()
        {
            if (callData == null || callData.TapiCallData == null)
            {
                btnDial_SetEnabled(false);
                btnDrop_SetEnabled(false);
                btnHold_SetEnabled(false);
                return;
            }
            switch (callData.TapiCallData.CallState)
            {
                // An ended, idle or unknown call leaves nothing to do, so all buttons are off.
                case JulMar.Atapi.CallState.Idle:
                case JulMar.Atapi.CallState.Disconnected: 
                case JulMar.Atapi.CallState.Unknown:
                {
                    btnDial_SetEnabled(false);
                    btnDrop_SetEnabled(false);
                    btnHold_SetEnabled(false);
                    break;
                }
                // On hold, Drop hangs up and Hold resumes the call. Dial stays off.
                case JulMar.Atapi.CallState.OnHold:
                {
                    btnDial_SetEnabled(false);
                    btnDrop_SetEnabled(true);
                    btnHold_SetEnabled(true);
                    break;
                }
                default:
                {
                    // The Dial button is shown only for incoming calls whose features allow answer
                    // but not yet hold. Disabling it through btnDial_SetEnabled also hides it.
                    btnDial_SetEnabled(callData.TapiCallData.Features.CanAnswer && (callData.DatevDirection == DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming && !callData.TapiCallData.Features.CanHold));
                    // Drop needs the CanDrop feature.
                    btnDrop_SetEnabled(callData.TapiCallData.Features.CanDrop && (callData.TapiCallData.CallState != JulMar.Atapi.CallState.Disconnected && callData.TapiCallData.CallState != JulMar.Atapi.CallState.Idle));
                    // Hold stays enabled for both directions of the toggle, putting on hold and
                    // taking off hold.
                    btnHold_SetEnabled(callData.TapiCallData.Features.CanHold || callData.TapiCallData.Features.CanUnhold);
                    break;
                }
            }
        }

        /// <summary>
        /// Copies the call's number and name into the fields, refreshes buttons and caption, then
        /// sets editability and outline colour from direction and registration. It runs after every
        /// contact change and after Dial is used.
        /// </summary>
        private void AdjustGUI()
        {
            Log.Information("Adjusting Gui");
            if (callData != null)
            {
                Log.Information("Datev phone number: '{0}'", callData.DatevPhoneNumber);
                Log.Information("Datev client name: '{0}'", callData.DatevClientName);
                txtPhoneNumber.Text = callData.DatevPhoneNumber;
                txtClientName.Text = callData.DatevClientName;
            }
            else
            {
                Log.Information("Call data is null");
            }

            ChangeButtons();
            SetFormCaption();
            // The number is read-only by default. Only the outgoing, unregistered branch below
            // unlocks it.
            txtPhoneNumber.ReadOnly = true;
            txtPhoneNumber.ForeColor = System.Drawing.SystemColors.WindowText;
            // The outline colour tells the user whether the contact is known to the accounting
            // software: dark gray when it is, light red when it is not.
            if (callData.NeedDatevCallEvents)
            {
                // For a registered contact the note editor and its toggle are turned on. The other
                // branch leaves them as they were and changes only the outline colour.
                txtCallNote.Enabled = true;
                btnShowNote.Visible = true;
                Avatar_Contur_CurColor = color_RegisteredDatevContact;
            }
            else
            {
                Avatar_Contur_CurColor = color_UnregisteredDatevContact;
            }
            // On an outgoing call to an unregistered number, the number can be edited. Any change
            // to the text makes Dial visible and enabled again.
            if (CallDir == DatevCtiBuddyLib.ENUM_DIRECTION.eDirOutgoing)
            {
                if (!callData.NeedDatevCallEvents)
                {
                    txtPhoneNumber.ReadOnly = false;
                }
            }
            else if (CallDir == DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming)
            {
            }
            else if (CallDir == DatevCtiBuddyLib.ENUM_DIRECTION.eDirUnknown)
            {
                // For an unknown direction, the fields are blanked and the note editor is turned
                // off. Dial is turned off after the number is blanked, whose TextChanged shows it.
                btnDrop_SetEnabled(false);
                txtPhoneNumber.Text = "";
                txtClientName.Text = "";
                btnDial_SetEnabled(false);
                txtCallNote.Enabled = false;
                btnShowNote.Visible = false;  
            }
        }

        #region Managed Code

        private void btnClearDebugStates_Click(object sender, System.EventArgs e)
        {
            lbDebugStates.Items.Clear();
        }

        /// <summary>
        /// Hangs up through the BL. Button states follow from the TAPI state event that comes back,
        /// not from this click.
        /// </summary>
        private void btnDrop_Click(object sender, System.EventArgs e)
        {
            m_bl.TapiCall_Drop(callData.TapiCallData);
        }

        public void OnDropCall()
        {
            // Lets code on other threads drop the call through the form's UI thread.
            ThreadStart ts = delegate()
            {
                m_bl.TapiCall_Drop(callData.TapiCallData);
            };
            this.BeginInvoke(ts);
        }

        private void btnHold_Click(object sender, System.EventArgs e)
        {
            Log.Information("'Hold' button clicked");
            // The icon is restored first, because the hold blink may have left the button text
            // empty.
            btnHold.Text = btnHold_Text;
            m_bl.TapiCall_Hold(callData.TapiCallData);
        }

        /// <summary>
        /// Dial means call-out handling for outgoing calls and answer for incoming ones. Calls of
        /// unknown direction ignore it.
        /// </summary>
        public void DoDialClick()
        {
            Log.Information("'Dial' button clicked");
            switch (CallDir)
            {
                case DatevCtiBuddyLib.ENUM_DIRECTION.eDirOutgoing:
                    {
                        DoOutgoingCallClick();
                        break;
                    }
                case DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming:
                    {
                        DoIncomingCallClick();
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
        private void btnDial_Click(object sender, EventArgs e)
        {
            DoDialClick();
        }

        /// <summary>
        /// Refreshes the GUI, sends a new-call notice when the contact is registered, and rewrites
        /// the history. Exceptions are only logged.
        /// </summary>
        public void DoOutgoingCallClick()
        {
            try
            {
                Log.Information("Outgoing call button clicked");
                AdjustGUI();
                if (callData.NeedDatevCallEvents)
                {
                    m_bl.datevNotifyImpl.NewCall(callData.DatevCallData);
                }
                m_bl.WriteCallToHistory(callData);
            }
            catch (Exception ex)
            {
                Log.Error("Exception: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// The call is answered first. If Answer throws, the GUI refresh and the history write are
        /// skipped and the error is only logged.
        /// </summary>
        private void DoIncomingCallClick()
        {
            try
            {
                Log.Information("Incoming call button clicked");
                m_bl.TapiCall_Answer(callData.TapiCallData);
                AdjustGUI();
                m_bl.WriteCallToHistory(callData);
            }
            catch (Exception ex)
            {
                Log.Error("Exception: {0}", ex.ToString());
            }
        }

        // TAPI call info change event
        public void OnTAPIEvent_CallInfoChange(object sender, JulMar.Atapi.CallInfoChangeEventArgs e)
        {
            // TAPI events arrive off the UI thread, so the work is posted to the form's thread.
            // BeginInvoke needs the window handle to exist.
            ThreadStart ts = delegate()
            {
                try
                {
                    // An info change only refreshes the buttons. The shown number and name are not
                    // updated from the new caller data here.
                    Log.Information("Call info changed: CallId={0}, CallerId={1}, CalledId={2}, ConnectedId={3}", e.Call.Id, e.Call.CallerId, e.Call.CalledId, e.Call.ConnectedId);
                    ChangeButtons();
                }
                catch (Exception ex)
                {
                    Log.Error("Exception: {0}", ex.ToString());
                }
            };
            this.BeginInvoke(ts);
        }

        // TAPI call state change event
        public void OnTAPIEvent_CallStateChange(object sender, JulMar.Atapi.CallStateEventArgs e)
        {
            ThreadStart ts = delegate()
            {
                try
                {
                    Log.Information("Call state changed: CallId={0}, e.Call.CallState={1}, e.CallState={2}, e.OldCallState={3}, CallReason={4}", e.Call.Id, e.Call.CallState, e.CallState, e.OldCallState, e.Call.CallReason);
                    // Buttons follow every state event, before the start or end bookkeeping below
                    // runs.
                    ChangeButtons();
                    switch (e.Call.CallState)
                    {
                        case JulMar.Atapi.CallState.Connected:
                            {
                                // Only the first Connected event starts the call. Later Connected
                                // events, for example after an unhold, must not reset BeginCall or
                                // send a second connected state.
                                if (!isCallStarted)
                                {
                                    isCallStarted = true;
                                    if (callData.DatevDirection == DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming)
                                    {
                                        // Both directions store the caller id as the starting
                                        // party.
                                        tapiCall_ClientID_Prev = e.Call.CallerId;
                                    }
                                    else if (callData.DatevDirection == DatevCtiBuddyLib.ENUM_DIRECTION.eDirOutgoing)
                                    {
                                        tapiCall_ClientID_Prev = e.Call.CallerId;
                                    }

                                    // The duration timer ticks each second from here on and
                                    // updates the caption.
                                    timerCallDuration.Enabled = true;

                                    toolTip.SetToolTip(btnHold, "Halten");
                                    toolTip.SetToolTip(btnDrop, "Auflegen");

                                    // The start time is taken at connect, so ringing is not
                                    // counted in the duration.
                                    callData.BeginCall = System.DateTime.Now;
                                    // The order is: state set, then the accounting software told
                                    // when registered, then the history written, then the main
                                    // window's active-calls grid refreshed.
                                    callData.DatevCallState = DatevCtiBuddyLib.ENUM_CALLSTATE.eCSConnected;
                                    if (callData.NeedDatevCallEvents)
                                    {
                                        m_bl.datevNotifyImpl.CallStateChanged(callData.DatevCallData);
                                    }
                                    m_bl.WriteCallToHistory(callData);
                                    m_bl.form.GVActiveCallsRefresh();
                                }
                                else
                                {
                                    // On an incoming call a Connected event with a different
                                    // caller id means another party is now on the line. The start
                                    // time is reset and the contact is looked up again for the new
                                    // number.
                                    if (callData.DatevDirection == DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming)
                                    {
                                        if (e.Call.CallerId != tapiCall_ClientID_Prev)
                                        {
                                            tapiCall_ClientID_Prev = e.Call.CallerId;
                                            callData.BeginCall = System.DateTime.Now;
                                            PrepareContactForIncomingCall_ByPhone(e.Call.CallerId, e.Call.CallerName);
                                        }
                                    }
                                }
                                break;
                            }
                        // Only the tooltip changes here. The blinking of the hold icon comes from
                        // the note-saver timer.
                        case JulMar.Atapi.CallState.OnHold:
                            {
                                toolTip.SetToolTip(btnHold, "Gespräch fortsetzen");
                                break;
                            }
                        case JulMar.Atapi.CallState.Disconnected:
                        case JulMar.Atapi.CallState.Idle:
                            {
                                // Guards the end bookkeeping so it runs once per call, however
                                // many end events arrive.
                                if (!isCallFinished)
                                {
                                    if (isCallStarted)
                                    {
                                        isCallFinished = true;

                                        timerCallDuration.Enabled = false;

                                        callData.EndCall = System.DateTime.Now;
                                        // An end less than one second after connecting is recorded
                                        // as eCSAbsence, the same as a call that never connected,
                                        // rather than eCSFinished.
                                        if ((callData.EndCall - callData.BeginCall).TotalSeconds < 1)
                                        {
                                            // For example, 0.8 s between BeginCall and EndCall
                                            // gives eCSAbsence, while 1.0 s or more gives
                                            // eCSFinished.
                                            callData.DatevCallState = DatevCtiBuddyLib.ENUM_CALLSTATE.eCSAbsence;
                                        }
                                        else
                                        {
                                            callData.DatevCallState = DatevCtiBuddyLib.ENUM_CALLSTATE.eCSFinished;
                                        }
                                        if (callData.NeedDatevCallEvents)
                                        {
                                            m_bl.datevNotifyImpl.CallStateChanged(callData.DatevCallData);
                                        }
                                        m_bl.WriteCallToHistory(callData);
                                        m_bl.form.GVActiveCallsRefresh();
                                    }
                                    else
                                    {
                                        // A call that ends without ever connecting, for example
                                        // one that rang and was not answered, is finished and
                                        // recorded as eCSAbsence with no BeginCall set here.
                                        isCallFinished = true;
                                        callData.EndCall = System.DateTime.Now;
                                        callData.DatevCallState = DatevCtiBuddyLib.ENUM_CALLSTATE.eCSAbsence;
                                        if (callData.NeedDatevCallEvents)
                                        {
                                            m_bl.datevNotifyImpl.CallStateChanged(callData.DatevCallData);
                                        }
                                        m_bl.WriteCallToHistory(callData);
                                        m_bl.form.GVActiveCallsRefresh();
                                    }
                                }
                                // Auto-close starts once per finished call, because the timer is
                                // not re-armed while it already runs. It also starts for any end
                                // event of a call that never connected. It does not start while
                                // the note editor has focus, since closing would lose the note
                                // being typed.
                                if ((isCallFinished && !timerCloseForm.Enabled) || (!isCallStarted))
                                {
                                    Log.Information("Close popup after delay");
                                    // Checks the same focus rule as timerCloseForm_Tick. When the
                                    // editor has focus the timer is not started, so the window
                                    // stays open until the user closes it.
                                    if (txtCallNote.Visible && txtCallNote.Enabled && this.ActiveControl == txtCallNote)
                                    {
                                        Log.Warning("Call note is opened. Popup will not close automatically");
                                    }
                                    else
                                    {
                                        timerCloseForm.Enabled = true;
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Exception: {0}", ex.ToString());
                }
            };
            this.BeginInvoke(ts);
        }


        /// <summary>
        /// True when the note has no keystrokes since the last save. It starts true, so nothing is
        /// sent until the user types.
        /// </summary>
        bool datevSaved = true;

        private void DatevSave_Note()
        {
            // The flag is cleared before sending, so a keystroke during the send still marks the
            // note for the next save.
            datevSaved = true;
            // The full note text replaces the stored note on every save.
            callData.DatevNote = txtCallNote.Text;
            if (callData.NeedDatevCallEvents)
            {
                m_bl.datevNotifyImpl.CallStateChanged(callData.DatevCallData);
            }
            m_bl.WriteCallToHistory(callData);
        }

        private void txtCallNote_Enter(object sender, System.EventArgs e)
        {
            // The placeholder is recognised by its exact text. This string must match the one set
            // in the constructor and the one checked in timerDatevSave_Tick.
            if (txtCallNote.Text == "Notiz eingeben")
            {
                txtCallNote.ForeColor = System.Drawing.SystemColors.WindowText;
                txtCallNote.Text = "";
            }
        }

        private void fmCallData_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            Log.Information("'Call data' window is closing");
            if (callData == null)
                return;
            // m_bl is null after IDisposable.Dispose has run.
            if (m_bl == null)
                return;

            // An enabled Drop button means the call is still live, so closing the window hangs it
            // up. A failure is only logged, so the window still closes and the call is still
            // removed from TableCallData.
            if (btnDrop.Enabled)
            {
                try
                {
                    m_bl.TapiCall_Drop(callData.TapiCallData);
                }
                catch (Exception ex)
                {
                    Log.Error("Exception: {0}", ex.ToString());
                    // exception caught here
                }
            }

            // The call leaves the BL table whether or not the drop succeeded.
            m_bl.DeleteFromTableCallData(callData);
        }

        private void fmCallData_Resize(object sender, System.EventArgs e)
        {
            FormResize();
        }

        //-----------------------------------------------------------------------
        private void FormResize()
        {
            // With the fitted client height of 151, h is 151 - 155 - 5 = -9, so the debug list and
            // its button stay hidden until the window is made taller.
            int h = ClientSize.Height - lbDebugStates.Top - 5;
            // A debug area under 20 px would be too small to use, so it is hidden instead of drawn
            // tiny.
            if (h < 20)
            {
                lbDebugStates.Height = 1;
                lbDebugStates.Visible = false;
                btnClearDebugStates.Visible = false;
            }
            else
            {
                lbDebugStates.Height = h;
                lbDebugStates.Visible = true;
                btnClearDebugStates.Visible = true;
            }
        }


        //-----------------------------------------------------------------------
        private void Show_txtCallNote(bool show)
        {
            // Bottom is removed from the anchor, so resizing the window no longer stretches the
            // debug list on its own. FormResize sizes it instead.
            lbDebugStates.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            // Both branches set the debug list to 1 px. They differ only in the editor's
            // visibility and the toggle's tooltip.
            if (show)
            {
                lbDebugStates.Height = 1;

                txtCallNote.Visible = true;

                toolTip.SetToolTip(btnShowNote, "Notizeditor einblenden");
            }
            else
            {
                lbDebugStates.Height = 1;

                txtCallNote.Visible = false;

                toolTip.SetToolTip(btnShowNote, "Notizeditor ausblenden");
            }
            // The window height is fitted to just below the button row: 117 + 29 + 5 gives a
            // client height of 151. DoEvents lets the resize apply before Height is read for the
            // new minimum size.
            ClientSize = new System.Drawing.Size(ClientSize.Width, btnDial.Top + btnDial.Height + 5);
            Application.DoEvents();
            // The minimum height is pinned to the fitted height, so the user can make the window
            // taller to show the debug list but never shorter than the button row.
            MinimumSize = new System.Drawing.Size(MinimumSize.Width, Height);
            // Re-runs the layout of the debug area for the new height.
            FormResize();
        }

        private void btnShowNote_CheckedChanged(object sender, EventArgs e)
        {
            Show_txtCallNote(btnShowNote.Checked);
        }

        /// <summary>
        /// Reloads both contact lists in the BL. Later name searches and number lookups use the new
        /// lists, but the current contact is not looked up again.
        /// </summary>
        private void pbAvatar_user_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            m_bl.ReloadContacts_Persons();
            m_bl.ReloadContacts_Institutions();
        }

        private void timerDatevSave_Tick(object sender, EventArgs e)
        {
            // Each 500 ms tick adds about 0.50005 s. The sixth tick with no key release reaches
            // the 3.0 s limit, so a note is saved about three seconds after the last keystroke.
            curPeriod_KeyPress_sec += timerDatevNoteSaver.Interval / 999.9;
            // The note is saved only when it is visible, editable, not empty, not the placeholder
            // text, and changed since the last save.
            if (txtCallNote.Enabled
                && txtCallNote.Visible
                && (curPeriod_KeyPress_sec >= MaxPeriod_KeyPress_sec)
                && !String.IsNullOrEmpty(txtCallNote.Text)
                && txtCallNote.Text != "Notiz eingeben"
                && !datevSaved
            )
            {
                Log.Information("Save note to Datev");
                DatevSave_Note();
            }

            // The TAPI data can be missing, so it is checked before its state is read.
            if (callData != null && callData.TapiCallData != null)
            {
                // While the call is on hold, the hold icon alternates between its glyph and an
                // empty text on every tick, so it blinks at 500 ms.
                if (callData.TapiCallData.CallState == JulMar.Atapi.CallState.OnHold)
                {
                    if (btnHold.Text != "")
                    {
                        btnHold.Text = "";
                    }
                    else
                    {
                        btnHold.Text = btnHold_Text;
                    }
                }
            }
        }

        private void txtCallNote_KeyUp(object sender, KeyEventArgs e)
        {
            // Every key release restarts the quiet period and marks the note as unsaved.
            curPeriod_KeyPress_sec = 0;
            datevSaved = false;
        }

        private void SetFormCaption()
        {
            string j_callDuration = string.Empty;
            // A zero duration means the timer has not ticked yet.
            if (callDuration.Ticks != 0)
            {
                // The hh specifier shows only the hours part of the TimeSpan, so for example 25
                // hours would read 01:00:00.
                j_callDuration = callDuration.ToString(@"hh\:mm\:ss");
            }

            string caption = string.Empty;
            if (CallDir == DatevCtiBuddyLib.ENUM_DIRECTION.eDirIncoming)
            {
                caption = "Ankommend";
            }
            else if (CallDir == DatevCtiBuddyLib.ENUM_DIRECTION.eDirOutgoing)
            {
                caption = "Abgehend";
            }
            else
            {
                caption = "";
            }
            // The duration is shown only with a known direction and after the first second. For
            // example, an incoming call after 65 s reads "Ankommend   00:01:05".
            if (caption != "" && j_callDuration != "")
            {
                caption += "   " + j_callDuration;
            }
            Text = caption;
        }

        /// <summary>
        /// The duration is measured from BeginCall. A new party on an incoming call resets
        /// BeginCall, so the caption restarts from zero.
        /// </summary>
        private void timerCallDuration_Tick(object sender, EventArgs e)
        {
            callDuration = System.DateTime.Now - callData.BeginCall;
            SetFormCaption();
        }

        /// <summary>
        /// Runs once a second after the call ends, as enabled by the state handler.
        /// </summary>
        private void timerCloseForm_Tick(object sender, EventArgs e)
        {
            curPeriod_FormClose++;
            if (curPeriod_FormClose >= MaxPeriod_FormClose)
            {
                // The counter keeps rising, so once three seconds have passed every later
                // one-second tick tries again to close the window. It closes as soon as the note
                // editor loses focus.
                if (txtCallNote.Visible && txtCallNote.Enabled && this.ActiveControl == txtCallNote)
                {
                    // не закрываем, т.к. в нем открыта редактируемая заметка к звонку
                }
                else
                {
                    // Close raises FormClosing, which hangs up a call whose Drop is still enabled
                    // and removes the call from the BL table.
                    Close();
                }
            }
        }

        /// <summary>
        /// Fires for changes made in code as well, such as AdjustGUI or the contact lookup writing
        /// the number. AdjustGUI writes the number before ChangeButtons, so ChangeButtons decides
        /// the final Dial state there.
        /// </summary>
        private void txtPhoneNumber_TextChanged(object sender, EventArgs e)
        {
            btnDial_SetEnabled(true);
        }

        public string GetAvatarURL_PbxUser(string pbx_url, string clientPhone)
        {
            // The base URL and the phone number are trimmed and joined, for example "X " and "
            // 123" become "X/cticonnect/lua/avatar.lua?123". A null argument throws.
            return pbx_url.Trim() + @"/cticonnect/lua/avatar.lua?" + clientPhone.Trim();
        }

        /// <summary>
        /// Logs the URL and returns null without fetching anything, so callers fall back to the
        /// default picture.
        /// </summary>
        public System.Drawing.Image LoadAvatar(string img_url)
        {
            Log.Information("Loading contact avatar from '{0}'", img_url);
            Log.Warning("Avatar loading is disabled");
            return null;
        }

        /// <summary>
        /// A null image leaves the current picture unchanged.
        /// </summary>
        public void DrawAvatar(System.Drawing.Image img)
        {
            if (img == null)
                return;
            pbAvatar_user.Image = MakeAvatarImage(img);
        }


        /// <summary>
        /// Returns a new bitmap the size of the avatar box, with the image cropped into a circle
        /// and the outline drawn in the current colour. A null image gives null.
        /// </summary>
        public Bitmap MakeAvatarImage(System.Drawing.Image img)
        {
            if (img == null)
                return null;
            // The picture is scaled to fill the whole box and the overflowing side is cropped
            // around the centre. For a 200x100 image in the 104x104 box, r1 = 0.52 and r2 = 1.04.
            // The source becomes 100x100 starting at x = 50.
            float r1 = (float)pbAvatar_user.Width / img.Width;
            float r2 = (float)pbAvatar_user.Height / img.Height;
            float r;
            RectangleF src;
            // A larger height ratio means the image is wider than the box in proportion, so the
            // height is scaled to fit and the width is cropped. Otherwise the width fits and the
            // height is cropped.
            if (r2 >= r1)
            {
                r = r2;
                src = new RectangleF((img.Width - pbAvatar_user.Width / r) * 0.5f, 0, pbAvatar_user.Width / r, img.Height);
            }
            else
            {
                r = r1;
                src = new RectangleF(0, (img.Height - pbAvatar_user.Height / r) * 0.5f, img.Width, pbAvatar_user.Height / r);
            }
            var Dest = new RectangleF(0, 0, pbAvatar_user.Width, pbAvatar_user.Height);

            Bitmap bm = new Bitmap(pbAvatar_user.Width, pbAvatar_user.Height);
            // The bitmap takes over the source image's resolution.
            bm.SetResolution(img.HorizontalResolution, img.VerticalResolution);

            using (System.Drawing.Graphics g = Graphics.FromImage(bm))
            {
                // Anti-aliasing and gamma-corrected compositing smooth the clipped circle and the
                // outline.
                g.CompositingMode = CompositingMode.SourceOver;
                g.CompositingQuality = CompositingQuality.GammaCorrected;
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.None;

                // The ellipse clip lives only inside this container, so the outline drawn after
                // EndContainer is not clipped.
                GraphicsContainer containerDestCopy = g.BeginContainer();

                // The clip circle is inset 2 px. In the 104x104 box it becomes the ellipse at
                // (2,2) with size 100x100.
                int delta = 2;
                GraphicsPath path = new GraphicsPath();
                path.AddEllipse(delta, delta, pbAvatar_user.Width - delta * 2, pbAvatar_user.Height - delta * 2);
                g.SetClip(path, CombineMode.Replace);
                // The Graphics keeps its own clip region, so the path can be disposed straight
                // after SetClip.
                path.Dispose();

                // The cropped source rectangle is stretched over the whole box in pixel units and
                // shows only inside the circle.
                g.DrawImage(img, Dest, src, GraphicsUnit.Pixel);

                g.EndContainer(containerDestCopy);

                Pen p = new Pen(Avatar_Contur_CurColor);
                p.Width = Avatar_Contur_Width;
                // The outline is inset 3 px with a pen 4 px wide, so it covers roughly 1 to 5 px
                // from the edge and hides the rough edge of the 2 px clip.
                delta++;
                // With delta 3 the outline ellipse is at (3,3) with size 98x98 in the 104 px box.
                g.DrawEllipse(p, new Rectangle(delta, delta, pbAvatar_user.Width - delta * 2, pbAvatar_user.Height - delta * 2));
                p.Dispose();
            }
            return bm;
        }

        /// <summary>
        /// Uses the box's ErrorImage, which the designer sets to the default avatar resource, so it
        /// also gets the round crop and the current outline.
        /// </summary>
        private void DrawAvatar_Default()
        {
            pbAvatar_user.Image = MakeAvatarImage(pbAvatar_user.ErrorImage);
        }

        private void cmbClientName_TextUpdate(object sender, EventArgs e)
        {
            try
            {
                // The custom list is brought in front of the note editor and the debug list, which
                // share its area.
                lbClientsNames.Visible = true;
                lbClientsNames.BringToFront();

                // Red marks a typed or previewed name that has not been confirmed.
                // cmbClientName_ContactChanged and Escape set the colour back.
                cmbClientName.ForeColor = Color.Red;

                if (String.IsNullOrWhiteSpace(cmbClientName.Text))
                {
                    lbClientsNames.DataSource = null;
                    return;
                }

                // Leading spaces are dropped before searching, but trailing spaces stay part of
                // the search text.
                string txt = cmbClientName.Text.TrimStart();
                string search = txt.ToUpper();

                int selStart = cmbClientName.SelectionStart;
                int selLen = cmbClientName.SelectionLength;

                // Searching starts at three characters and ignores case. Persons and institutions
                // are merged and sorted by name.
                if (search.Length > 2)
                {
                    var clientNames = (from cont in m_bl.contactsList_Persons
                                       where cont.Name.ToUpper().Contains(search)
                                       select cont)
                                      .Concat(from cont in m_bl.contactsList_Institutions
                                              where cont.Name.ToUpper().Contains(search)
                                              select cont)
                                      .OrderBy((cont) => { return cont.Name; });

                    if (clientNames.Count() > 0)
                    {
                        lbClientsNames.DataSource = clientNames.ToList();
                        // Setting the text resets the caret, so the selection is put back.
                        // SelectionLength 1000 extends it to the end of the text.
                        cmbClientName.Text = txt;
                        if (selLen > 0)
                        {
                            cmbClientName.SelectionStart = selStart;
                        }
                        else
                        {
                            cmbClientName.SelectionStart = search.Length;
                        }

                        cmbClientName.SelectionLength = 1000;
                    }
                    else
                    {
                        // With no match the list is emptied, so a later confirmation finds no
                        // selection and treats the contact as unregistered.
                        lbClientsNames.DataSource = null;
                        lbClientsNames.Text = txt;
                        cmbClientName.SelectionStart = selStart;
                    }
                }
                else
                {
                    lbClientsNames.DataSource = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// A click confirms the highlighted entry as the call's contact.
        /// </summary>
        private void lbClientsNames_Click(object sender, EventArgs e)
        {
            lbClientsNames.Visible = false;
            cmbClientName.DropDownStyle = ComboBoxStyle.DropDown;
            cmbClientName_ContactChanged();
        }

        private void lbClientsNames_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lbClientsNames.SelectedIndex >= 0)
            {
                // Moving through the list only previews the name. The contact changes only on a
                // click, Return or Space.
                cmbClientName.Text = lbClientsNames.Items[lbClientsNames.SelectedIndex].ToString();
                cmbClientName.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// Return or Space confirms the entry. Up on the first entry moves focus back to the combo
        /// box.
        /// </summary>
        private void lbClientsNames_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                e.Handled = true;
                cmbClientName.Focus();
                cmbClientName_ContactChanged();
            }
            else if (e.KeyCode == Keys.Up && lbClientsNames.SelectedIndex == 0)
            {
                cmbClientName.Focus();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Escape discards the typed text and restores the confirmed contact name.
                cmbClientName.Text = callData.DatevClientName;
                lbClientsNames.Visible = false;
                cmbClientName.Focus();
                cmbClientName.ForeColor = SystemColors.WindowText;
            }
        }

        /// <summary>
        /// Down opens the custom list and moves focus into it, so the arrow keys walk through the
        /// matches.
        /// </summary>
        private void cmbClientName_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                lbClientsNames.Visible = true;
                lbClientsNames.Focus();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                cmbClientName.Text = callData.DatevClientName;
                lbClientsNames.Visible = false;
                cmbClientName.Focus();
                cmbClientName.ForeColor = SystemColors.WindowText;
            }
        }

        /// <summary>
        /// Confirms the list's current selection as the call's contact, or falls back to the TAPI
        /// caller data when nothing is selected. It is called on a list click, on Return or Space
        /// in the list, and by the phone-number lookup.
        /// </summary>
        private void cmbClientName_ContactChanged()
        {
            Log.Information("Processing 'contact_changed' event");
            // A selected list entry means a contact known to the accounting software. With no
            // selection the call falls back to the caller data from TAPI.
            if (lbClientsNames.SelectedIndex >= 0)
            {
                Log.Information("Contact is registered in Datev");
                try
                {
                    // Registration is set before the item is checked, so the early returns below
                    // still leave the call marked as registered.
                    callData.NeedDatevCallEvents = true;
                    lbClientsNames.Visible = false;

                    // The list's items come from the BL contact lists and are read as CtiListItem
                    // for their Id, Name and ContactType.
                    CtiListItem d_contactData = (CtiListItem)lbClientsNames.Items[lbClientsNames.SelectedIndex];
                    if (d_contactData == null)
                    {
                        return;
                    }

                    // Choosing the contact that is already set sends no events and leaves the call
                    // data unchanged.
                    if (d_contactData.Id == callData.DatevClientID)
                    {
                        cmbClientName.DropDownStyle = ComboBoxStyle.DropDown;
                        cmbClientName.ForeColor = SystemColors.WindowText;
                        return;
                    }

                    callData.DatevClientID = d_contactData.Id;
                    callData.DatevClientName = d_contactData.Name;
                    // ContactType 'P' is a person. Every other type is stored as an institution.
                    if (d_contactData.ContactType == 'P')
                    {
                        callData.DatevDataSource = DatevCallData.DataSourceAdressaten;
                    }
                    else
                    {
                        callData.DatevDataSource = DatevCallData.DataSourceInstitutionen;
                    }

                    // isDatevCallEventsStarted decides whether the software is told about a
                    // changed addressee or about a new call.
                    if (isDatevCallEventsStarted)
                    {
                        // After the first notice, a change of contact resets BeginCall and is
                        // reported as a changed addressee.
                        if (callData.NeedDatevCallEvents)
                        {
                            callData.BeginCall = System.DateTime.Now;
                            m_bl.datevNotifyImpl.CallAdressatChanged(callData.DatevCallData);
                        }
                    }
                    else
                    {
                        // The first registered contact for this form sends the new-call notice.
                        // For an incoming call from a known number, this happens already in the
                        // constructor through the phone lookup.
                        if (callData.NeedDatevCallEvents)
                        {
                            m_bl.datevNotifyImpl.NewCall(callData.DatevCallData);
                            isDatevCallEventsStarted = true;
                        }
                    }

                    // AdjustGUI runs before the avatar is drawn so the outline takes the
                    // registered colour.
                    AdjustGUI();
                    AdjustAvatar_DatevRegistered();
                }
                catch (Exception ex)
                {
                    Log.Error("Exception: {0}", ex.ToString());
                }
            }
            else
            {
                Log.Information("Contact is not registered in Datev");
                // The call is marked unregistered, so no call events are sent for it until a
                // contact is chosen.
                callData.NeedDatevCallEvents = false;
                callData.DatevClientID = String.Empty;
                // Name and number are overwritten with the TAPI caller values, so an earlier
                // contact choice is lost.
                callData.DatevClientName = callData.TapiCallData.CallerName;
                callData.DatevPhoneNumber = callData.TapiCallData.CallerId;
                callData.DatevDataSource = String.Empty;
                cmbClientName.Text = callData.DatevClientName;

                AdjustGUI();
                AdjustAvatar_DatevUnregistered();
            }
            // Both paths end with the normal text colour, which removes the red used for
            // unconfirmed names. The early returns above do this themselves or skip it.
            cmbClientName.DropDownStyle = ComboBoxStyle.DropDown;
            cmbClientName.ForeColor = SystemColors.WindowText;
        }

        private void cmbClientName_DropDown(object sender, EventArgs e)
        {
            int X = Cursor.Position.X;
            int Y = Cursor.Position.Y;
            mouse_event(MOUSEEVENTF_LEFTDOWN | MOUSEEVENTF_LEFTUP, X, Y, 0, 0);

            // The native list is 1 px high (DropDownHeight = 1). The drop-down arrow toggles
            // lbClientsNames, which serves as the visible list.
            if (lbClientsNames.Visible)
            {
                cmbClientName.Text = callData.DatevClientName;
                lbClientsNames.Visible = false;
                cmbClientName.Focus();
                cmbClientName.ForeColor = SystemColors.WindowText;
            }
            else
            {
                lbClientsNames.BringToFront();
                lbClientsNames.Visible = true;
                lbClientsNames.Focus();
            }
        }

        /// <summary>
        /// Looks up the number in the person and institution contact lists and confirms the result
        /// through cmbClientName_ContactChanged. It returns true when at least one contact matched.
        /// The name argument is not used in the lookup.
        /// </summary>
        private bool PrepareContactForIncomingCall_ByPhone(string newPhoneNum, string newClientName)
        {
            Log.Information("Preparing contact '{0}' for incoming call", newPhoneNum);
            callData.DatevPhoneNumber = newPhoneNum;
            bool isClientRegistered = false;
            // Writing the number raises TextChanged, which shows Dial again until the next
            // ChangeButtons call.
            txtPhoneNumber.Text = callData.DatevPhoneNumber;

            // Numbers match only when the strings are exactly equal. A contact with two matching
            // entries appears twice in the list.
            var contactData = (from cont in m_bl.contactsList_Persons
                               from phone in cont.kommunikationen
                               where phone.Telefonnummer == callData.DatevPhoneNumber
                               select cont)
                              .Concat(from cont in m_bl.contactsList_Institutions
                                      from phone in cont.kommunikationen
                                      where phone.Telefonnummer == callData.DatevPhoneNumber
                                      select cont)
                              .OrderBy((cont) => { return cont.Name; });

            if (contactData.Count() > 0)
            {
                Log.Information("Registered contact");
                lbClientsNames.DataSource = contactData.ToList();
                // The first match in name order becomes the contact for the call.
                lbClientsNames.SelectedIndex = 0;
                cmbClientName_ContactChanged();
                isClientRegistered = true;
            }
            else
            {
                Log.Information("Unregistered contact");
                // With no match, the list of an earlier number's matches is emptied, so
                // SelectedIndex is -1 and the contact is treated as unregistered.
                lbClientsNames.DataSource = null;
                cmbClientName_ContactChanged();
            }
            return isClientRegistered;
        }

        /// <summary>
        /// Asks the BL for the avatar URL of a registered contact. A WebException gives an empty
        /// URL without logging, any other exception is logged first, and an empty result leads to
        /// the default picture.
        /// </summary>
        private string GetAvatarURL_DatevRegistered(string DatevContactID)
        {
            string retVal = String.Empty;
            
            try
            {
                retVal = m_bl.GetAvatarURL_byDatevContact(DatevContactID);
                Log.Information("Avatar url: {0}", retVal);
            }
            catch (WebException)
            {
                return retVal;
            }
            catch (Exception ex)
            {
                Log.Error("Exception: {0}", ex.ToString());
                return retVal;
            }
            return retVal;
        }

        private void AdjustAvatar_DatevRegistered()
        {
            string theContactURL = GetAvatarURL_DatevRegistered(callData.DatevClientID);
            if (!String.IsNullOrWhiteSpace(theContactURL))
            {
                Log.Information("Getting avatar from '{0}'", theContactURL);
                System.Drawing.Image img = LoadAvatar(theContactURL);
                // LoadAvatar returns null, so a registered contact always gets the default
                // picture, redrawn with the current outline colour.
                if (img != null)
                {
                    DrawAvatar(img);
                }
                else
                {
                    DrawAvatar_Default();
                }
            }
            else
            {
                DrawAvatar_Default();
            }
        }

        /// <summary>
        /// An unregistered caller's avatar URL is built from the registered PBX base URL and the
        /// caller's number. Without a PBX URL the default picture is drawn.
        /// </summary>
        private void AdjustAvatar_DatevUnregistered()
        {
            string theContactURL = m_bl.GetRegPBX_URL();
            if (!String.IsNullOrWhiteSpace(theContactURL))
            {
                theContactURL = GetAvatarURL_PbxUser(theContactURL, callData.DatevPhoneNumber);
                Log.Information("Getting avatar from '{0}'", theContactURL);
                System.Drawing.Image img = LoadAvatar(theContactURL);
                // Without a picture from the server, the default one is drawn with the outline.
                DrawAvatar(img ?? pbAvatar_user.ErrorImage);
            }
            else
            {
                DrawAvatar_Default();
            }
        }

        /// <summary>
        /// Disposes the designer components container with the form when disposing is true.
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
        /// Designer layout the code relies on: the debug list starts at Top 155, the button row at
        /// Top 117 with 29 px buttons, the combo box's native drop-down is 1 px high, and only the
        /// note-saver timer is enabled from the start. The duration and close timers start disabled
        /// until the call connects or ends.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmCallData));
            this.lbDebugStates = new System.Windows.Forms.ListBox();
            this.txtCallNote = new System.Windows.Forms.TextBox();
            this.txtClientName = new System.Windows.Forms.TextBox();
            this.txtPhoneNumber = new System.Windows.Forms.TextBox();
            this.btnClearDebugStates = new System.Windows.Forms.Button();
            this.btnShowNote = new System.Windows.Forms.CheckBox();
            this.btnDial = new System.Windows.Forms.Button();
            this.btnDrop = new System.Windows.Forms.Button();
            this.btnHold = new System.Windows.Forms.Button();
            this.pbAvatar_user = new System.Windows.Forms.PictureBox();
            this.timerDatevNoteSaver = new System.Windows.Forms.Timer(this.components);
            this.timerCallDuration = new System.Windows.Forms.Timer(this.components);
            this.timerCloseForm = new System.Windows.Forms.Timer(this.components);
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.cmbClientName = new System.Windows.Forms.ComboBox();
            this.lblSoftphoneError = new System.Windows.Forms.Label();
            this.lbClientsNames = new System.Windows.Forms.ListBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbAvatar_user)).BeginInit();
            this.SuspendLayout();
            // 
            // lbDebugStates
            // 
            this.lbDebugStates.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbDebugStates.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbDebugStates.FormattingEnabled = true;
            this.lbDebugStates.IntegralHeight = false;
            this.lbDebugStates.Location = new System.Drawing.Point(4, 155);
            this.lbDebugStates.Name = "lbDebugStates";
            this.lbDebugStates.Size = new System.Drawing.Size(336, 38);
            this.lbDebugStates.TabIndex = 27;
            // 
            // txtCallNote
            // 
            this.txtCallNote.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtCallNote.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCallNote.Location = new System.Drawing.Point(120, 50);
            this.txtCallNote.Multiline = true;
            this.txtCallNote.Name = "txtCallNote";
            this.txtCallNote.Size = new System.Drawing.Size(220, 60);
            this.txtCallNote.TabIndex = 22;
            this.txtCallNote.Text = "Notiz eingeben";
            this.txtCallNote.Enter += new System.EventHandler(this.txtCallNote_Enter);
            this.txtCallNote.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtCallNote_KeyUp);
            // 
            // txtClientName
            // 
            this.txtClientName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtClientName.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtClientName.Location = new System.Drawing.Point(120, 31);
            this.txtClientName.Name = "txtClientName";
            this.txtClientName.ReadOnly = true;
            this.txtClientName.Size = new System.Drawing.Size(210, 13);
            this.txtClientName.TabIndex = 20;
            this.txtClientName.Text = "txtClientName";
            this.toolTip.SetToolTip(this.txtClientName, "Client Name");
            // 
            // txtPhoneNumber
            // 
            this.txtPhoneNumber.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtPhoneNumber.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtPhoneNumber.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.txtPhoneNumber.Location = new System.Drawing.Point(120, 12);
            this.txtPhoneNumber.Name = "txtPhoneNumber";
            this.txtPhoneNumber.ReadOnly = true;
            this.txtPhoneNumber.Size = new System.Drawing.Size(211, 13);
            this.txtPhoneNumber.TabIndex = 19;
            this.txtPhoneNumber.Text = "txtPhoneNumber";
            this.toolTip.SetToolTip(this.txtPhoneNumber, "Client Phone Number");
            this.txtPhoneNumber.TextChanged += new System.EventHandler(this.txtPhoneNumber_TextChanged);
            // 
            // btnClearDebugStates
            // 
            this.btnClearDebugStates.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnClearDebugStates.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnClearDebugStates.Font = new System.Drawing.Font("Talrira-Icons", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClearDebugStates.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.btnClearDebugStates.Location = new System.Drawing.Point(276, 117);
            this.btnClearDebugStates.Name = "btnClearDebugStates";
            this.btnClearDebugStates.Size = new System.Drawing.Size(29, 29);
            this.btnClearDebugStates.TabIndex = 28;
            this.btnClearDebugStates.Text = "\uf05c";
            this.toolTip.SetToolTip(this.btnClearDebugStates, "Debug: Clear Log");
            this.btnClearDebugStates.UseVisualStyleBackColor = true;
            this.btnClearDebugStates.Click += new System.EventHandler(this.btnClearDebugStates_Click);
            // 
            // btnShowNote
            // 
            this.btnShowNote.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnShowNote.Appearance = System.Windows.Forms.Appearance.Button;
            this.btnShowNote.Checked = true;
            this.btnShowNote.CheckState = System.Windows.Forms.CheckState.Checked;
            this.btnShowNote.Font = new System.Drawing.Font("Talrira-Icons", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnShowNote.ForeColor = System.Drawing.Color.DimGray;
            this.btnShowNote.Location = new System.Drawing.Point(311, 117);
            this.btnShowNote.Name = "btnShowNote";
            this.btnShowNote.Size = new System.Drawing.Size(29, 29);
            this.btnShowNote.TabIndex = 33;
            this.btnShowNote.Text = "\uf040";
            this.toolTip.SetToolTip(this.btnShowNote, "Notizeditor ausblenden / einblenden");
            this.btnShowNote.UseVisualStyleBackColor = true;
            this.btnShowNote.CheckedChanged += new System.EventHandler(this.btnShowNote_CheckedChanged);
            // 
            // btnDial
            // 
            this.btnDial.BackColor = System.Drawing.Color.Transparent;
            this.btnDial.Font = new System.Drawing.Font("Talrira-Icons", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDial.ForeColor = System.Drawing.Color.Green;
            this.btnDial.Location = new System.Drawing.Point(4, 117);
            this.btnDial.Margin = new System.Windows.Forms.Padding(0);
            this.btnDial.Name = "btnDial";
            this.btnDial.Size = new System.Drawing.Size(29, 29);
            this.btnDial.TabIndex = 35;
            this.btnDial.Text = "\uf095";
            this.toolTip.SetToolTip(this.btnDial, "Antworten");
            this.btnDial.UseVisualStyleBackColor = false;
            this.btnDial.Click += new System.EventHandler(this.btnDial_Click);
            // 
            // btnDrop
            // 
            this.btnDrop.BackColor = System.Drawing.Color.Transparent;
            this.btnDrop.Font = new System.Drawing.Font("Talrira-Icons", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDrop.ForeColor = System.Drawing.Color.Red;
            this.btnDrop.Location = new System.Drawing.Point(38, 117);
            this.btnDrop.Name = "btnDrop";
            this.btnDrop.Size = new System.Drawing.Size(29, 29);
            this.btnDrop.TabIndex = 36;
            this.btnDrop.Text = "\uf604";
            this.toolTip.SetToolTip(this.btnDrop, "Ablehnen");
            this.btnDrop.UseVisualStyleBackColor = false;
            this.btnDrop.Click += new System.EventHandler(this.btnDrop_Click);
            // 
            // btnHold
            // 
            this.btnHold.BackColor = System.Drawing.Color.Transparent;
            this.btnHold.Font = new System.Drawing.Font("Talrira-Icons", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnHold.ForeColor = System.Drawing.Color.DimGray;
            this.btnHold.Location = new System.Drawing.Point(72, 117);
            this.btnHold.Name = "btnHold";
            this.btnHold.Size = new System.Drawing.Size(29, 29);
            this.btnHold.TabIndex = 37;
            this.btnHold.Text = "\uf04c";
            this.toolTip.SetToolTip(this.btnHold, "Halten/Gespräch fortsetzen");
            this.btnHold.UseVisualStyleBackColor = false;
            this.btnHold.Click += new System.EventHandler(this.btnHold_Click);
            // 
            // pbAvatar_user
            // 
            this.pbAvatar_user.BackColor = System.Drawing.Color.Transparent;
            this.pbAvatar_user.ErrorImage = global::RaldaLia.Properties.Resources.default_avatar;
            this.pbAvatar_user.Image = global::RaldaLia.Properties.Resources.default_avatar;
            this.pbAvatar_user.InitialImage = global::RaldaLia.Properties.Resources.default_avatar;
            this.pbAvatar_user.Location = new System.Drawing.Point(4, 6);
            this.pbAvatar_user.Name = "pbAvatar_user";
            this.pbAvatar_user.Size = new System.Drawing.Size(104, 104);
            this.pbAvatar_user.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pbAvatar_user.TabIndex = 21;
            this.pbAvatar_user.TabStop = false;
            this.pbAvatar_user.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.pbAvatar_user_MouseDoubleClick);
            // 
            // timerDatevNoteSaver
            // 
            this.timerDatevNoteSaver.Enabled = true;
            this.timerDatevNoteSaver.Interval = 500;
            this.timerDatevNoteSaver.Tick += new System.EventHandler(this.timerDatevSave_Tick);
            // 
            // timerCallDuration
            // 
            this.timerCallDuration.Interval = 1000;
            this.timerCallDuration.Tick += new System.EventHandler(this.timerCallDuration_Tick);
            // 
            // timerCloseForm
            // 
            this.timerCloseForm.Interval = 1000;
            this.timerCloseForm.Tick += new System.EventHandler(this.timerCloseForm_Tick);
            // 
            // cmbClientName
            // 
            this.cmbClientName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cmbClientName.DropDownHeight = 1;
            this.cmbClientName.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmbClientName.IntegralHeight = false;
            this.cmbClientName.Location = new System.Drawing.Point(120, 28);
            this.cmbClientName.Name = "cmbClientName";
            this.cmbClientName.Size = new System.Drawing.Size(220, 21);
            this.cmbClientName.TabIndex = 39;
            this.cmbClientName.DropDown += new System.EventHandler(this.cmbClientName_DropDown);
            this.cmbClientName.TextUpdate += new System.EventHandler(this.cmbClientName_TextUpdate);
            this.cmbClientName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cmbClientName_KeyDown);
            // 
            // lblSoftphoneError
            // 
            this.lblSoftphoneError.AutoSize = true;
            this.lblSoftphoneError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblSoftphoneError.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.lblSoftphoneError.Location = new System.Drawing.Point(117, 79);
            this.lblSoftphoneError.Name = "lblSoftphoneError";
            this.lblSoftphoneError.Size = new System.Drawing.Size(210, 13);
            this.lblSoftphoneError.TabIndex = 40;
            this.lblSoftphoneError.Text = "Talrira Softphone ist nicht gestartet ";
            this.lblSoftphoneError.Visible = false;
            // 
            // lbClientsNames
            // 
            this.lbClientsNames.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbClientsNames.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lbClientsNames.IntegralHeight = false;
            this.lbClientsNames.Location = new System.Drawing.Point(120, 50);
            this.lbClientsNames.Name = "lbClientsNames";
            this.lbClientsNames.Size = new System.Drawing.Size(220, 143);
            this.lbClientsNames.TabIndex = 41;
            this.lbClientsNames.Visible = false;
            this.lbClientsNames.Click += new System.EventHandler(this.lbClientsNames_Click);
            this.lbClientsNames.SelectedIndexChanged += new System.EventHandler(this.lbClientsNames_SelectedIndexChanged);
            this.lbClientsNames.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lbClientsNames_KeyDown);
            // 
            // fmCallData
            // 
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(342, 194);
            this.Controls.Add(this.lblSoftphoneError);
            this.Controls.Add(this.cmbClientName);
            this.Controls.Add(this.btnDial);
            this.Controls.Add(this.btnDrop);
            this.Controls.Add(this.btnHold);
            this.Controls.Add(this.btnShowNote);
            this.Controls.Add(this.btnClearDebugStates);
            this.Controls.Add(this.lbDebugStates);
            this.Controls.Add(this.txtCallNote);
            this.Controls.Add(this.pbAvatar_user);
            this.Controls.Add(this.txtClientName);
            this.Controls.Add(this.txtPhoneNumber);
            this.Controls.Add(this.lbClientsNames);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(350, 100);
            this.Name = "fmCallData";
            this.RightToLeftLayout = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.fmCallData_FormClosing);
            this.Resize += new System.EventHandler(this.fmCallData_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.pbAvatar_user)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
