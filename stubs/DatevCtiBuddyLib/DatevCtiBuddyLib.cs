// Stand-in for DATEV's COM type library DatevCtiBuddyLib, which can't be had on this machine:
// declarations of the call record, the control and history interfaces and the two enumerations,
// with the members this program uses. IDatevCtiNotification lives in RaldaLia/src/DatevCtiBuddyLib.
using System;
using System.Runtime.InteropServices;

namespace DatevCtiBuddyLib
{
    public enum ENUM_CALLSTATE
    {
        eCSOffered = 0,
        eCSConnected = 1,
        eCSFinished = 2,
        eCSAbsence = 3
    }

    public enum ENUM_DIRECTION
    {
        eDirUnknown = 0,
        eDirIncoming = 1,
        eDirOutgoing = 2
    }

    /// <summary>
    /// The call record exchanged between the telephony client and DATEV.
    /// </summary>
    [ComVisible(true)]
    public interface IDatevCtiData
    {
        string AdressatenId { get; set; }
        string Adressatenname { get; set; }
        DateTime Begin { get; set; }
        DateTime End { get; set; }
        string CallID { get; set; }
        ENUM_CALLSTATE CallState { get; set; }
        string CalledNumber { get; set; }
        string DataSource { get; set; }
        ENUM_DIRECTION Direction { get; set; }
        string Note { get; set; }
        string SyncID { get; set; }
    }

    /// <summary>
    /// Dial and drop requests DATEV sends to the telephony client; the argument is an IDatevCtiData.
    /// </summary>
    [ComVisible(true)]
    public interface IDatevCtiControl
    {
        void Dial(object pCallData);
        void Drop(object pCallData);
    }

    /// <summary>
    /// DATEV asks the telephony client to fill a call record from its history.
    /// </summary>
    [ComVisible(true)]
    public interface IDatevCtiHistory
    {
        void GetCallData(object pCallData);
    }
}
