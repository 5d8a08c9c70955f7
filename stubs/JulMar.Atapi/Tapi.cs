// Stand-in for the TAPI library (JulMar.Atapi) over Windows' telephony service and the PBX's line
// driver, which this machine lacks. It offers the lines named by the environment variable TAPI_LINES
// ("Talrira 201;Talrira 202"); the far end of their calls is typed on standard input (FarEnd.cs).
// Events come on one thread of their own, in order: NewCall first, then the state changes.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace JulMar.Atapi
{
    public enum CallState { Unknown, Idle, Offering, Ringback, Connected, OnHold, Disconnected }
    public enum CallOrigins { Unknown, Inbound, Outbound }
    public enum CallReasons { Unknown, Direct }
    public enum Privilege { None, Monitor, Owner }
    public enum LineInfoChangeTypes { NumberOfCalls }

    public class TapiManager
    {
        /// <summary>
        /// The application name is ignored in this stub, whereas the library hands it to TAPI when
        /// it initialises.
        /// </summary>
        public TapiManager(string appName) { }

        public TapiLine[] Lines { get; private set; } = new TapiLine[0];

        public bool Initialize()
        {
            string names = Environment.GetEnvironmentVariable("TAPI_LINES") ?? "";
            Lines = names.Split(';').Select(n => n.Trim()).Where(n => n.Length > 0)
                .Select((n, i) => new TapiLine(i, n)).ToArray();
            FarEnd.Start();
            return true;
        }

        public void Shutdown()
        {
            foreach (TapiLine line in Lines)
                line.Close();
        }
    }

    public class TapiAddress
    {
        internal TapiAddress(string address) { Address = address; }
        public string Address { get; }
        public override string ToString() { return Address; }
    }

    public class TapiLine
    {
        internal TapiLine(int id, string name)
        {
            Id = id;
            Name = name;
            Addresses = new[] { new TapiAddress(Extension) };
        }

        public int Id { get; }
        public string Name { get; }
        public TapiAddress[] Addresses { get; }
        public bool IsOpen { get; private set; }
        /// <summary>Our side's number: the last word of the line's name.</summary>
        internal string Extension { get { return Name.Split(' ').Last(); } }

        public event EventHandler<NewCallEventArgs> NewCall;
        public event EventHandler<CallStateEventArgs> CallStateChanged;
        public event EventHandler<CallInfoChangeEventArgs> CallInfoChanged;
        public event EventHandler<LineInfoChangeEventArgs> Changed;
        public event EventHandler Ringing;

        public void Open()
        {
            IsOpen = true;
            FarEnd.OpenLine = this;
        }

        public void Close()
        {
            if (!IsOpen)
                return;
            IsOpen = false;
            if (FarEnd.OpenLine == this)
                FarEnd.OpenLine = null;
        }

        /// <summary>Places an outbound call; it rings at the far end until `answer` is typed.</summary>
        public TapiCall MakeCall(string number)
        {
            if (!IsOpen)
                throw new InvalidOperationException("Line '" + Name + "' is not open");
            TapiCall call = new TapiCall(this, CallOrigins.Outbound, Extension, "", number, "");
            call.SetState(CallState.Ringback);
            return call;
        }

        /// <summary>A new call from the far end or the handset: NewCall, then its first state.</summary>
        internal TapiCall Offer(CallOrigins origin, string number, string name)
        {
            TapiCall call = origin == CallOrigins.Inbound
                ? new TapiCall(this, origin, number, name, Extension, "")
                : new TapiCall(this, origin, Extension, "", number, name);
            Events.Post(() => NewCall?.Invoke(this, new NewCallEventArgs(call)));
            if (origin == CallOrigins.Inbound)
                Events.Post(() => Ringing?.Invoke(this, EventArgs.Empty));
            call.SetState(origin == CallOrigins.Inbound ? CallState.Offering : CallState.Ringback);
            return call;
        }

        /// <summary>A call came or went: the line's number of calls changed.</summary>
        internal void RaiseNumberOfCallsChanged()
        {
            if (IsOpen)
                Events.Post(() => Changed?.Invoke(this, new LineInfoChangeEventArgs(this, LineInfoChangeTypes.NumberOfCalls)));
        }

        internal void RaiseStateChanged(TapiCall call, CallState state, CallState old)
        {
            Events.Post(() => CallStateChanged?.Invoke(this, new CallStateEventArgs(call, state, old)));
        }

        internal void RaiseInfoChanged(TapiCall call)
        {
            Events.Post(() => CallInfoChanged?.Invoke(this, new CallInfoChangeEventArgs(call)));
        }

        public override string ToString() { return Name; }
    }

    public class TapiCall
    {
        private static int lastId;

        internal TapiCall(TapiLine line, CallOrigins origin, string callerId, string callerName, string calledId, string calledName)
        {
            Id = Interlocked.Increment(ref lastId);
            Line = line;
            CallOrigin = origin;
            CallerId = callerId;
            CallerName = callerName ?? "";
            CalledId = calledId;
            CalledName = calledName ?? "";
            FarEnd.Add(this);
        }

        public int Id { get; }
        internal TapiLine Line { get; }
        public CallOrigins CallOrigin { get; }
        public CallState CallState { get; private set; }
        /// <summary>
        /// The reason is always Direct in this stub, whereas the library reports the reason TAPI
        /// gives for each call.
        /// </summary>
        public CallReasons CallReason { get { return CallReasons.Direct; } }
        public string CallerId { get; }
        public string CallerName { get; }
        public string CalledId { get; }
        public string CalledName { get; }
        public string ConnectedId { get; private set; } = "";
        /// <summary>
        /// RelatedId and TrunkId are never set here and stay 0, whereas the library reads them from
        /// TAPI's call information.
        /// </summary>
        public int RelatedId { get; }
        public int TrunkId { get; }
        public Privilege Privilege { get; set; } = Privilege.Owner;
        /// <summary>
        /// The features come only from the call's state here, through CallFeatures, rather than
        /// from the call features TAPI reports for the call.
        /// </summary>
        public CallFeatures Features { get { return new CallFeatures(CallState); } }

        public void Answer() { Change(CallState.Offering, CallState.Connected); }
        public void Hold() { Change(CallState.Connected, CallState.OnHold); }
        public void Unhold() { Change(CallState.OnHold, CallState.Connected); }

        public void Drop()
        {
            if (!Features.CanDrop)
                throw new InvalidOperationException("Call " + Id + " can't be dropped in state " + CallState);
            SetState(CallState.Disconnected);
            SetState(CallState.Idle);
        }

        internal void Change(CallState from, CallState to)
        {
            if (CallState != from)
                throw new InvalidOperationException("Call " + Id + " is " + CallState + ", not " + from);
            SetState(to);
        }

        internal void SetState(CallState state)
        {
            CallState old;
            lock (this)
            {
                old = CallState;
                CallState = state;
            }
            Console.WriteLine("TAPI call {0}: {1} ({2} {3} -> {4})", Id, state, CallOrigin, CallerId, CalledId);
            Line.RaiseStateChanged(this, state, old);
            if (old == CallState.Unknown || state == CallState.Idle)
                Line.RaiseNumberOfCallsChanged();
            if (state == CallState.Connected && ConnectedId == "")
            {
                ConnectedId = CallOrigin == CallOrigins.Inbound ? CallerId : CalledId;
                Line.RaiseInfoChanged(this);
            }
            if (state == CallState.Idle)
                FarEnd.Remove(this);
        }
    }

    /// <summary>What the call's state allows.</summary>
    public class CallFeatures
    {
        private readonly CallState state;
        internal CallFeatures(CallState state) { this.state = state; }
        public bool CanAnswer { get { return state == CallState.Offering; } }
        public bool CanHold { get { return state == CallState.Connected; } }
        public bool CanUnhold { get { return state == CallState.OnHold; } }
        public bool CanDrop
        {
            get { return state == CallState.Offering || state == CallState.Ringback || state == CallState.Connected || state == CallState.OnHold; }
        }
    }

    public class NewCallEventArgs : EventArgs
    {
        internal NewCallEventArgs(TapiCall call) { Call = call; }
        public TapiCall Call { get; }
    }

    public class CallInfoChangeEventArgs : EventArgs
    {
        internal CallInfoChangeEventArgs(TapiCall call) { Call = call; }
        public TapiCall Call { get; }
    }

    public class CallStateEventArgs : EventArgs
    {
        internal CallStateEventArgs(TapiCall call, CallState state, CallState old)
        {
            Call = call;
            CallState = state;
            OldCallState = old;
        }
        public TapiCall Call { get; }
        public CallState CallState { get; }
        public CallState OldCallState { get; }
    }

    public class LineInfoChangeEventArgs : EventArgs
    {
        internal LineInfoChangeEventArgs(TapiLine line, LineInfoChangeTypes change)
        {
            Line = line;
            Change = change;
        }
        internal TapiLine Line { get; }
        public LineInfoChangeTypes Change { get; }
    }

    /// <summary>TAPI's event thread: raises the queued events one after another.</summary>
    internal static class Events
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        static Events()
        {
            Thread t = new Thread(() =>
            {
                foreach (Action a in queue.GetConsumingEnumerable())
                {
                    try { a(); }
                    catch (Exception ex) { Console.WriteLine("TAPI event handler failed: {0}", ex); }
                }
            });
            t.IsBackground = true;
            t.Name = "TAPI events";
            t.Start();
        }

        internal static void Post(Action a) { queue.Add(a); }
    }
}
