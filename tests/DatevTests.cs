using System;
using System.IO;
using System.Linq;
using DatevCtiBuddyLib;
using JulMar.Atapi;
using RaldaLia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What the DATEV stand-in, registered under DATEV's CLSID, prints of the notifications it gets.
    /// </summary>
    public class DatevSpy : IDisposable
    {
        /// <summary>
        /// Collects everything written to the console while the spy is active.
        /// </summary>
        readonly StringWriter output = new StringWriter();
        readonly TextWriter writer;
        readonly TextWriter oldOut = Console.Out;

        public DatevSpy() { Console.SetOut(writer = TextWriter.Synchronized(output)); }

        /// <summary>
        /// The trailing spaces in both patterns keep call id "12" from matching "123", and one
        /// state name from matching a longer one.
        /// </summary>
        public bool Has(string name, string callId, ENUM_CALLSTATE state)
        {
            // The synchronized writer locks itself while it writes; the text is read under that lock.
            lock (writer) return output.ToString().Split('\n').Any(l => l.StartsWith("DATEV: " + name + " CallID=" + callId + " ") && l.Contains(" State=" + state + " "));
        }

        public void Dispose() { Console.SetOut(oldOut); }
    }

    /// <summary>
    /// DATEV's requests through BuddyAdapter, found in the running object table as DATEV finds it,
    /// against RaldaLia running on line "Talrira 201".
    /// </summary>
    public class DatevTests : IDisposable
    {
        /// <summary>
        /// Created before the spy, so console output from the start is not captured.
        /// </summary>
        readonly RaldaLiaApp app = new RaldaLiaApp("201");
        readonly DatevSpy spy = new DatevSpy();
        readonly BuddyAdapter adapter;

        public DatevTests()
        {
            // The TAPI stand-in starts the DATEV stand-in, which registers itself.
            Assert.True(RaldaLiaApp.WaitFor(() => RaldaLiaApp.Active(app.BL.ClsIDDATEV) != null && app.BL.CurTapiLineName == "Talrira 201"));
            // The cast throws if what is registered under that CLSID is not a BuddyAdapter.
            adapter = (BuddyAdapter)RaldaLiaApp.Active(app.BL.ClsIDBuddy);
        }

        public void Dispose()
        {
            // The app closes first, while the spy still captures, then the old console comes back.
            app.Dispose();
            spy.Dispose();
        }

        CallData Call(Func<CallData, bool> match)
        {
            CallData found = null;
            // Reads the table on the form's thread and polls until a row matches or WaitFor's 8 s
            // pass; the assignment keeps the row found.
            Assert.True(RaldaLiaApp.WaitFor(() => (found = (CallData)app.Form.Invoke(new Func<CallData>(() => app.BL.TableCallData.FirstOrDefault(match)))) != null));
            return found;
        }

        [Fact]
        public void DialWithoutCallIdDialsOnTheLineOpensThePopupAndTellsDatev()
        {
            DatevCallData request = new DatevCallData { CallID = "", CalledNumber = "089 444 5550", Adressatenname = "Beispiel Bau GmbH" };
            ((IDatevCtiControl)adapter).Dial(request);

            // An empty CallID asks RaldaLia to make one and write it back into the request.
            Assert.False(string.IsNullOrEmpty(request.CallID));
            CallData cd = Call(c => c.DatevCallID == request.CallID);
            Assert.True(RaldaLiaApp.WaitFor(() => cd.TapiCallData != null && cd.Form != null));
            // Spaces in the requested number are removed before dialling.
            Assert.Equal("0894445550", cd.TapiCallData.CalledId);
            Assert.Equal(CallState.Ringback, cd.TapiCallData.CallState);
            Assert.Same(app.BL.CurTapiLine, cd.TapiCallData.Line);
            Assert.True((bool)app.Form.Invoke(new Func<bool>(() => cd.Form.Visible)));
            Assert.True(RaldaLiaApp.WaitFor(() => spy.Has("NewCall", request.CallID, ENUM_CALLSTATE.eCSOffered)));

            // Plays the far end answering.
            cd.TapiCallData.Change(CallState.Ringback, CallState.Connected);
            Assert.True(RaldaLiaApp.WaitFor(() => spy.Has("CallStateChanged", request.CallID, ENUM_CALLSTATE.eCSConnected)));
            // A call shorter than a second counts as not reached.
            System.Threading.Thread.Sleep(1100);
            cd.TapiCallData.Drop();
            Assert.True(RaldaLiaApp.WaitFor(() => spy.Has("CallStateChanged", request.CallID, ENUM_CALLSTATE.eCSFinished)));
        }

        [Fact]
        public void ACallDialledOnThePhoneAfterADialFromDatevKeepsItsOwnIdAndHistoryRow()
        {
            DatevCallData request = new DatevCallData { CallID = "", CalledNumber = "0301234567", Adressatenname = "Erika Mustermann" };
            ((IDatevCtiControl)adapter).Dial(request);
            Call(c => c.DatevCallID == request.CallID);

            // Dialling the same number on the line itself, not through the adapter.
            TapiCall call = app.BL.CurTapiLine.Offer(CallOrigins.Outbound, "0301234567", "");
            CallData cd = Call(c => c.TapiCallID == call.Id);
            // The new call gets its own record even though a request for that number is pending.
            Assert.NotEqual(request.CallID, cd.DatevCallID);
            using (SQLiteCallHistMngr hist = new SQLiteCallHistMngr())
            {
                Assert.Equal("0301234567", hist.ReadCallHistObj(request.CallID).PHONE_NUM);
                Assert.Equal("0301234567", hist.ReadCallHistObj(cd.DatevCallID).PHONE_NUM);
            }
        }

        [Fact]
        public void DialWithARingingCallsIdAnswersItAndDropEndsIt()
        {
            // An incoming call from a number in the example contacts.
            TapiCall call = app.BL.CurTapiLine.Offer(CallOrigins.Inbound, "0301234567", "");
            CallData cd = Call(c => c.TapiCallID == call.Id);
            // The caller is a known contact, so DATEV hears of the call.
            Assert.True(RaldaLiaApp.WaitFor(() => spy.Has("NewCall", cd.DatevCallID, ENUM_CALLSTATE.eCSOffered)));

            // Only an incoming call's record answers.
            ((IDatevCtiControl)adapter).Dial(new DatevCallData { CallID = cd.DatevCallID, Direction = ENUM_DIRECTION.eDirOutgoing });
            // Gives a wrongly answered call time to show before the state is checked.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(CallState.Offering, call.CallState);

            ((IDatevCtiControl)adapter).Dial(new DatevCallData { CallID = cd.DatevCallID, Direction = ENUM_DIRECTION.eDirIncoming });
            Assert.True(RaldaLiaApp.WaitFor(() => call.CallState == CallState.Connected));

            System.Threading.Thread.Sleep(1100);
            ((IDatevCtiControl)adapter).Drop(new DatevCallData { CallID = cd.DatevCallID });
            // Idle shows the line itself dropped the call, not only the record.
            Assert.True(RaldaLiaApp.WaitFor(() => call.CallState == CallState.Idle));
            Assert.True(RaldaLiaApp.WaitFor(() => spy.Has("CallStateChanged", cd.DatevCallID, ENUM_CALLSTATE.eCSFinished)));
        }
    }
}
