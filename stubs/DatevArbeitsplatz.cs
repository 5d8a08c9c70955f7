// Stand-in for DATEV Arbeitsplatz, the host program on the other side of the running object table.
// It registers its notification object under DATEV's CLSID, prints each notification it gets, and
// sends dial, take, drop and calldata requests to the telephony client found in the table.
using System;
using System.Collections.Generic;
using DatevCtiBuddyLib;
using RaldaLia;

namespace DatevStandIn
{
    internal static class DatevArbeitsplatz
    {
        // DATEV's own CLSID and the one the telephony client registers its adapter under.
        private static Guid clsIdDatev = new Guid("A299D197-E7C3-43E2-8ACC-C608FC2A7806");
        private static Guid clsIdBuddy = new Guid("D8CA0C15-8585-494A-93DF-07D706629793");

        // The last record notified for each call id, as DATEV keeps its calls.
        private static readonly Dictionary<string, IDatevCtiData> calls = new Dictionary<string, IDatevCtiData>();
        private static uint regId;

        /// <summary>Called once when the far-end console starts.</summary>
        public static void Start()
        {
            ROT.RegisterActiveObject(new Notification(), ref clsIdDatev, 0, out regId);
            Console.WriteLine("DATEV: registered");
        }

        /// <summary>Called with the words of a console line that begins with "datev".</summary>
        public static void Execute(string[] words)
        {
            string cmd = words.Length > 1 ? words[1] : "";
            if (words.Length < 3 || (cmd != "dial" && cmd != "take" && cmd != "drop" && cmd != "calldata"))
            {
                Console.WriteLine("DATEV: datev dial NUMBER [NAME] | datev take CALLID | datev drop CALLID | datev calldata CALLID");
                return;
            }
            object adapter = null;
            uint reserved = 0;
            ROT.GetActiveObject(ref clsIdBuddy, ref reserved, out adapter);
            if (adapter == null)
            {
                Console.WriteLine("DATEV: telephony client not running");
                return;
            }
            try
            {
                DatevCallData record = new DatevCallData();
                switch (cmd)
                {
                    case "dial":
                        // A new outgoing call carries no call id; the client gives one back.
                        record.CallID = "";
                        record.CalledNumber = words[2];
                        record.Adressatenname = string.Join(" ", words, 3, words.Length - 3);
                        ((IDatevCtiControl)adapter).Dial(record);
                        Console.WriteLine("DATEV: dial {0} -> CallID {1}", record.CalledNumber, record.CallID);
                        break;
                    case "take":
                        IDatevCtiData known;
                        lock (calls)
                        {
                            calls.TryGetValue(words[2], out known);
                        }
                        if (known == null)
                        {
                            Console.WriteLine("DATEV: unknown call {0}", words[2]);
                            return;
                        }
                        ((IDatevCtiControl)adapter).Dial(known);
                        break;
                    case "drop":
                        record.CallID = words[2];
                        ((IDatevCtiControl)adapter).Drop(record);
                        break;
                    case "calldata":
                        record = new DatevCallData { CallID = words[2], Note = "", Begin = DateTime.MinValue, End = DateTime.MinValue };
                        ((IDatevCtiHistory)adapter).GetCallData(record);
                        Console.WriteLine("DATEV: calldata" + Describe(record));
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("DATEV: {0} failed: {1}", cmd, ex.Message);
            }
        }

        private static string Describe(IDatevCtiData d)
        {
            return string.Format(" CallID={0} Number={1} Name={2} AdressatenId={3} DataSource={4} Begin={5:dd.MM.yyyy HH:mm:ss} End={6:dd.MM.yyyy HH:mm:ss} State={7} Direction={8} Note={9}",
                d.CallID, d.CalledNumber, d.Adressatenname, d.AdressatenId, d.DataSource, d.Begin, d.End, d.CallState, d.Direction, d.Note);
        }

        /// <summary>
        /// DATEV's notification object: prints each notification with its call data and keeps a
        /// copy of the call's record.
        /// </summary>
        private class Notification : IDatevCtiNotification
        {
            private static void Print(string name, object pCallData)
            {
                IDatevCtiData d = (IDatevCtiData)pCallData;
                DatevCallData copy = new DatevCallData
                {
                    CallID = d.CallID, CalledNumber = d.CalledNumber, Adressatenname = d.Adressatenname,
                    AdressatenId = d.AdressatenId, DataSource = d.DataSource, Begin = d.Begin, End = d.End,
                    CallState = d.CallState, Direction = d.Direction, Note = d.Note, SyncID = d.SyncID
                };
                lock (calls)
                {
                    calls[d.CallID] = copy;
                }
                Console.WriteLine("DATEV: " + name + Describe(d));
            }

            public void NewCall(object pCallData) { Print("NewCall", pCallData); }
            public void NewJournal(object pCallData) { Print("NewJournal", pCallData); }
            public void CallStateChanged(object pCallData) { Print("CallStateChanged", pCallData); }
            public void CallAdressatChanged(object pCallData) { Print("CallAdressatChanged", pCallData); }
        }
    }
}
