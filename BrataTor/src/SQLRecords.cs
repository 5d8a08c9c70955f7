/*
 * Plain data holders for rows of the phonebooks and contacts tables. SQLManager fills them from
 * readers by column position and passes them through the sync. SQLContact starts with RowID and
 * PhonebookRowID at -1 and every string empty, and a RowID of -1 is what makes
 * SQLManager.UpdateContact insert rather than update. Values read from the database can still be
 * null where a column is NULL.
 */
using Serilog;
using System;
using System.Data.SQLite;

namespace BrataTor
{
    /// <summary>
    /// One phonebooks row: its Datev ID, the PBX book it maps to, the host it belongs to, and its
    /// sync state, status text and last sync time.
    /// </summary>
    public class SQLPhonebook
    {
        public int RowID { get; set; }
        public string PbxHost { get; set; }
        public string DatevID { get; set; }
        public string PbxID { get; set; }
        public bool Enabled { get; set; }
        public int State { get; set; }
        public string Status { get; set; }
        public DateTime LastSync { get; set; }
        public SQLPhonebook()
        {

        }
    }
    /// <summary>
    /// One contacts row. The Pbx* fields hold what is sent to the PBX, and the two IDs link the
    /// Datev and PBX contacts.
    /// </summary>
    public class SQLContact
    {
        public int RowID { get; set; }

        public int PhonebookRowID { get; set; }
        public string PbxID { get; set; }
        public string DatevID { get; set; }

        public string PbxName { get; set; }
        public string DatevName { get; set; }
        public string PbxType { get; set; }
        public string PbxEmail { get; set; }
        public string PbxExtension { get; set; }
        public string PbxPhone { get; set; }
        public string PbxOffice { get; set; }
        public string PbxHome { get; set; }
        public string PbxHomeMobile { get; set; }
        public string PbxFax { get; set; }
        public string PbxMobile { get; set; }
        public string PbxOrganization { get; set; }
        public string PbxAddress { get; set; }
        public string PbxNamePrefix { get; set; }
        public string PbxHash { get; set; }
        public string PbxCountry { get; set; }
        public string PbxDateBirth { get; set; }
        public string PbxPostalCode { get; set; }
        public string PbxCity { get; set; }
        public string PbxProvince { get; set; }
        public string PbxNote { get; set; }

        public SQLContact()
        {
            RowID = -1;
            PhonebookRowID = -1;
            PbxID = "";
            DatevID = "";

            PbxName = "";
            DatevName = "";
            PbxType = "";
            PbxEmail = "";
            PbxExtension = "";
            PbxPhone = "";
            PbxOffice = "";
            PbxHome = "";
            PbxHomeMobile = "";
            PbxFax = "";
            PbxMobile = "";
            PbxOrganization = "";
            PbxAddress = "";
            PbxNamePrefix = "";
            PbxHash = "";
            PbxCountry = "";
            PbxDateBirth = "";
            PbxPostalCode = "";
            PbxCity = "";
            PbxProvince = "";
            PbxNote = "";
        }
    }
}
