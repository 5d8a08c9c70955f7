/*
 * Holds one contact: its ID, trimmed name, type character and the phone numbers read from a
 * Kommunikationen XML element. The numbers are reduced to digits and a leading plus so they can be
 * dialled. Items sort and display by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RaldaLia
{
    public class CtiListItem : IComparable<CtiListItem>
    {
        public string Id;
        public string Name;

        public List<Kommunikation> kommunikationen = new List<Kommunikation>();
        public char ContactType;

        public CtiListItem(string _Id, string _Name, char contactType)
        {
            Id = _Id;
            // Trim throws on a null name, so every item has a non-null Name.
            Name = _Name.Trim();
            ContactType = contactType;
        }

        public override string ToString()
        {
            return Name;
        }

        public void ReadKommunikationen(XElement kommunikationen)
        {
            XNamespace nameSpace = kommunikationen.Name.Namespace;
            // Keeps only Kommunikation elements whose Medium equals 1; the int cast throws when
            // Medium is missing or not numeric, and that exception reaches the caller. Blank
            // numbers are skipped.
            foreach (XElement node in kommunikationen.Elements(nameSpace + "Kommunikation").Where(el => (int)el.Element(nameSpace + "Medium") == 1))
            {
                string str = (string)node.Element(nameSpace + "Nummer");
                if (!string.IsNullOrWhiteSpace(str))
                {
                    Kommunikation kommunikation = new Kommunikation();
                    kommunikation.Telefonnummer = this.CorrectPhoneNum(str);
                    this.kommunikationen.Add(kommunikation);
                }
            }
        }

        /// <summary>
        /// Uses a culture-sensitive string comparison of the names.
        /// </summary>
        public int CompareTo(CtiListItem other)
        {
            return Name.CompareTo(other.Name);
        }

        /// <summary>
        /// Private help method to get a real phone number afterwards to dial
        /// </summary>
        private string CorrectPhoneNum(string ph)
        {
            // Keeps the digits and a '+' in first position only, so " +49 (89) 123-4" becomes
            // "+49891234". Trimming first lets a plus after leading spaces still count as first.
            System.Text.StringBuilder p = new System.Text.StringBuilder("", 50);

            char[] ch = ph.Trim().ToCharArray();
            for (int i = 0; i < ch.Length; i++)
            {
                if ((ch[i] == '+') && (i > 0))
                    continue;
                if (((ch[i] >= '0') && (ch[i] <= '9')) || (ch[i] == '+'))
                {
                    p.Append(ch[i]);
                }
            }

            return p.ToString();
        }
    }
}
