/*
 * Describes the JSON shapes of the telephone system's replies: a create reply that carries the new
 * contact's id, a list of phonebooks, and a list of contacts with a total count. Each reply wraps
 * its payload in a result object next to a type string, so readers go through Result and then
 * Records or ID. Only members marked DataMember are serialized. A key missing from the JSON leaves
 * its property at the default value: null for strings and lists, and 0 for Total.
 * PBXContact.Normalize is the step that removes those string nulls afterwards.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace BrataTor
{
    /// <summary>
    /// JSON contracts for the telephone system's REST responses. The Name values must match the
    /// wire field names exactly, whatever the property is called.
    /// </summary>
    [DataContract]
    public class PBXContactCreateResponse
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Null when the reply has no result key, so Result.ID can only be read after Result itself
        /// is checked.
        /// </summary>
        [DataMember(Name = "result")]
        public PBXContactCreateResult Result { get; set; }
    }

    [DataContract]
    public class PBXContactCreateResult
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }
    }

    [DataContract]
    public class PBXPhonebooksResponse
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "result")]
        public PBXPhonebooksResponseResult Result { get; set; }
    }

    [DataContract]
    public class PBXPhonebooksResponseResult
    {
        /// <summary>
        /// Null rather than an empty list when the key is absent, and the same holds for the
        /// contacts Records below.
        /// </summary>
        [DataMember(Name = "records")]
        public List<PBXContactBook> Records { get; set; }
    }

    [DataContract]
    public class PBXContactsResponse
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "result")]
        public PBXContactsResponseResult Result { get; set; }
    }

    [DataContract]
    public class PBXContactsResponseResult
    {
        [DataMember(Name = "records")]
        public List<PBXContact> Records { get; set; }

        /// <summary>
        /// As an int, a missing key reads as 0. That cannot be told apart from a reply that reports
        /// no contacts.
        /// </summary>
        [DataMember(Name = "total")]
        public int Total { get; set; }
    }

    [DataContract]
    public class PBXContact
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }

        /// <summary>
        /// Kept as a string, so it is carried exactly as received and is never parsed as a date
        /// here.
        /// </summary>
        [DataMember(Name = "last_update")]
        public string LastUpdate { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "phonebook_id")]
        public string PhonebookID { get; set; }

        /// <summary>
        /// Property name differs from the JSON key "source_id".
        /// </summary>
        [DataMember(Name = "source_id")]
        public string SourceDBID { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "extension")]
        public string Extension { get; set; }

        [DataMember(Name = "phone")]
        public string Phone { get; set; }

        [DataMember(Name = "office")]
        public string Office { get; set; }

        [DataMember(Name = "home")]
        public string Home { get; set; }

        [DataMember(Name = "home_mobile")]
        public string HomeMobile { get; set; }

        [DataMember(Name = "fax")]
        public string Fax { get; set; }

        [DataMember(Name = "mobile")]
        public string Mobile { get; set; }

        [DataMember(Name = "organization")]
        public string Organization { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "address")]
        public string Address { get; set; }

        [DataMember(Name = "name_prefix")]
        public string NamePrefix { get; set; }

        [DataMember(Name = "hash")]
        public string Hash { get; set; }

        /// <summary>
        /// Copied as received, with no case change or trimming. DatevContact's Country setter
        /// lower-cases its value, so "DE" here and "de" there differ as strings.
        /// </summary>
        [DataMember(Name = "country")]
        public string Country { get; set; }

        /// <summary>
        /// Like LastUpdate, this stays text, so it matches DatevContact.Birthday only when both
        /// sides use the same format.
        /// </summary>
        [DataMember(Name = "date_birth")]
        public string DateBirth { get; set; }

        [DataMember(Name = "postal_code")]
        public string PostalCode { get; set; }

        [DataMember(Name = "city")]
        public string City { get; set; }

        [DataMember(Name = "province")]
        public string Province { get; set; }

        [DataMember(Name = "note")]
        public string Note { get; set; }

        /// <summary>
        /// Replaces null with "" so that fields can be compared as strings.
        /// </summary>
        public void Normalize()
        {
            // All 24 string properties are covered, ID included. DatevContact.Normalize, by
            // contrast, leaves its ID untouched. Fields that are already non-null, even empty
            // ones, are left as they are, so calling this twice changes nothing.
            ID = (ID != null) ? ID : "";
            LastUpdate = (LastUpdate != null) ? LastUpdate : "";
            Name = (Name != null) ? Name : "";
            PhonebookID = (PhonebookID != null) ? PhonebookID : "";
            SourceDBID = (SourceDBID != null) ? SourceDBID : "";
            Email = (Email != null) ? Email : "";
            Extension = (Extension != null) ? Extension : "";
            Phone = (Phone != null) ? Phone : "";
            Office = (Office != null) ? Office : "";
            Home = (Home != null) ? Home : "";
            HomeMobile = (HomeMobile != null) ? HomeMobile : "";
            Fax = (Fax != null) ? Fax : "";
            Mobile = (Mobile != null) ? Mobile : "";
            Organization = (Organization != null) ? Organization : "";
            Type = (Type != null) ? Type : "";
            Address = (Address != null) ? Address : "";
            NamePrefix = (NamePrefix != null) ? NamePrefix : "";
            Hash = (Hash != null) ? Hash : "";
            Country = (Country != null) ? Country : "";
            DateBirth = (DateBirth != null) ? DateBirth : "";
            PostalCode = (PostalCode != null) ? PostalCode : "";
            City = (City != null) ? City : "";
            Province = (Province != null) ? Province : "";
            Note = (Note != null) ? Note : "";
        }
    }
}
