/*
 * Holds one phonebook entry read from DATEV XML: identity, display name, contact type, phone, fax,
 * email, web and one postal address, all kept as strings. The parser creates it through the
 * constructor and fills the fields. It then calls Normalize so that every property but ID is
 * non-null, after which HasPhones decides whether the entry is kept. The constants name the
 * contract identifiers, XML element names, data environment and contact-type labels that the
 * manager and the parser share.
 */
using Serilog;
namespace BrataTor
{
    public class DatevContact
    {
        public const string ContractIdentifierPerson = "Datev.Sdd.Contract.Browse.1.2";
        public const string ElementNamePerson = "KontaktDetail";
        public const string ContractIdentifierOrganization = "Datev.Inst.Contract.1.0";
        public const string ElementNameOrganization = "TELEFONIE";
        public const string DataEnvironment = "Datev.DataEnvironment.Default";
        public const string FilterExpressionEmpty = "";
        public const string ContactTypeInstitution = "Institution";
        public const string ContactTypeFirm = "Firm";
        public const string ContactTypePerson = "Person";

        /// <summary>
        /// Backing field for Country; Normalize writes it directly, without the setter's
        /// lowercasing.
        /// </summary>
        private string MyCountry;

        public string ID { set; get; }
        public string PhonebookID { set; get; }
        public string Name { set; get; }
        public string ContactType { set; get; }
        public string LastModificationTime { set; get; }
        public string Email { set; get; }
        public string OtherPhoneNumber { set; get; }
        public string BusinessPhoneNumber { set; get; }
        public string HomePhoneNumber { set; get; }
        public string FaxNumber { set; get; }
        public string Birthday { set; get; }
        public string WWW { set; get; }
        public string AddressType { set; get; }
        /// <summary>
        /// The setter stores the value lowercased and trimmed, and stores null as an empty string,
        /// so " DE " becomes "de".
        /// </summary>
        public string Country { set { MyCountry = (value != null) ? value.ToLower().Trim() : ""; } get { return MyCountry; } }
        public string City { set; get; }
        public string Address { set; get; }
        public string PostalCode { set; get; }
        public string Province { set; get; }

        public DatevContact(string _ID, string phonebookID, string name)
        {
            ID = _ID;
            PhonebookID = phonebookID;
            Name = name;
        }

        /// <summary>
        /// Replaces null with "" in every property but ID. It must run before HasPhones, because a
        /// null number compares unequal to "" and would count as a phone.
        /// </summary>
        public void Normalize()
        {
            if (PhonebookID == null) PhonebookID = "";
            if (Name == null) Name = "";
            if (ContactType == null) ContactType = "";
            if (LastModificationTime == null) LastModificationTime = "";
            if (Email == null) Email = "";
            if (OtherPhoneNumber == null) OtherPhoneNumber = "";
            if (BusinessPhoneNumber == null) BusinessPhoneNumber = "";
            if (HomePhoneNumber == null) HomePhoneNumber = "";
            if (FaxNumber == null) FaxNumber = "";
            if (Birthday == null) Birthday = "";
            if (WWW == null) WWW = "";
            if (AddressType == null) AddressType = "";
            if (MyCountry == null) MyCountry = "";
            if (City == null) City = "";
            if (Address == null) Address = "";
            if (PostalCode == null) PostalCode = "";
            if (Province == null) Province = "";
        }

        /// <summary>
        /// Builds a single-line dump for logging; concatenating a null property adds an empty
        /// segment rather than throwing.
        /// </summary>
        public override string ToString()
        {
            return ("{ " + "ContactType: " + ContactType + ", ID: " + ID + ", LastModificationTime: " + LastModificationTime + ", Name: " + Name + ", Email: " + Email +
                    ", OtherPhoneNumber: " + OtherPhoneNumber + ", BusinessPhoneNumber: " + BusinessPhoneNumber + ", HomePhoneNumber" + HomePhoneNumber + ", FaxNumber: " + FaxNumber +
                    ", Birthday: " + Birthday + ", WWW: " + WWW + ", AddressType: " + AddressType + ", Country: " + Country + ", City: " + City + ", Address: " + Address + ", PostalCode: " +
                    PostalCode + " }");
        }

        /// <summary>
        /// True when any of the fax, business, other or home numbers is non-empty; the parser drops
        /// contacts for which this is false.
        /// </summary>
        public bool HasPhones { get { return (FaxNumber != "") || (BusinessPhoneNumber != "") || (OtherPhoneNumber != "") || (HomePhoneNumber != ""); } }
    }
}
