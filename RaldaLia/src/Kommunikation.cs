/*
 * Holds a single cleaned phone number for a contact.
 */
namespace RaldaLia
{
    public class Kommunikation
    {
        public string Telefonnummer;

        public Kommunikation()
        {
        }
    }
}
