/*
 * Runs the call popup end to end. TapiCallApp starts the application on extension 201 against a
 * test TAPI line, and Ring offers a call on that line, then waits until its CallData and a visible
 * popup exist. Work on the logic or forms goes through Run or Do, which marshal onto the form's
 * thread with Invoke, while WaitFor polls from the test thread. Tests check the popup's controls
 * and the call's direction, state and DATEV contact. They also check the SQLite call history read
 * back by DatevCallID and, with DatevSpy, the events sent to DATEV. Each test ends by dropping the
 * call or waiting for its popup to close.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Datev.Sdd.Data.ClientPlugIn;
using DatevCtiBuddyLib;
using JulMar.Atapi;
using Microsoft.Win32;
using RaldaLia;
using Xunit;

namespace Tests
{
    /// <summary>RaldaLia started on extension 201 with the PBX set, and calls from the TAPI stand-in's far end.</summary>
    public class TapiCallApp : RaldaLiaApp
    {
        public TapiCallApp() : base("201")
        {
            // The server value goes into the current user's settings key. The constructor then
            // waits until the logic reports extension 201 with its line open.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Talrira\CTIConnect\Settings"))
                key.SetValue("server", "127.0.0.1:9");
            // Each poll runs through Run, so BL is read on the form's thread rather than the test
            // thread.
            Assert.True(WaitFor(() => Run(() => BL.TapiExtension == "201" && BL.CurTapiLine.IsOpen)));
        }

        /// <summary>
        /// Invoke runs f on the thread that created the form and blocks until it returns; the
        /// object it returns is cast back to T.
        /// </summary>
        public T Run<T>(Func<T> f) { return (T)Form.Invoke(f); }

        /// <summary>
        /// Like Run, with no result. An exception thrown inside, including a failed assert, is
        /// rethrown here on the test thread.
        /// </summary>
        public void Do(Action a) { Form.Invoke(a); }

        /// <summary>A call from the far end (or, outbound, dialled on the handset) on the open line, through TAPI's events to its popup.</summary>
        public CallData Ring(string number, string name, CallOrigins origin = CallOrigins.Inbound)
        {
            // The popup appears asynchronously after Offer, so the wait needs both the call table
            // entry and a visible form. Outbound models a number dialled on the handset.
            TapiCall call = BL.CurTapiLine.Offer(origin, number, name);
            Assert.True(WaitFor(() => Run(() => BL.GetCallData(call.Id) != null && BL.GetCallData(call.Id).Form.Visible)));
            return Run(() => BL.GetCallData(call.Id));
        }

        /// <summary>True once the call's popup has closed and left BL's call table.</summary>
        public bool Closed(CallData cd) { return WaitFor(() => Run(() => BL.GetCallData(cd.TapiCallID) == null && !cd.Form.Visible)); }

        public static T Find<T>(Form form, string name) where T : Control
        {
            // Nested controls are searched too. Single throws unless exactly one control has the
            // name, so a renamed or duplicated control fails the test here.
            return (T)form.Controls.Find(name, true).Single();
        }
    }

    public class TapiCallTests
    {
        static SQLiteCallHist History(CallData cd)
        {
            // A fresh manager for each read, disposed right after, so each call sees whatever
            // history has been written by then.
            using (SQLiteCallHistMngr hist = new SQLiteCallHistMngr())
                return hist.ReadCallHistObj(cd.DatevCallID);
        }

        /// <summary>Raises a control's event as Windows Forms does, through its protected On... method.</summary>
        static void Raise(Control control, string on, EventArgs e)
        {
            // GetMethod looks for a non-public instance method taking exactly e's runtime type, so
            // a KeyEventArgs finds the OnKeyDown overload for it. If no method matches, GetMethod
            // returns null and Invoke throws a NullReferenceException.
            control.GetType().GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// The first row is a known caller with no TAPI name, shown under the DATEV name with a
        /// client id. The second is an unknown caller, shown under the TAPI name with no client id.
        /// </summary>
        [Theory]
        [InlineData("0301234567", "", "Erika Mustermann", "P-2001", 0xFFA9A9A9)]
        [InlineData("0401112233", "Hans Fremd", "Hans Fremd", "", 0xFFF3B6B6)]
        public void IncomingCallOpensItsPopupWithTheCallerKnownOrNot(string number, string name, string shown, string clientId, uint outline)
        {
            using (TapiCallApp app = new TapiCallApp())
            {
                CallData cd = app.Ring(number, name);
                app.Do(() =>
                {
                    Assert.Equal(ENUM_DIRECTION.eDirIncoming, cd.DatevDirection);
                    Assert.Equal(shown, cd.DatevClientName);
                    // A missing client id is null and is compared as empty. DATEV call events are
                    // expected only when a client id exists.
                    Assert.Equal(clientId, cd.DatevClientID ?? "");
                    Assert.Equal(clientId != "", cd.NeedDatevCallEvents);
                    Assert.Equal(number, TapiCallApp.Find<TextBox>(cd.Form, "txtPhoneNumber").Text);
                    Assert.Equal(shown, TapiCallApp.Find<ComboBox>(cd.Form, "cmbClientName").Text);
                    // The avatar's outline: grey for a DATEV contact, light red for an unknown caller.
                    Bitmap avatar = (Bitmap)TapiCallApp.Find<PictureBox>(cd.Form, "pbAvatar_user").Image;
                    // ToArgb gives a signed int, so it is cast to uint to compare with the hex
                    // values. The pixel is centred three rows from the top, where the outline
                    // runs.
                    Assert.Equal(outline, (uint)avatar.GetPixel(avatar.Width / 2, 3).ToArgb());
                });
                // The history already holds the number once the popup shows.
                Assert.Equal(number, History(cd).PHONE_NUM);

                // A drop from the logic must also remove the popup and its call table entry.
                app.Do(() => app.BL.TapiCall_Drop(cd.TapiCallData));
                Assert.True(app.Closed(cd));
            }
        }

        [Fact]
        public void AnswerHoldResumeAndDropEndTheCallAsFinished()
        {
            using (TapiCallApp app = new TapiCallApp())
            {
                CallData cd = app.Ring("0401112244", "Hans Fremd");
                TapiCall call = cd.TapiCallData;

                // The ringing call offers answer, not dial: the popup's answer button answers it.
                app.Do(() =>
                {
                    Button answer = TapiCallApp.Find<Button>(cd.Form, "btnDial");
                    Assert.True(answer.Visible && answer.Enabled);
                    // Do returns only after the click handler has run, so the TAPI state is
                    // Connected at once. The DATEV state follows later and is polled.
                    answer.PerformClick();
                });
                Assert.Equal(CallState.Connected, call.CallState);
                Assert.True(RaldaLiaApp.WaitFor(() => app.Run(() => cd.DatevCallState == ENUM_CALLSTATE.eCSConnected)));
                Assert.Equal(ENUM_CALLSTATE.eCSConnected, History(cd).CALLSTATE);

                // TapiCall_Hold toggles: the first call puts the call on hold, the second resumes
                // it.
                app.Do(() => app.BL.TapiCall_Hold(call));
                Assert.Equal(CallState.OnHold, call.CallState);
                app.Do(() => app.BL.TapiCall_Hold(call));
                Assert.Equal(CallState.Connected, call.CallState);

                // More than a second passes before the drop, so this call ends as finished rather
                // than as an absence, and BEGIN and END in the history lie at least a second
                // apart.
                Thread.Sleep(1100);
                app.Do(() => app.BL.TapiCall_Drop(call));
                Assert.Equal(CallState.Idle, call.CallState);
                Assert.True(RaldaLiaApp.WaitFor(() => app.Run(() => cd.DatevCallState == ENUM_CALLSTATE.eCSFinished)));
                SQLiteCallHist hist = History(cd);
                Assert.Equal(ENUM_CALLSTATE.eCSFinished, hist.CALLSTATE);
                Assert.True(hist.END - hist.BEGIN >= TimeSpan.FromSeconds(1));
                // The popup closes about three seconds after the end.
                Assert.True(app.Closed(cd));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ACallEndedUnderOneSecondOrWithoutConnectingIsAnAbsence(bool answer)
        {
            using (TapiCallApp app = new TapiCallApp())
            {
                CallData cd = app.Ring("0401112255", "");
                // With answer true the call connects and ends well under a second later; with
                // false it never connects. Both must end as an absence.
                if (answer)
                    app.Do(() => app.BL.TapiCall_Answer(cd.TapiCallData));
                // The far end hangs up.
                cd.TapiCallData.Drop();

                Assert.True(RaldaLiaApp.WaitFor(() => app.Run(() => cd.DatevCallState == ENUM_CALLSTATE.eCSAbsence)));
                Assert.Equal(ENUM_CALLSTATE.eCSAbsence, History(cd).CALLSTATE);
                Assert.True(app.Closed(cd));
            }
        }

        [Fact]
        public void AnExtensionWithoutALineFallsBackToTheFirstTalriraLine()
        {
            using (TapiCallApp app = new TapiCallApp())
            {
                // The line opened at start-up, kept to check that re-initialising closed it.
                TapiLine before = app.BL.CurTapiLine;
                // As the registry poll does on a changed extension.
                app.Do(() =>
                {
                    // There is no line for extension 999, so InitLines must fall back to the first
                    // line of the expected naming, here the one for extension 201.
                    app.BL.TapiExtension = "999";
                    app.BL.InitLines();
                    Assert.Equal("Talrira 201", app.BL.CurTapiLineName);
                    Assert.Equal("201", app.BL.CurTapiLineExtension);
                    Assert.True(app.BL.CurTapiLine.IsOpen);
                    // TAPI was started anew: the line opened before is closed.
                    Assert.False(before.IsOpen);
                });
            }
        }

        [Fact]
        public void TypedLettersListContactsChoosingOneMakesItTheCallsContactEscapeGoesBackAndNothingFallsBackToTapi()
        {
            using (TapiCallApp app = new TapiCallApp())
            using (DatevSpy spy = new DatevSpy())
            {
                // Waits until Active finds an object for the logic's DATEV class id, before the
                // call rings.
                Assert.True(RaldaLiaApp.WaitFor(() => RaldaLiaApp.Active(app.BL.ClsIDDATEV) != null));
                CallData cd = app.Ring("0401112277", "Hans Fremd");
                app.Do(() =>
                {
                    ComboBox name = TapiCallApp.Find<ComboBox>(cd.Form, "cmbClientName");
                    ListBox list = TapiCallApp.Find<ListBox>(cd.Form, "lbClientsNames");
                    // The popup reacts to TextUpdate, which type raises by hand right after
                    // setting Text.
                    Action<string> type = text => { name.Text = text; Raise(name, "OnTextUpdate", EventArgs.Empty); };
                    // Two letters list nothing; three list the matching persons and institutions by name.
                    type("Mu");
                    Assert.Empty(list.Items);
                    // The lower-case query "must" matches names that begin with a capital, so the
                    // match ignores case. The results list persons and institutions together.
                    type("must");
                    Assert.True(list.Visible);
                    Assert.Equal(new[] { "Erika Mustermann", "Finanzamt Musterstadt" }, list.Items.Cast<CtiListItem>().Select(c => c.Name));
                    list.SelectedIndex = 1;
                    // Return on the second entry chooses the institution. Client id, name and data
                    // source come from it, DATEV events become needed, and the list hides.
                    Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    Assert.Equal(new object[] { "I-1001", "Finanzamt Musterstadt", "DATEV_Institutionen", true, false },
                        new object[] { cd.DatevClientID, cd.DatevClientName, cd.DatevDataSource, cd.NeedDatevCallEvents, list.Visible });

                    // Escape drops what was typed and shows the chosen contact again.
                    type("kran");
                    // Escape after typing "kran" puts the chosen institution's name back and keeps
                    // its client id.
                    Raise(name, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                    Assert.Equal(new object[] { "Finanzamt Musterstadt", false, "I-1001" }, new object[] { name.Text, list.Visible, cd.DatevClientID });

                    // Another choice changes the call's addressee.
                    type("must");
                    list.SelectedIndex = 0;
                    // Choosing the first entry switches the call to the person.
                    Raise(list, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    Assert.Equal("P-2001", cd.DatevClientID);

                    // Choosing with nothing selected falls back to the caller's TAPI data.
                    type("xyz");
                    // "xyz" lists nothing, so the click has no selection. The call falls back to
                    // the TAPI caller: empty client id, TAPI name and number, no DATEV events, and
                    // the combo shows the TAPI name.
                    Raise(list, "OnClick", EventArgs.Empty);
                    Assert.Equal(new object[] { "", "Hans Fremd", "0401112277", false, "Hans Fremd" },
                        new object[] { cd.DatevClientID, cd.DatevClientName, cd.DatevPhoneNumber, cd.NeedDatevCallEvents, name.Text });
                });
                // The unknown caller got no DATEV call; choosing the contact told DATEV of it.
                Assert.True(RaldaLiaApp.WaitFor(() => spy.Has("NewCall", cd.DatevCallID, ENUM_CALLSTATE.eCSOffered)));
                Assert.True(spy.Has("CallAdressatChanged", cd.DatevCallID, ENUM_CALLSTATE.eCSOffered));
                app.Do(() => app.BL.TapiCall_Drop(cd.TapiCallData));
            }
        }

        [Fact]
        public void ANoteIsSavedToDatevAndTheHistoryThreeSecondsAfterTheLastKey()
        {
            using (TapiCallApp app = new TapiCallApp())
            using (DatevSpy spy = new DatevSpy())
            {
                Assert.True(RaldaLiaApp.WaitFor(() => RaldaLiaApp.Active(app.BL.ClsIDDATEV) != null));
                // The same number as the known caller in the first theory, so the call has a DATEV
                // contact and DATEV events are sent for it.
                CallData cd = app.Ring("0301234567", "");
                app.Do(() =>
                {
                    // Checking the note button shows the note box before text is entered.
                    TapiCallApp.Find<CheckBox>(cd.Form, "btnShowNote").Checked = true;
                    TextBox note = TapiCallApp.Find<TextBox>(cd.Form, "txtCallNote");
                    note.Text = "Rückruf morgen";
                    // Only the key-up is raised, which starts the delay before saving.
                    Raise(note, "OnKeyUp", new KeyEventArgs(Keys.N));
                });
                // At two seconds the note must still be unsaved. The following wait, passed 3000,
                // must then see it, which brackets the three-second delay after the key-up.
                Thread.Sleep(2000);
                Assert.NotEqual("Rückruf morgen", History(cd).NOTE);
                Assert.True(RaldaLiaApp.WaitFor(() => History(cd).NOTE == "Rückruf morgen", 3000));
                // Only the note sends DATEV a state change while the call still rings.
                Assert.True(RaldaLiaApp.WaitFor(() => spy.Has("CallStateChanged", cd.DatevCallID, ENUM_CALLSTATE.eCSOffered)));
                app.Do(() => app.BL.TapiCall_Drop(cd.TapiCallData));
            }
        }

        [Fact]
        public void ACallPlacedOnThePhoneOpensAnOutgoingPopup()
        {
            using (TapiCallApp app = new TapiCallApp())
            {
                // Outbound offers the call as dialled on the handset, so the popup opens for an
                // outgoing call.
                CallData cd = app.Ring("0401112288", "", CallOrigins.Outbound);
                app.Do(() =>
                {
                    Assert.Equal(ENUM_DIRECTION.eDirOutgoing, cd.DatevDirection);
                    Assert.Equal("Abgehend", cd.Form.Text);
                    Assert.Equal("0401112288", TapiCallApp.Find<TextBox>(cd.Form, "txtPhoneNumber").Text);
                    // An outgoing popup shows the name in a plain text box instead of the
                    // searchable combo.
                    Assert.True(TapiCallApp.Find<TextBox>(cd.Form, "txtClientName").Visible);
                    Assert.False(TapiCallApp.Find<ComboBox>(cd.Form, "cmbClientName").Visible);
                });
                SQLiteCallHist hist = History(cd);
                // The history records the dialled number and the outgoing direction.
                Assert.Equal(new object[] { "0401112288", ENUM_DIRECTION.eDirOutgoing }, new object[] { hist.PHONE_NUM, hist.DIRECTION });

                // The far end hangs up before answering: the popup follows the call and closes.
                cd.TapiCallData.Drop();
                Assert.True(app.Closed(cd));
            }
        }
    }
}
