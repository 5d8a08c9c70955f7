/*
 * Represents one call by pairing a TAPI call with a DatevCallData record and an optional
 * fmCallData form, and tracks its own ActiveCallDataState next to the DATEV call state. Most
 * properties read and write the record's fields directly. The string variants format or parse enum
 * and date values as German labels, and the setters throw ArgumentOutOfRangeException on text they
 * do not recognise. InitFrom and the DatevCallData setter fill the held record field by field from
 * another source. The TAPI call ID is cached when a call is assigned, and the form can be attached
 * only once.
 */
using System;
using JulMar.Atapi;
using DatevCtiBuddyLib;

namespace RaldaLia
{
    public class CallData
    {
        /// <summary>
        /// Call state kept by this class itself, separate from the DATEV CallState held in the
        /// record; ActiveCallDataStateStr turns it into display text.
        /// </summary>
        internal enum ActiveCallDataStateType
        {
            UNKNOWN = 0,
            OFFERED = 1,
            ACTIVE = 2,
            ONHOLD = 3,
            FINISHED = 4,
            ABSENCE = 5,
            BUSY = 6
        };

        private enum ActiveCallTableColumns
        {
            CALLSTATE = 0,
            DIRECTION = 1,
            PHONENUMBER = 2,
            CLIENTNAME = 3,
            BEGIN = 4,
            END = 5
        };

        /// <summary>
        /// Only stored here and exposed through NeedDatevCallEvents; this class does not act on it.
        /// </summary>
        private bool needDatevCallEvents;
        /// <summary>
        /// -1 means no TAPI call has been assigned yet; only the TapiCallData setter changes it.
        /// </summary>
        private int tapiCallID = -1;

        private ActiveCallDataStateType activeCallDataState;
        private TapiCall tapiCallData;
        private DatevCallData datevCallData;
        private fmCallData form;

        /// <summary>
        /// A new instance starts in UNKNOWN with an empty DatevCallData record, no TAPI call and no
        /// form.
        /// </summary>
        public CallData(bool aNeedDatevCallEvents)
        {
            this.needDatevCallEvents = aNeedDatevCallEvents;
            this.activeCallDataState = ActiveCallDataStateType.UNKNOWN;
            this.tapiCallID = -1;
            this.tapiCallData = null;
            this.datevCallData = new DatevCallData();
            this.form = null;
        }

        internal ActiveCallDataStateType ActiveCallDataState
        {
            get { return activeCallDataState; }
            set { activeCallDataState = value; }
        }

        /// <summary>
        /// Values outside the declared members, such as a cast integer, fall to the default case
        /// and give an empty string.
        /// </summary>
        internal String ActiveCallDataStateStr
        {
            get
            {
                switch (activeCallDataState)
                {
                    case ActiveCallDataStateType.UNKNOWN: return "Unbekannt";
                    case ActiveCallDataStateType.OFFERED: return "Rufend";
                    case ActiveCallDataStateType.ONHOLD: return "Halten";
                    case ActiveCallDataStateType.ACTIVE: return "Aktiv";
                    case ActiveCallDataStateType.FINISHED: return "Beendet";
                    case ActiveCallDataStateType.ABSENCE: return "Abwesend";
                    case ActiveCallDataStateType.BUSY: return "Besetzt";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// The getter returns String.Empty when no record is held, while the setter writes straight
        /// to the record.
        /// </summary>
        internal String DatevCallID
        {
            get
            {
                if (datevCallData != null)
                    return datevCallData.CallID;
                else
                    return String.Empty;
            }
            set { datevCallData.CallID = value; }
        }

        internal String DatevPhoneNumber
        {
            get { return datevCallData.CalledNumber; }
            set { datevCallData.CalledNumber = value; }
        }

        internal String DatevClientID
        {
            get { return datevCallData.AdressatenId; }
            set { datevCallData.AdressatenId = value; }
        }

        internal String DatevClientName
        {
            get { return datevCallData.Adressatenname; }
            set { datevCallData.Adressatenname = value; }
        }

        /// <summary>
        /// The getter uses a fixed day.month.year pattern with 24-hour time, whatever the current
        /// culture.
        /// </summary>
        internal String BeginCallStr
        {
            get {
                return datevCallData.Begin.ToString("dd.MM.yyyy HH:mm:ss");
            }

            // DateTime.TryParse uses the current culture; text it cannot parse throws
            // ArgumentOutOfRangeException and leaves Begin unchanged.
            set {
                DateTime dt;
                if (DateTime.TryParse(value, out dt))
                {
                    this.datevCallData.Begin = dt;
                }
                else
                    throw new ArgumentOutOfRangeException();
            }
        }
        internal DateTime BeginCall
        {
            get { return datevCallData.Begin;  }
            set { datevCallData.Begin = value; }
        }

        internal DateTime EndCall
        {
            get { return datevCallData.End; }
            set { datevCallData.End = value; }
        }

        /// <summary>
        /// When End is not later than Begin, for example when the end was never set or equals the
        /// start, the begin time is shown instead, so the end text never reads earlier than the
        /// start.
        /// </summary>
        internal String EndCallStr
        {
            get {
                if (datevCallData.End <= datevCallData.Begin)
                    return BeginCallStr;
                else
                    return datevCallData.End.ToString("dd.MM.yyyy HH:mm:ss"); 
            }

            set {
                DateTime dt;
                if (DateTime.TryParse(value, out dt))
                {
                    this.datevCallData.End = dt;
                }
                else
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The setter lowercases and trims its input before matching, so " Abgehend " becomes
        /// eDirOutgoing; only the three labels the getter produces are accepted and anything else
        /// throws.
        /// </summary>
        internal String DatevDirectionStr
        {
            get
            {
                switch (datevCallData.Direction)
                {
                    case ENUM_DIRECTION.eDirIncoming: return "Ankommend";
                    case ENUM_DIRECTION.eDirOutgoing: return "Abgehend";
                    case ENUM_DIRECTION.eDirUnknown: return "Unbekannt";
                    default: return "";
                }
            }
            set
            {
                String s = value.ToLower();
                switch (s.Trim())
                {
                    case "ankommend":
                        datevCallData.Direction = ENUM_DIRECTION.eDirIncoming;
                        break;
                    case "abgehend":
                        datevCallData.Direction = ENUM_DIRECTION.eDirOutgoing;
                        break;
                    case "unbekannt":
                        datevCallData.Direction = ENUM_DIRECTION.eDirUnknown;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }


        internal ENUM_DIRECTION DatevDirection
        {
            get { return datevCallData.Direction; }
            set { datevCallData.Direction = value;}
        }


        /// <summary>
        /// Only four call states have labels, and any other state reads as an empty string; the
        /// setter accepts just those four labels, case-insensitively and trimmed, so "Verbunden "
        /// becomes eCSConnected.
        /// </summary>
        internal String DatevCallStateStr
        {
            get
            {
                switch (datevCallData.CallState)
                {
                    case ENUM_CALLSTATE.eCSAbsence: return "Abwesend";
                    case ENUM_CALLSTATE.eCSConnected: return "Verbunden";
                    case ENUM_CALLSTATE.eCSFinished: return "Beendet";
                    case ENUM_CALLSTATE.eCSOffered: return "Rufend";
                    default: return "";
                }
            }
            set
            {
                String s = value.ToLower();
                switch (s.Trim())
                {
                    case "abwesend":
                        datevCallData.CallState = ENUM_CALLSTATE.eCSAbsence;
                        break;
                    case "verbunden":
                        datevCallData.CallState = ENUM_CALLSTATE.eCSConnected;
                        break;
                    case "beendet":
                        datevCallData.CallState = ENUM_CALLSTATE.eCSFinished;
                        break;
                    case "rufend":
                        datevCallData.CallState = ENUM_CALLSTATE.eCSOffered;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        internal ENUM_CALLSTATE DatevCallState
        {
            get { return datevCallData.CallState; }
            set { datevCallData.CallState = value; }
        }

        internal String DatevNote
        {
            get { return datevCallData.Note; }
            set { datevCallData.Note = value; }
        }

        internal String DatevSyncID
        {
            get { return datevCallData.SyncID; }
            set { datevCallData.SyncID = value; }
        }

        /// <summary>
        /// The setter accepts only the two DatevCallData source constants and lets the record set
        /// itself through SetDataSourceAdressaten or SetDataSourceInstitutionen; any other value
        /// clears the source to String.Empty.
        /// </summary>
        internal String DatevDataSource
        {
            get { return datevCallData.DataSource; }
            set
            {
                if (value == DatevCallData.DataSourceAdressaten)
                    SetDataSourceAdressaten();
                else if (value == DatevCallData.DataSourceInstitutionen)
                    SetDataSourceInstitutionen();
                else
                    datevCallData.DataSource = String.Empty;
            }
        }

        public void SetDataSourceAdressaten()
        {
            datevCallData.SetDataSourceAdressaten();
        }

        public void SetDataSourceInstitutionen()
        {
            datevCallData.SetDataSourceInstitutionen();
        }

        /// <summary>
        /// The setter copies each field into the held record instead of replacing the reference, so
        /// callers that already hold the record see the new values. A null value throws on its
        /// first field read. DataSource is assigned directly, bypassing the filtering in
        /// DatevDataSource.
        /// </summary>
        internal DatevCallData DatevCallData
        {
            get {
                return datevCallData;
            }
            set {
                if (datevCallData == null)
                    datevCallData = new DatevCallData();
                this.DatevClientID = value.AdressatenId;
                this.DatevClientName = value.Adressatenname;
                this.BeginCall = value.Begin;
                this.EndCall = value.End;
                this.DatevPhoneNumber = value.CalledNumber;
                this.DatevCallID = value.CallID;
                this.DatevCallState = value.CallState;
                datevCallData.DataSource = value.DataSource;
                this.DatevDirection = value.Direction;
                this.DatevNote = value.Note;
                this.DatevSyncID = value.SyncID;
            }
        }

        /// <summary>
        /// Performs the same field-by-field copy as the DatevCallData setter, but from any
        /// IDatevCtiData source, and creates a record first if none is held.
        /// </summary>
        internal void InitFrom(IDatevCtiData d)
        {
            if (datevCallData == null)
                datevCallData = new DatevCallData();

            this.DatevClientID = d.AdressatenId;
            this.DatevClientName = d.Adressatenname;
            this.BeginCall = d.Begin;
            this.EndCall = d.End;
            this.DatevPhoneNumber = d.CalledNumber;
            this.DatevCallID = d.CallID;
            this.DatevCallState = d.CallState;
            datevCallData.DataSource = d.DataSource;
            this.DatevDirection = d.Direction;
            this.DatevNote = d.Note;
            this.DatevSyncID = d.SyncID;
        }

        /// <summary>
        /// Assigning a non-null call also caches its Id in TapiCallID; assigning null clears the
        /// call but keeps the last cached ID.
        /// </summary>
        internal TapiCall TapiCallData
        {
            get
            {
                return tapiCallData;
            }
            set
            {
                tapiCallData = value;
                if (value != null)
                    tapiCallID = tapiCallData.Id;
            }
        }

        internal int TapiCallID
        {
            get { return tapiCallID; }
        }

        internal bool NeedDatevCallEvents
        {
            get { return needDatevCallEvents;  }
            set { needDatevCallEvents = value; }
        }

        /// <summary>
        /// Keeps only the first non-null form; later calls and nulls are ignored, so an attached
        /// form can be neither replaced nor cleared.
        /// </summary>
        public void SetForm(fmCallData f)
        {
            if ((form == null) && (f != null))
                form = f;
        }

        /// <summary>
        /// The setter follows the same first-non-null-wins rule as SetForm.
        /// </summary>
        internal fmCallData Form
        {
            get { return form; }
            set
            {
                if ((form == null) && (value != null))
                    form = value;
            }
        }
    }
}
