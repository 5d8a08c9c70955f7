/*
 * Builds a list of dialable contacts by sending collection read requests through Proxy.Instance
 * and parsing the XML responses into CtiListItem entries. Persons come from KontaktDetail objects
 * with type 'P', and institutions come from TELEFONIE objects with type 'I'. Each entry keeps only
 * the phone numbers that ReadKommunikationen extracts. Loads append to the list, so repeating a
 * load adds the same contacts again, and LoadContacts_All loads both kinds before sorting once by
 * name.
 */
using Datev.Sdd.Data.ClientInterfaces;
using Datev.Sdd.Data.ClientPlugIn;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Xml.Linq;

namespace RaldaLia
{
    class ContactsList : List<CtiListItem>
    {
        /// <summary>
        /// Adds one item for each KontaktDetail element that has a non-empty ID attribute and a
        /// Kontakt child; elements without Kontakt are skipped.
        /// </summary>
        internal void LoadContacts_Persons(bool doSort)
        {
            string dataObjectName = "KontaktDetail";
            string contractIdentifier = "Datev.Sdd.Contract.Browse.1.2";
            string dataEnvironment = "Datev.DataEnvironment.Default";

            IRequestHelper requestHelper = Proxy.Instance.RequestHelper;
            IRequestHandler requestHandler = Proxy.Instance.RequestHandler;
            Request request = requestHelper.CreateDataObjectCollectionAccessReadRequest(dataObjectName, contractIdentifier, dataEnvironment, "");

            // The response is disposed after parsing; a null response throws, and a response
            // without data leaves the list as it was.
            using (Response response = requestHandler.Execute(request))
            {
                if (null == response)
                {
                    throw new System.ArgumentNullException("response");
                }

                if (response.HasData)
                {
                    XElement xelement = XElement.Load(response.CreateReader());
                    if (null == xelement)
                    {
                        throw new System.Exception("XElement inst ist NULL");
                    }
                    XNamespace cNameSpace = xelement.Name.Namespace;
                    // Descendants searches at any depth, using the namespace of the response's
                    // root element; elements whose ID is missing or empty are filtered out.
                    foreach (XElement kodet in xelement.Descendants(cNameSpace + "KontaktDetail").Where(el => !string.IsNullOrEmpty((string)el.Attribute("ID"))))
                    {
                        XElement kontakt = kodet.Element(cNameSpace + "Kontakt");
                        if (kontakt == null)
                            continue;

                        // The name comes from Langname; because the CtiListItem constructor trims
                        // it, a missing Langname throws here, and that exception is not caught and
                        // ends the whole load.
                        CtiListItem kontaktPerson = new CtiListItem((string)kodet.Attribute("ID"), (string)kontakt.Element(cNameSpace + "Langname"), 'P');
                        if (kontaktPerson == null)
                        {
                            throw new System.OutOfMemoryException("Beim Anlegen eines InstitutionenListItem.");
                        }

                        XElement kom = kontakt.Element(cNameSpace + "Kommunikationen");
                        if (kom != null)
                        {
                            try
                            {
                                // If reading the numbers throws, the contact is left out entirely
                                // rather than added without numbers.
                                kontaktPerson.ReadKommunikationen(kom);
                            }
                            catch (System.Exception)
                            {
                                continue;
                            }
                        }

                        Add(kontaktPerson);
                    }

                    // Sorting uses CtiListItem.CompareTo, a culture-sensitive comparison of names.
                    if (doSort)
                        Sort();
                }
            }
        }

        /// <summary>
        /// Loads institutions with their phone numbers; same rules as for persons.
        /// </summary>
        internal void LoadContacts_Institutions(bool doSort)
        {
            string contractIdentifier = "Datev.Inst.Contract.1.0";
            string dataEnvironment = "Datev.DataEnvironment.Default";
            // Follows the same steps as LoadContacts_Persons, but reads TELEFONIE objects through
            // the institution contract.
            string dataObjectName = "TELEFONIE";

            IRequestHelper requestHelper = Proxy.Instance.RequestHelper;
            IRequestHandler requestHandler = Proxy.Instance.RequestHandler;
            // Reads the TELEFONIE collection through the institution contract in the default data
            // environment.
            Request request = requestHelper.CreateDataObjectCollectionAccessReadRequest(dataObjectName, contractIdentifier, dataEnvironment, string.Empty);

            using (Response response = requestHandler.Execute(request))
            {
                if (null == response)
                {
                    throw new System.ArgumentNullException("response");
                }

                if (response.HasData)
                {
                    XElement xelement = XElement.Load(response.CreateReader());
                    if (null == xelement)
                    {
                        throw new System.Exception("XElement inst ist NULL");
                    }
                    XNamespace cNameSpace = xelement.Name.Namespace;
                    // Each TELEFONIE element with a non-empty ID becomes one institution item
                    // named from its Name child; a missing Name throws in the constructor's Trim.
                    foreach (XElement telefonie in xelement.Descendants(cNameSpace + "TELEFONIE").Where(el => !string.IsNullOrEmpty((string)el.Attribute("ID"))))
                    {
                        CtiListItem item = new CtiListItem(
                            (string)telefonie.Attribute("ID"),
                            (string)telefonie.Element(cNameSpace + "Name"),
                            'I');
                        if (item == null)
                        {
                            throw new System.OutOfMemoryException("Beim Anlegen eines InstitutionenListItem.");
                        }

                        XElement kom = telefonie.Element(cNameSpace + "Kommunikationen");
                        if (kom != null)
                        {
                            try
                            {
                                item.ReadKommunikationen(kom);
                            }
                            catch (System.Exception)
                            {
                                // An institution whose numbers fail to parse is dropped, just as a
                                // person is.
                                continue;
                            }
                        }

                        Add(item);
                    }

                    if (doSort)
                        Sort();
                }
            }
        }

        /// <summary>
        /// The two loads skip their own sorting so that the combined list is sorted only once;
        /// unsorted, persons come before institutions.
        /// </summary>
        internal void LoadContacts_All(bool doSort)
        {
            LoadContacts_Persons(false);
            LoadContacts_Institutions(false);
            if (doSort)
                Sort();
        }
    }
}
