/*
 * Converts DATEV XML documents into DatevContact objects, with one builder per book.
 * ParseContacts(bookID) maps the contract identifier to a DatevContactType. The typed overload
 * checks the root element, walks the children of the details node and passes each matching element
 * to GetContact_Org or GetContact_Pers. Both builders take phone numbers, email and web address
 * from the Kommunikationen entries and choose one postal address from Anschriften. They then run
 * Normalize, returning null for elements that throw while being read or that carry no phone or fax
 * number. CorrectPhoneNumber reduces each number to digits and a plus near its start.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Datev.Sdd.Data.ClientInterfaces;
using Serilog;

namespace BrataTor
{
    public class DatevXML
    {
        /// <summary>
        /// The parsed document is shared by every call; the class only reads it.
        /// </summary>
        private XmlDocument Document;

        public DatevXML(XmlDocument doc) { Document = doc; }

        /// <summary>
        /// Keeps only digits and '+', and keeps a '+' only at index 0 or 1 of the trimmed string: "
        /// +49 (0)30-123 " becomes "+49030123", and "0049+1" becomes "00491". The input must not be
        /// null, since Trim is called on it.
        /// </summary>
        public static string CorrectPhoneNumber(string number)
        {
            string n = "";
            char[] allowed_chars = "0123456789+".ToCharArray();
            number = number.Trim();
            var len = number.Length;
            for (int i = 0; i < len; i++) if (number[i] != '+' || i <= 1) if (allowed_chars.Contains(number[i])) n += number[i];
            return n;
        }

        /// <summary>
        /// Builds an organization contact from a TELEFONIE element. The ID attribute and Name child
        /// are required; if either is missing, or a recognized address entry lacks a field, the
        /// code throws and the catch returns null.
        /// </summary>
        public DatevContact GetContact_Org(XmlNode node)
        {
            DatevContact contact = null;
            string bookID = DatevContact.ContractIdentifierOrganization;
            try
            {
                string ID = node.Attributes["ID"].Value;
                string name = node["Name"].InnerText;

                contact = new DatevContact(ID, bookID, name);
                contact.ContactType = DatevContact.ContactTypeInstitution;

                // Logs the raw element at debug level, but only for names containing this text.
                if (name.Contains("Musteranlag")) Log.Debug("organization contact: {0}", node.OuterXml);
                XmlNode subnode = node["Kommunikationen"];
                if (subnode != null)
                {
                    // Walks every child of Kommunikationen; Medium selects the field and Nummer
                    // gives the value. The first entry for a field fills it, and a later one
                    // replaces it only if it has a Verwendungszwecke/Verwendungszweck child. So
                    // for two medium "1" entries, plain A then primary B gives B, while primary A
                    // then plain B keeps A. Medium "5" is written unconditionally, so the last one
                    // wins. Media "1", "4" and "5" pass through CorrectPhoneNumber, while "2" and
                    // "3" are stored as given.
                    XmlNode kom = subnode.ChildNodes.Item(0);
                    while (kom != null)
                    {
                        string medium = null;
                        string nummer = null;
                        bool isPrimary = false;
                        try { medium = kom["Medium"] != null ? kom["Medium"].InnerText : null; } catch (System.Exception ex) { }
                        try { nummer = kom["Nummer"] != null ? kom["Nummer"].InnerText : null; } catch (System.Exception ex) { }
                        // Each read has its own empty catch, so a failing read leaves null or
                        // false and the loop goes on.
                        try { isPrimary = ((kom["Verwendungszwecke"] != null) && (kom["Verwendungszwecke"]["Verwendungszweck"] != null)); } catch (System.Exception ex) { }
                        if (medium == "1")
                        {
                            if ((contact.BusinessPhoneNumber == null || contact.BusinessPhoneNumber == "") || isPrimary)
                                contact.BusinessPhoneNumber = CorrectPhoneNumber(nummer);
                        }
                        else if (medium == "2") { if ((contact.Email == null || contact.Email == "") || isPrimary) contact.Email = nummer; }
                        else if (medium == "3") { if ((contact.WWW == null || contact.WWW == "") || isPrimary) contact.WWW = nummer; }
                        else if (medium == "4") { if ((contact.FaxNumber == null || contact.FaxNumber == "") || isPrimary) contact.FaxNumber = CorrectPhoneNumber(nummer); }
                        else if (medium == "5") { contact.OtherPhoneNumber = CorrectPhoneNumber(nummer); }
                        kom = kom.NextSibling;
                    }
                }

                // Three slots of address values: 1 for Art STR, 2 for GK and 3 for PF. A later
                // entry of the same Art overwrites its slot.
                var address1 = "";
                var postCode1 = "";
                var city1 = "";
                var country1 = "";
                var address2 = "";
                var postCode2 = "";
                var city2 = "";
                var country2 = "";
                var address3 = "";
                var postCode3 = "";
                var city3 = "";
                var country3 = "";

                subnode = node["Anschriften"];
                if (subnode != null)
                {
                    bool hasSTR = false, hasGK = false, hasPF = false;
                    // primaryType records which Art carries Korrespondenzadresse "1". An STR flag
                    // always takes it, while a GK or PF flag takes it only if nothing has claimed
                    // it yet.
                    string primaryType = "";

                    XmlNode addr = subnode.ChildNodes.Item(0);
                    if (addr != null)
                    {
                        do
                        {
                            // Art is read on every entry, and for STR, GK and PF the
                            // Korrespondenzadresse, StrassePostfach, PLZ, Ort and Nation children
                            // are read without guards. A missing element there throws and discards
                            // the whole contact; entries with any other Art are skipped.
                            var artNode = addr["Art"].InnerText;

                            if (artNode == "STR")
                            {
                                if (addr["Korrespondenzadresse"].InnerText == "1") primaryType = "STR";
                                address1 = addr["StrassePostfach"].InnerText;
                                postCode1 = addr["PLZ"].InnerText;
                                city1 = addr["Ort"].InnerText;
                                country1 = addr["Nation"].InnerText;
                                hasSTR = true;
                            }
                            else if (artNode == "GK")
                            {
                                if (addr["Korrespondenzadresse"].InnerText == "1" && primaryType == "") primaryType = "GK";
                                address2 = addr["StrassePostfach"].InnerText;
                                postCode2 = addr["PLZ"].InnerText;
                                city2 = addr["Ort"].InnerText;
                                country2 = addr["Nation"].InnerText;
                                hasGK = true;
                            }
                            else if (artNode == "PF")
                            {
                                if (addr["Korrespondenzadresse"].InnerText == "1" && primaryType == "") primaryType = "PF";
                                address3 = addr["StrassePostfach"].InnerText;
                                postCode3 = addr["PLZ"].InnerText;
                                city3 = addr["Ort"].InnerText;
                                country3 = addr["Nation"].InnerText;
                                hasPF = true;
                            }
                            addr = addr.NextSibling;
                        }
                        while (addr != null);
                    }

                    // Uses the flagged Art if there is one, otherwise the first present in the
                    // order STR, GK, PF. Example: GK flagged and STR unflagged gives primaryType
                    // "GK", so the STR branch fails and GK is used; with no flag and only PF
                    // present, PF is used.
                    if ((primaryType == "" || primaryType == "STR") && hasSTR)
                    {
                        contact.Address = address1;
                        contact.PostalCode = postCode1;
                        contact.City = city1;
                        contact.Country = country1;
                        contact.AddressType = "STR";
                    }
                    else if ((primaryType == "" || primaryType == "GK") && hasGK)
                    {
                        contact.Address = address2;
                        contact.PostalCode = postCode2;
                        contact.City = city2;
                        contact.Country = country2;
                        contact.AddressType = "GK";
                    }
                    else if ((primaryType == "" || primaryType == "PF") && hasPF)
                    {
                        contact.Address = address3;
                        contact.PostalCode = postCode3;
                        contact.City = city3;
                        contact.Country = country3;
                        contact.AddressType = "PF";
                    }
                }
                // Normalize must come before HasPhones so that empty fields read as "" and not
                // null; an organization with no phone or fax number is returned as null.
                if (contact != null) contact.Normalize();
                if (contact != null && !contact.HasPhones) contact = null;
            }
            catch (System.Exception ex) { Log.Debug("couldn't get organization contact, exception: {0}", ex.ToString()); contact = null; }
            return contact;
        }

        /// <summary>
        /// Builds a person or firm contact from a KontaktDetail element. The ID, Status and
        /// IstEhekontakt attributes are required, as are the Kontakt child and its Langname and
        /// Typ; if any is missing, the code throws and returns null.
        /// </summary>
        public DatevContact GetContact_Pers(XmlNode node)
        {
            DatevContact contact = null;
            string bookID = DatevContact.ContractIdentifierPerson;
            try
            {
                var ID = node.Attributes["ID"].Value;
                XmlNode subnode = null;
                var stateString = node.Attributes["Status"].Value;
                var isMain = node.Attributes["IstEhekontakt"].Value;
                subnode = node["Kontakt"];
                var name = subnode["Langname"].InnerText;
                // The display name falls back from Langname to Kurzname to Aliasname, and each is
                // read only when the one before it is empty.
                if (name == "") name = subnode["Kurzname"].InnerText;
                if (name == "") name = subnode["Aliasname"].InnerText;
                contact = new DatevContact(ID, bookID, name);
                // Typ "1" marks a person and "2" a firm; any other value leaves ContactType null
                // until Normalize turns it into "".
                var contactTypeString = subnode["Typ"].InnerText;
                if (contactTypeString == "1") contact.ContactType = DatevContact.ContactTypePerson;
                else if (contactTypeString == "2") contact.ContactType = DatevContact.ContactTypeFirm;
                // Birthday is optional; a missing Geburtsdatum leaves it null, and Normalize later
                // makes it "".
                try { contact.Birthday = subnode["Geburtsdatum"].InnerText; } catch (System.Exception ex) { }
                XmlNode node2 = subnode["Kommunikationen"];
                if (node2 != null)
                {
                    XmlNode kom = node2.ChildNodes.Item(0);
                    while (kom != null)
                    {
                        string medium = null;
                        string nummer = null;
                        bool isPrimary = false;
                        try { medium = kom["Medium"] != null ? kom["Medium"].InnerText : null; } catch (System.Exception ex) { }
                        try { nummer = kom["Nummer"] != null ? kom["Nummer"].InnerText : null; } catch (System.Exception ex) { }
                        try { isPrimary = ((kom["Verwendungszwecke"] != null) && (kom["Verwendungszwecke"]["Verwendungszweck"] != null)); } catch (System.Exception ex) { }
                        // Uses the same first-or-primary rule as for organizations, with a
                        // different mapping. Medium "1" goes to BusinessPhoneNumber for a firm
                        // (Typ "2") and to HomePhoneNumber otherwise. Medium "4" always overwrites
                        // OtherPhoneNumber, so the last one wins, and medium "5" fills FaxNumber.
                        if (medium == "1" && contactTypeString == "2") { if ((contact.BusinessPhoneNumber == null || contact.BusinessPhoneNumber == "") || isPrimary) contact.BusinessPhoneNumber = CorrectPhoneNumber(nummer); }
                        else if (medium == "1") { if ((contact.HomePhoneNumber == null || contact.HomePhoneNumber == "") || isPrimary) contact.HomePhoneNumber = CorrectPhoneNumber(nummer); }
                        else if (medium == "2") { if ((contact.Email == null || contact.Email == "") || isPrimary) contact.Email = nummer; }
                        else if (medium == "3") { if ((contact.WWW == null || contact.WWW == "") || isPrimary) contact.WWW = nummer; }
                        else if (medium == "4") { contact.OtherPhoneNumber = CorrectPhoneNumber(nummer); }
                        else if (medium == "5") { if ((contact.FaxNumber == null || contact.FaxNumber == "") || isPrimary) contact.FaxNumber = CorrectPhoneNumber(nummer); }
                        kom = kom.NextSibling;
                    }
                }
                node2 = subnode["Anschriften"];
                if (node2 != null)
                {
                    bool hasSTR = false, hasPF = false;
                    string address1 = "";
                    string postCode1 = "";
                    string city1 = "";
                    string country1 = "";
                    string address2 = "";
                    string postCode2 = "";
                    string city2 = "";
                    string country2 = "";
                    XmlNode addr = node2.ChildNodes.Item(0);
                    if (addr != null)
                    {
                        do
                        {
                            // Here the address type comes from Adressart, and only STR and PF are
                            // recognized. With no correspondence flag, STR is chosen over PF
                            // whenever both exist.
                            string addresstype = null;
                            try { addresstype = addr["Adressart"].InnerText; } catch (System.Exception ex) { }
                            if (addresstype == "STR")
                            {
                                // The four reads run in order inside one try, and hasSTR is set
                                // only after all of them succeed, so an entry lacking a field does
                                // not mark STR as present.
                                try { address1 = addr["StrassePostfach"].InnerText; postCode1 = addr["PLZ"].InnerText; city1 = addr["Ort"].InnerText; country1 = addr["Nation"].InnerText; hasSTR = true; }
                                catch (System.Exception ex) { }
                            }
                            else if (addresstype == "PF")
                            {
                                try { address2 = addr["StrassePostfach"].InnerText; postCode2 = addr["PLZ"].InnerText; city2 = addr["Ort"].InnerText; country2 = addr["Nation"].InnerText; hasPF = true; }
                                catch (System.Exception ex) { }
                            }
                            addr = addr.NextSibling;
                        }
                        while (addr != null);
                    }
                    if (hasSTR)
                    {
                        contact.Address = address1;
                        contact.PostalCode = postCode1;
                        contact.City = city1;
                        contact.Country = country1;
                        contact.AddressType = "STR";
                    }
                    else if (hasPF)
                    {
                        contact.Address = address2;
                        contact.PostalCode = postCode2;
                        contact.City = city2;
                        contact.Country = country2;
                        contact.AddressType = "PF";
                    }
                }
            }
            catch (System.Exception ex) { Log.Debug("couldn't get person contact, exception: {0}", ex.Message); contact = null; }
            // Runs after the catch, so it sees only a contact built without an exception; as in
            // GetContact_Org, Normalize precedes HasPhones.
            if (contact != null) contact.Normalize();
            if (contact != null && !contact.HasPhones) contact = null;
            return contact;
        }

        /// <summary>
        /// Maps the contract identifier to the typed overload; an unknown identifier is logged and
        /// yields an empty list.
        /// </summary>
        public List<DatevContact> ParseContacts(string bookID)
        {
            if (bookID == DatevContact.ContractIdentifierPerson) return ParseContacts(DatevContactType.Person);
            else if (bookID == DatevContact.ContractIdentifierOrganization) return ParseContacts(DatevContactType.Organization);
            Log.Warning("unknown book id '{0}'", bookID);
            return new List<DatevContact>();
        }

        public List<DatevContact> ParseContacts(DatevContactType contactType)
        {
            // Returns early for a document with no nodes, before DocumentElement is used.
            if (Document.ChildNodes.Count == 0) { Log.Error("xml document has no child nodes"); return new List<DatevContact>(); }
            List<DatevContact> contacts = new List<DatevContact>();
            if (contactType == DatevContactType.Organization)
            {
                XmlNode root = Document.DocumentElement;
                // Organization documents must have the root INSTITUTION; its InstitutionDetails
                // child holds the TELEFONIE elements, and other siblings are skipped.
                if (root.Name != "INSTITUTION") { Log.Error("current root element is {0}, must be 'INSTITUTION'", root.Name); return new List<DatevContact>(); }
                root = root["InstitutionDetails"];
                // A missing InstitutionDetails node yields an empty list with no log entry.
                if (root != null)
                {
                    XmlNode contact = root.ChildNodes.Item(0);
                    if (contact != null)
                    {
                        do
                        {
                            if (contact.Name == DatevContact.ElementNameOrganization)
                            {
                                DatevContact newContact = GetContact_Org(contact);
                                if (newContact != null) contacts.Add(newContact);
                            }
                            contact = contact.NextSibling;
                        }
                        while (contact != null);
                    }
                }
            }
            else if (contactType == DatevContactType.Person)
            {
                XmlNode root = Document.DocumentElement;
                // Person documents must have the root Browse, with KontaktDetails holding the
                // KontaktDetail elements; any other root returns an empty list.
                if (root.Name != "Browse") { Log.Error("current root element is {0}, must be 'Browse'", root.Name); return new List<DatevContact>(); }
                root = root["KontaktDetails"];
                if (root != null)
                {
                    XmlNode contact = root.ChildNodes.Item(0);
                    if (contact != null)
                    {
                        do
                        {
                            if (contact.Name == DatevContact.ElementNamePerson)
                            {
                                DatevContact newContact = GetContact_Pers(contact);
                                if (newContact != null) contacts.Add(newContact);
                            }
                            contact = contact.NextSibling;
                        }
                        while (contact != null);
                    }
                }
            }
            // Contains only the contacts the builders returned as non-null, in document order.
            return contacts;
        }
    }
}
