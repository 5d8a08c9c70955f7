// Stand-in for the far end of the PBX's calls (the other party and the desk handset): a console on
// the process's standard input, started once when TAPI is initialised. Commands:
//   ring NUMBER [NAME]   an incoming call on the open line
//   call NUMBER          an outgoing call, as if dialled on the handset
//   answer [ID]          the far end picks up an outgoing call
//   hangup [ID]          the far end hangs up (ID defaults to the newest call)
//   datev ...            handed to the DATEV Arbeitsplatz stand-in
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JulMar.Atapi
{
    internal static class FarEnd
    {
        private static readonly List<TapiCall> calls = new List<TapiCall>();
        private static int started;

        internal static TapiLine OpenLine { get; set; }

        internal static void Add(TapiCall call) { lock (calls) calls.Add(call); }
        internal static void Remove(TapiCall call) { lock (calls) calls.Remove(call); }

        internal static void Start()
        {
            if (Interlocked.Exchange(ref started, 1) == 1)
                return;
            Thread t = new Thread(Run);
            t.IsBackground = true;
            t.Name = "TAPI far end";
            t.Start();
        }

        private static void Run()
        {
            DatevStandIn.DatevArbeitsplatz.Start();
            string input;
            while ((input = Console.In.ReadLine()) != null)
            {
                string[] words = input.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    Execute(words);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("far end: {0}", ex.Message);
                }
            }
        }

        private static void Execute(string[] words)
        {
            string arg = words.Length > 1 ? words[1] : null;
            switch (words[0].ToLowerInvariant())
            {
                case "ring":
                case "call":
                    TapiLine line = OpenLine;
                    if (line == null || arg == null)
                        throw new InvalidOperationException(line == null ? "no open line" : "number missing");
                    CallOrigins origin = words[0].ToLowerInvariant() == "ring" ? CallOrigins.Inbound : CallOrigins.Outbound;
                    TapiCall call = line.Offer(origin, arg, string.Join(" ", words.Skip(2)));
                    Console.WriteLine("TAPI call {0} on '{1}'", call.Id, line.Name);
                    break;
                case "answer":
                    TapiCall outgoing = Find(arg);
                    if (outgoing.CallOrigin != CallOrigins.Outbound)
                        throw new InvalidOperationException("call " + outgoing.Id + " is not outgoing");
                    outgoing.Change(CallState.Ringback, CallState.Connected);
                    break;
                case "hangup":
                    Find(arg).Drop();
                    break;
                case "datev":
                    DatevStandIn.DatevArbeitsplatz.Execute(words);
                    break;
                default:
                    Console.WriteLine("far end: ring NUMBER [NAME] | call NUMBER | answer [ID] | hangup [ID] | datev ...");
                    break;
            }
        }

        private static TapiCall Find(string id)
        {
            lock (calls)
            {
                TapiCall call = id == null ? calls.LastOrDefault() : calls.FirstOrDefault(c => c.Id.ToString() == id);
                if (call == null)
                    throw new InvalidOperationException("no such call");
                return call;
            }
        }
    }
}
