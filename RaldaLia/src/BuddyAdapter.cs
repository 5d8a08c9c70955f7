/*
 * Takes DATEV CTI control calls arriving through COM and passes them to the BL instance supplied
 * at construction, which does the actual work. Each call casts its untyped argument to
 * IDatevCtiData and passes it by reference. Dial chooses between a new outgoing call and dialing
 * an existing incoming call based on whether a CallID is present. Dispose only drops the BL
 * reference.
 */
using System;
using System.Runtime.InteropServices;
using Datev.Sdd.Data.ClientInterfaces;
using DatevCtiBuddyLib;
using Serilog;

namespace RaldaLia
{
    [ComVisible(true)]
    [Guid("D8CA0C15-8585-494A-93DF-07D706629793")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("RaldaLiaLib.BuddyAdapter")]
    public class BuddyAdapter : IDatevCtiControl, IDatevCtiHistory, IDisposable
    {
        internal BL m_bl;
        public BuddyAdapter(BL bl)
        {
            m_bl = bl;
        }
        #region IDatevCtiControl Member
        public void Dial(object pCallData)
        {
            var callData = pCallData as IDatevCtiData;
            //If CallData contains a CallID, things are easy
            if (string.IsNullOrEmpty(callData.CallID))
            {
                m_bl.OnMakeNewOutgoingCall_FromDATEV(ref callData);
            }
            else
            {
                m_bl.OnDialIncomingCall_FromDATEV(ref callData);
            }
        }

        public void Drop(object pCallData)
        {
            var callData = pCallData as IDatevCtiData;
            m_bl.OnDrop_FromDATEV(ref callData);
        }

        public void GetCallData(object pCallData)
        {
            var callData = pCallData as IDatevCtiData;
            m_bl.OnGetCallData(ref callData);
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
                // After this, m_bl is null, so any later Dial, Drop or GetCallData call throws a
                // NullReferenceException.
                m_bl = null;
            }
        }
        #endregion
    }
}
