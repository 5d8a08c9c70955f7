/*
 * Fills a DATEV call-data object from a stored call-history record, found by the object's CallID.
 * Each lookup creates its own SQLiteCallHistMngr and disposes it when done, so no database state
 * is kept between calls. Dispose clears the BL reference.
 */
using System;
using DatevCtiBuddyLib;

namespace RaldaLia
{
    internal class CallHistoryImpl : IDisposable
    {
        private BL m_bl;

        #region C'tors
        internal CallHistoryImpl(BL bl)
        {
            m_bl = bl;
        }
        #endregion

        #region IDatevCtiHistory Members
        /// <summary>
        /// The object is left unchanged if its CallID is null, empty or whitespace, or if no stored
        /// record matches. Otherwise ten stored fields are copied onto it.
        /// </summary>
        internal void OnGetCallData(ref IDatevCtiData objCallData)
        {
            var callId = objCallData.CallID;
            if (string.IsNullOrWhiteSpace(callId))
                return;
            using (var mngr = new SQLiteCallHistMngr())
            {
                var callHist = mngr.ReadCallHistObj(callId);
                // A null result means there is no record for this CallID, so the caller keeps
                // whatever values it already had.
                if (callHist != null)
                {
                    objCallData.AdressatenId = callHist.CLIENT_ID;
                    objCallData.Adressatenname = callHist.CLIENT_NAME;
                    objCallData.Begin = callHist.BEGIN;
                    objCallData.End = callHist.END;
                    objCallData.SyncID = callHist.SYNC_ID;
                    objCallData.CalledNumber = callHist.PHONE_NUM;
                    objCallData.CallState = callHist.CALLSTATE;
                    // DataSource is set from the stored phonebook ID.
                    objCallData.DataSource = callHist.PHONEBOOK_ID;
                    objCallData.Direction = callHist.DIRECTION;
                    objCallData.Note = callHist.NOTE;
                }
            }
        }
        #endregion

        #region IDispose
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_bl = null;
            }
        }
        #endregion
    }
}
