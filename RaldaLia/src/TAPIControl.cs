using System;
using JulMar.Atapi;
using Serilog;

namespace RaldaLia
{
    /// <summary>
    /// Wraps the TAPI library: initialises TAPI, lists its lines in the main form and opens the
    /// chosen line with the main form's event handlers.
    /// </summary>
    public class TAPIControl : IDisposable
    {
        private readonly string appName;
        private readonly BL bl;
        internal TapiManager _mgr;

        public bool TapiOk { get; private set; }

        public TAPIControl(string appName, BL bl)
        {
            this.appName = appName;
            this.bl = bl;
        }

        /// <summary>
        /// Initialises TAPI anew, closing the lines of an earlier start, and lists the lines.
        /// </summary>
        public void InitLines()
        {
            Shutdown();
            _mgr = new TapiManager(appName);
            TapiOk = _mgr.Initialize();
            Log.Information("TAPI initialised ({0}), {1} line(s)", TapiOk, _mgr.Lines.Length);

            if (bl.form != null)
            {
                bl.form.CBTAPILines.Items.Clear();
                bl.form.CBTAPILines.Items.AddRange(_mgr.Lines);
            }
        }

        /// <summary>
        /// Opens the line and joins its events to the main form, once each.
        /// </summary>
        public void ReopenLine(TapiLine line)
        {
            fmRaldaLia f = bl.form;
            line.Close();
            line.NewCall -= f.OnTAPIEvent_NewIncomingCall;
            line.NewCall += f.OnTAPIEvent_NewIncomingCall;
            line.CallStateChanged -= f.OnTAPIEvent_CallStateChange;
            line.CallStateChanged += f.OnTAPIEvent_CallStateChange;
            line.CallInfoChanged -= f.OnTAPIEvent_CallInfoChange;
            line.CallInfoChanged += f.OnTAPIEvent_CallInfoChange;
            line.Changed -= f.OnTAPIEvent_LineStateChanged;
            line.Changed += f.OnTAPIEvent_LineStateChanged;
            line.Ringing -= f.OnTAPIEvent_Ringing;
            line.Ringing += f.OnTAPIEvent_Ringing;
            line.Open();
            Log.Information("TAPI line '{0}' opened", line.Name);
        }

        private void Shutdown()
        {
            if (_mgr == null)
                return;
            _mgr.Shutdown();
            _mgr = null;
            TapiOk = false;
            Log.Information("TAPI shut down");
        }

        public void Dispose()
        {
            Shutdown();
        }
    }
}
