using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using BrataTor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DatevXML's rules on the example data in stubs/DatevData, read through the DATEV plug-in as
    /// DatevManager reads it.
    /// </summary>
    public class BrataTorDatevXmlTests
    {
        /// <summary>
        /// BrataTorSetup points DATEV_DATA_DIR at stubs/DatevData only for this read, and puts the
        /// variable and the registry values back on Dispose.
        /// </summary>
        static List<DatevContact> Read(string bookID)
        {
            using (new BrataTorSetup())
                return new DatevManager().GetDatevContacts(bookID);
        }

        [Fact]
        public void InstitutionsTakePrimaryOrFirstNumberAndCorrespondenceAddressAndDropThoseWithoutNumbers()
        {
            // The book ID is also the data file's base name, as AWrongRootGivesNoContacts loads
            // it.
            List<DatevContact> contacts = Read(DatevContact.ContractIdentifierOrganization);

            // The exact sequence is asserted, so the parse must keep the data's order and drop the
            // entries without numbers.
            Assert.Equal(new[] { "I-1001", "I-1002" }, contacts.Select(c => c.ID));
            DatevContact office = contacts[0];
            Assert.Equal(new[] { "+499111234100", "+499111234999", "poststelle@finanzamt-musterstadt.example" }, new[] { office.BusinessPhoneNumber, office.FaxNumber, office.Email });
            Assert.Equal(new[] { "PF", "Postfach 1100", "90301", "de" }, new[] { office.AddressType, office.Address, office.PostalCode, office.Country });
            DatevContact insurance = contacts[1];
            Assert.Equal("08005550100", insurance.BusinessPhoneNumber);
            Assert.Equal(new[] { "GK", "Gesundweg 5" }, new[] { insurance.AddressType, insurance.Address });
        }

        [Fact]
        public void PersonsTakeTheirNumbersByTypeAndTheStreetAddressAndDropThoseWithoutNumbers()
        {
            List<DatevContact> contacts = Read(DatevContact.ContractIdentifierPerson);

            Assert.Equal(new[] { "P-2001", "P-2002" }, contacts.Select(c => c.ID));
            DatevContact person = contacts[0];
            // A type with no number comes back as "", not null; Assert.Equal on the arrays tells
            // the two apart.
            Assert.Equal(new[] { "0301234567", "", "01717654321" }, new[] { person.HomePhoneNumber, person.BusinessPhoneNumber, person.OtherPhoneNumber });
            Assert.Equal(new[] { "STR", "Heidestraße 17", "Köln" }, new[] { person.AddressType, person.Address, person.City });
            DatevContact firm = contacts[1];
            Assert.Equal(new[] { "0894445551", "", "0894445559" }, new[] { firm.BusinessPhoneNumber, firm.HomePhoneNumber, firm.FaxNumber });
            Assert.Equal(new[] { "PF", "Postfach 80" }, new[] { firm.AddressType, firm.Address });
        }

        [Fact]
        public void AWrongRootGivesNoContacts()
        {
            XmlDocument institutions = new XmlDocument();
            institutions.Load(Path.Combine(BrataTorSetup.DatevData, DatevContact.ContractIdentifierOrganization + ".xml"));
            XmlDocument persons = new XmlDocument();
            persons.Load(Path.Combine(BrataTorSetup.DatevData, DatevContact.ContractIdentifierPerson + ".xml"));

            // Each file's root belongs to one book only: read for the other book, it gives an
            // empty list, not an exception.
            Assert.Empty(new DatevXML(institutions).ParseContacts(DatevContact.ContractIdentifierPerson));
            Assert.Empty(new DatevXML(persons).ParseContacts(DatevContact.ContractIdentifierOrganization));
        }

        [Fact]
        public void ADeclarationOrCommentBeforeTheRootIsNoRoot()
        {
            foreach (string bookID in new[] { DatevContact.ContractIdentifierOrganization, DatevContact.ContractIdentifierPerson })
            {
                XmlDocument document = new XmlDocument();
                // The declaration and comment now come before the root element, so the document's
                // first child is no root; both contacts must still be found.
                document.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<!-- DATEV -->\n" + File.ReadAllText(Path.Combine(BrataTorSetup.DatevData, bookID + ".xml")));
                Assert.Equal(2, new DatevXML(document).ParseContacts(bookID).Count);
            }
        }
    }
}
