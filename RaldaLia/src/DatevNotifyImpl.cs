/*
 * Forwards telephony events to the suite's notification object. Each of the four methods looks up
 * the running object under the class ID held by the BL given to the constructor, casts it to
 * IDatevCtiNotification and passes the call data on. An exception from the forwarded call is
 * logged and not rethrown. The lookup itself sits outside the try, so an exception from it reaches
 * the caller. The methods read the class ID through m_bl, so they must not be called after Dispose
 * has cleared it.
 */
using System;
using System.ComponentModel.Design;
using System.Windows.Forms;
using DatevCtiBuddyLib;
using Serilog;

namespace RaldaLia
{
    /// <summary>
    /// Sends notifications to the running suite, which is found anew in the Running Object Table on
    /// every call rather than cached.
    /// </summary>
    internal class DatevNotifyImpl : IDisposable
    {
        /// <summary>
        /// Read on every notification for the class ID; it is null once Dispose has run.
        /// </summary>
        private BL m_bl;

        #region C'tors
        internal DatevNotifyImpl(BL bl)
        {
            m_bl = bl;
        }
        #endregion

        #region IDatevCtiNotification Members

        internal void NewCall(DatevCallData objCallData)
        {
            object tmpObj = null;
            // Passed by reference only because the lookup's signature asks for it; zero is the
            // only value given here.
            UInt32 reserved = 0;
            // Looks up the suite's object under the class ID held by BL; a null result means the
            // suite is not running.
            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref reserved, out tmpObj);
            if (tmpObj == null) {
                Log.Error("DATEV is not running");
            } else {
                try {
                    // An object without the notification interface gives null here, so the call is
                    // silently skipped.
                    var objNotify = tmpObj as IDatevCtiNotification;
                    // The call data goes through unchanged, so any fields the suite reads must
                    // already be set by the caller.
                    objNotify?.NewCall(objCallData);
                } catch (Exception ex) {
                    Log.Error("Exception: {0}", ex.ToString());
                }
            }
        }

        internal void NewJournal(DatevCallData objCallData)
        {
            object tmpObj = null;
            UInt32 reserved = 0;
            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref reserved, out tmpObj);
            // Journal and caller-change notifications show a blocking message box when the suite
            // is absent, while new-call and state-change notifications only log.
            if (tmpObj == null) {
                // MessageBox.Show blocks the calling thread until the user closes the box, so this
                // notification does not return before then.
                MessageBox.Show(
                    "Eine Voraussetzung für den WelnorioDatevIntegration ist nicht erfüllt.\nDer DATEV Arbeitsplatz pro muss gestartet sein\nund DATEV Telefonie Basis muss installiert sein.",
                    "WelnorioDatevIntegration",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            } else {
                try {
                    var objNotify = tmpObj as IDatevCtiNotification;
                    objNotify?.NewJournal(objCallData);
                } catch (Exception ex) {
                    Log.Error("Exception: {0}", ex.ToString());
                }
            }
        }
        /// <summary>
        /// Follows the same path as NewCall: a missing suite is only logged, never shown to the
        /// user.
        /// </summary>
        internal void CallStateChanged(DatevCallData objCallData)
        {
            object tmpObj = null;
            UInt32 reserved = 0;
            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref reserved, out tmpObj);
            if (tmpObj == null) {
                Log.Error("DATEV is not running");
            } else {
                try {
                    var objNotify = tmpObj as IDatevCtiNotification;
                    objNotify?.CallStateChanged(objCallData);
                } catch (Exception ex) {
                    Log.Error("Exception: {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Follows the same path as NewJournal, including the blocking message box when the suite
        /// is absent.
        /// </summary>
        internal void CallAdressatChanged(DatevCallData objCallData)
        {
            object tmpObj = null;
            UInt32 reserved = 0;
            ROT.GetActiveObject(ref m_bl.ClsIDDATEV, ref reserved, out tmpObj);
            if (tmpObj == null) {
                MessageBox.Show(
                    "Eine Voraussetzung für den WelnorioDatevIntegration ist nicht erfüllt.\nDer DATEV Arbeitsplatz pro muss gestartet sein\nund DATEV Telefonie Basis muss installiert sein.",
                    "WelnorioDatevIntegration",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            } else {
                try {
                    var objNotify = tmpObj as IDatevCtiNotification;
                    objNotify?.CallAdressatChanged(objCallData);
                } catch (Exception ex) {
                    Log.Error("Exception: {0}", ex.ToString());
                }
            }
        }

        #endregion

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// There is no finalizer, so disposing is always true here. The running object is not kept
        /// between calls, so the BL reference is the only thing released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_bl = null;
            }
        }
        #endregion
    }
}
