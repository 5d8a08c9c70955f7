/*
 * A COM-visible, mutable call record that implements the suite's call-data interface, so the same
 * object can be filled on either side of the call. Both constructors start from defaults: a new
 * GUID as CallID, the offered state, the current time for Begin and End, and empty strings
 * elsewhere. Most setters store their value unchanged. AdressatenId is upper-cased, and Begin and
 * End turn the OLE zero date into DateTime.MinValue. ToString and ToStringEng only read the fields
 * to build log text, and the two SetDataSource helpers write one of the two constants through the
 * DataSource property.
 */
using System;
using System.Runtime.InteropServices;
using DatevCtiBuddyLib;

namespace RaldaLia
{
    /// <summary>
    /// COM-visible call record passed between this program and the suite in both directions.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class DatevCallData : IDatevCtiData
    {
        /// <summary>
        /// These are the two DataSource values the class can set by itself; the DataSource property
        /// still accepts any other string, including null.
        /// </summary>
        public const string DataSourceAdressaten = "DATEV_Adressaten";
        public const string DataSourceInstitutionen = "DATEV_Institutionen";

        /// <summary>
        /// The backing fields map one to one onto the interface properties, and every setter except
        /// those of AdressatenId, Begin and End stores its value unchanged, null included.
        /// </summary>
        private string strCallID;
        private string strSyncID;
        private string strAdressatenId;
        private string strAdressatenname;
        private string strCalledNumber;
        private string strDataSource;
        private DateTime dtBegin;
        private DateTime dtEnd;
        private ENUM_CALLSTATE eCallState;
        private ENUM_DIRECTION eDirection;
        private string strNote;

        /// <summary>
        /// All strings start empty rather than null, so both formatters and COM callers see defined
        /// values until a setter stores null.
        /// </summary>
        public DatevCallData() : base()
        {
            this.strAdressatenId = String.Empty;
            this.strAdressatenname = String.Empty;
            // Each new record gets a fresh GUID as CallID; BuddyAdapter.Dial relies on CallID
            // being empty only for suite-created new outgoing calls.
            this.strCallID = Guid.NewGuid().ToString();
            this.strCalledNumber = String.Empty;
            // New records start as offered with unknown direction, with begin and end both set to
            // the creation time.
            this.eCallState = ENUM_CALLSTATE.eCSOffered;
            this.strDataSource = String.Empty;
            this.eDirection = ENUM_DIRECTION.eDirUnknown;
            this.strNote = String.Empty;
            this.strSyncID = String.Empty;
            // DateTime.Now is read twice, so End can be a few ticks later than Begin; both hold
            // local time.
            this.dtBegin = DateTime.Now;
            this.dtEnd = DateTime.Now;
        }

        /// <summary>
        /// The parameterless constructor runs first, so the record still gets a new GUID, the
        /// offered state and the current times; only Direction is replaced afterwards.
        /// </summary>
        public DatevCallData(ENUM_DIRECTION dir) : this()
        {
            this.eDirection = dir;
        }

        #region IDatevCtiData Members

        public string AdressatenId
        {
            get
            {
                return strAdressatenId;
            }
            set
            {
                // Null is stored as null, not as an empty string; any other value is stored
                // upper-cased, so "ab12" is read back as "AB12".
                if (value == null)
                    strAdressatenId = null;
                else
                    strAdressatenId = value.ToUpper();
            }
        }

        public string Adressatenname
        {
            get
            {
                return strAdressatenname;
            }
            set
            {
                strAdressatenname = value;
            }
        }

        public DateTime Begin
        {
            get
            {
                return dtBegin;
            }
            set
            {
                // 30.12.1899 is OLE Automation date zero, the empty date a COM caller sends; it is
                // stored as DateTime.MinValue so ToStringEng leaves it out.
                dtBegin = value == new DateTime(1899, 12, 30) ? DateTime.MinValue : value;
            }
        }

        /// <summary>
        /// CallID is stored as given, so a caller can replace the generated GUID with any string,
        /// including an empty one.
        /// </summary>
        public string CallID
        {
            get
            {
                return strCallID;
            }
            set
            {
                strCallID = value;
            }
        }

        public ENUM_CALLSTATE CallState
        {
            get
            {
                return eCallState;
            }
            set
            {
                eCallState = value;
            }
        }

        public string CalledNumber
        {
            get
            {
                return strCalledNumber;
            }
            set
            {
                strCalledNumber = value;
            }
        }

        public string DataSource
        {
            get
            {
                return strDataSource;
            }
            set
            {
                strDataSource = value;
            }
        }

        public ENUM_DIRECTION Direction
        {
            get
            {
                return eDirection;
            }
            set
            {
                eDirection = value;
            }
        }

        public DateTime End
        {
            get
            {
                return dtEnd;
            }
            set
            {
                // This uses the same OLE zero-date mapping as Begin, so a real End of midnight on
                // 30.12.1899 cannot be told apart from an unset one.
                dtEnd = value == new DateTime(1899, 12, 30) ? DateTime.MinValue : value;
            }
        }

        public string Note
        {
            get
            {
                return strNote;
            }
            set
            {
                strNote = value;
            }
        }

        public string SyncID
        {
            get
            {
                return strSyncID;
            }
            set
            {
                strSyncID = value;
            }
        }
        #endregion

        /// <summary>
        /// German log text; enum values outside the listed cases add no line at all.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder tmpToString = new System.Text.StringBuilder();
            // A null string concatenates as empty text, so an AdressatenId that was set to null
            // prints as an empty value instead of throwing.
            tmpToString.Append("AdressatenId: " + this.strAdressatenId + "\n");
            tmpToString.Append("Adressatenname: " + this.strAdressatenname + "\n");
            tmpToString.Append("CallID: " + this.strCallID + "\n");
            tmpToString.Append("CalledNumber: " + this.strCalledNumber + "\n");
            switch (this.eCallState)
            {
                case ENUM_CALLSTATE.eCSAbsence:
                    tmpToString.Append("CallState: Abwesend\n");
                    break;
                case ENUM_CALLSTATE.eCSConnected:
                    tmpToString.Append("CallState: Verbunden\n");
                    break;
                case ENUM_CALLSTATE.eCSFinished:
                    tmpToString.Append("CallState: Beendet\n");
                    break;
                case ENUM_CALLSTATE.eCSOffered:
                    tmpToString.Append("CallState: Rufend\n");
                    break;
            }
            tmpToString.Append("DataSource: " + this.strDataSource + "\n");
            switch (this.eDirection)
            {
                case ENUM_DIRECTION.eDirIncoming:
                    tmpToString.Append("Direction: Ankommend\n");
                    break;
                case ENUM_DIRECTION.eDirOutgoing:
                    tmpToString.Append("Direction: Abgehend\n");
                    break;
                case ENUM_DIRECTION.eDirUnknown:
                    tmpToString.Append("Direction: Unbekannt\n");
                    break;
            }
            // Dates are printed even when unset: a Begin mapped to DateTime.MinValue appears here
            // as 01.01.0001 at midnight, while ToStringEng leaves it out.
            tmpToString.Append("Begin: " + this.dtBegin.ToString("dd.MM.yyyy HH:mm:ss") + "\n");
            tmpToString.Append("End: " + this.dtEnd.ToString("dd.MM.yyyy HH:mm:ss") + "\n");
            tmpToString.Append("Note: " + this.strNote + "\n");
            tmpToString.Append("SyncID: " + this.strSyncID + "\n");

            return tmpToString.ToString();
        }

        /// <summary>
        /// English log text that skips empty strings and MinValue dates, so unset fields do not
        /// clutter the output.
        /// </summary>
        public string ToStringEng()
        {
            System.Text.StringBuilder tmpToString = new System.Text.StringBuilder();
            // IsNullOrEmpty skips both null and empty strings, so an AdressatenId set to null adds
            // no line here.
            if (!string.IsNullOrEmpty(strAdressatenId))
                tmpToString.Append(" (ContactId: " + this.strAdressatenId + ")\n");

            if (!string.IsNullOrEmpty(strAdressatenname))
                tmpToString.Append(" (Name: " + this.strAdressatenname + ")\n");

            // CallID holds a GUID from construction, so this line is missing only when a setter
            // has blanked it.
            if (!string.IsNullOrEmpty(strCallID))
                tmpToString.Append(" (CallID: " + this.strCallID + ")\n");

            if (!string.IsNullOrEmpty(strCalledNumber))
                tmpToString.Append(" (PhoneNum: " + this.strCalledNumber + ")\n");

            // State and direction are enum values, so unlike the strings they are not filtered; a
            // record made by the parameterless constructor prints Offered and Unknown until they
            // are changed.
            switch (this.eCallState)
            {
                case ENUM_CALLSTATE.eCSAbsence:
                    tmpToString.Append(" (CallState: Absence)\n");
                    break;
                case ENUM_CALLSTATE.eCSConnected:
                    tmpToString.Append(" (CallState: Connected)\n");
                    break;
                case ENUM_CALLSTATE.eCSFinished:
                    tmpToString.Append(" (CallState: Finished)\n");
                    break;
                case ENUM_CALLSTATE.eCSOffered:
                    tmpToString.Append(" (CallState: Offered)\n");
                    break;
            }

            if (!string.IsNullOrEmpty(strDataSource))
                tmpToString.Append(" (DataSource: " + this.strDataSource + ")\n");

            switch (this.eDirection)
            {
                case ENUM_DIRECTION.eDirIncoming:
                    tmpToString.Append(" (Direction: Incoming)\n");
                    break;
                case ENUM_DIRECTION.eDirOutgoing:
                    tmpToString.Append(" (Direction: Outgoing)\n");
                    break;
                case ENUM_DIRECTION.eDirUnknown:
                    tmpToString.Append(" (Direction: Unknown)\n");
                    break;
            }
            // For example, a Begin set through the setter to 30.12.1899 is stored as MinValue and
            // adds no Begin line, whereas the default creation time is printed.
            if (this.dtBegin != DateTime.MinValue)
                tmpToString.Append(" (Begin: " + this.dtBegin.ToString("dd.MM.yyyy HH:mm:ss") + ")\n");
            if (this.dtEnd != DateTime.MinValue)
                tmpToString.Append(" (End: " + this.dtEnd.ToString("dd.MM.yyyy HH:mm:ss") + ")\n");

            if (!string.IsNullOrEmpty(strNote))
                tmpToString.Append(" (Note: " + this.strNote + ")\n");

            if (!string.IsNullOrEmpty(strSyncID))
                tmpToString.Append(" (SyncID: " + this.strSyncID + ")\n");

            return tmpToString.ToString();
        }

        /// <summary>
        /// Sets DataSource to the constant the suite's address-book source is identified by, as
        /// opposed to the institutions constant below.
        /// </summary>
        public void SetDataSourceAdressaten()
        {
            this.DataSource = DataSourceAdressaten;
        }

        /// <summary>
        /// Like SetDataSourceAdressaten, this goes through the DataSource property, which stores
        /// the constant unchanged and overwrites any earlier value.
        /// </summary>
        public void SetDataSourceInstitutionen()
        {
            this.DataSource = DataSourceInstitutionen;
        }
    }
}
