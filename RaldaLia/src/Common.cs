using System;

namespace RaldaLia
{
    /// <summary>
    /// enum for MEDIUM_PHONE, EMAIL, INTERNET, SONSTIGE and Fax
    /// </summary>
    public enum Medium
    {
        //phone
        Telefon = 1,
        //email
        EMail = 2,
        //Internet
        Internet = 3,
        //fax
        Fax = 5,
        //other
        Sonstige = 6,
    }
}
