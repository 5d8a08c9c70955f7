using System;
using System.Drawing;
using System.Linq;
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
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Talrira\CTIConnect\Settings"))
                key.SetValue("server", "127.0.0.1:9");
            Assert.True(WaitFor(() => Run(() => BL.TapiExtension == "201" && BL.CurTapiLine.IsOpen)));
        }

        public T Run<T>(Func<T> f) { return (T)Form.Invoke(f); }

        public void Do(Action a) { Form.Invoke(a); }

        /// <summary>A call from the far end on the open line, through TAPI's events to its popup.</summary>
        public CallData Ring(string number, string name)
        {
            TapiCall call = BL.CurTapiLine.Offer(CallOrigins.Inbound, number, name);
            Assert.True(WaitFor(() => Run(() => BL.GetCallData(call.Id) != null && BL.GetCallData(call.Id).Form.Visible)));
            return Run(() => BL.GetCallData(call.Id));
        }

        /// <summary>True once the call's popup has closed and left BL's call table.</summary>
        public bool Closed(CallData cd) { return WaitFor(() => Run(() => BL.GetCallData(cd.TapiCallID) == null && !cd.Form.Visible)); }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }

    public class TapiCallTests
    {
        static SQLiteCallHist History(CallData cd)
        {
            using (SQLiteCallHistMngr hist = new SQLiteCallHistMngr())
                return hist.ReadCallHistObj(cd.DatevCallID);
        }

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
                    Assert.Equal(clientId, cd.DatevClientID ?? "");
                    Assert.Equal(clientId != "", cd.NeedDatevCallEvents);
                    Assert.Equal(number, TapiCallApp.Find<TextBox>(cd.Form, "txtPhoneNumber").Text);
                    Assert.Equal(shown, TapiCallApp.Find<ComboBox>(cd.Form, "cmbClientName").Text);
                    // The avatar's outline: grey for a DATEV contact, light red for an unknown caller.
                    Bitmap avatar = (Bitmap)TapiCallApp.Find<PictureBox>(cd.Form, "pbAvatar_user").Image;
                    Assert.Equal(outline, (uint)avatar.GetPixel(avatar.Width / 2, 3).ToArgb());
                });
                Assert.Equal(number, History(cd).PHONE_NUM);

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

                app.Do(() => app.BL.TapiCall_Answer(call));
                Assert.Equal(CallState.Connected, call.CallState);
                Assert.True(RaldaLiaApp.WaitFor(() => app.Run(() => cd.DatevCallState == ENUM_CALLSTATE.eCSConnected)));
                Assert.Equal(ENUM_CALLSTATE.eCSConnected, History(cd).CALLSTATE);

                app.Do(() => app.BL.TapiCall_Hold(call));
                Assert.Equal(CallState.OnHold, call.CallState);
                app.Do(() => app.BL.TapiCall_Hold(call));
                Assert.Equal(CallState.Connected, call.CallState);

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
                TapiLine before = app.BL.CurTapiLine;
                // As the registry poll does on a changed extension.
                app.Do(() =>
                {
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
    }
}
