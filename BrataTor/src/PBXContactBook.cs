using System.Runtime.Serialization;

namespace BrataTor
{
    /// <summary>
    /// One phonebook of the telephone system, as a record of the /Phonebooks/ reply.
    /// </summary>
    [DataContract]
    public class PBXContactBook
    {
        [DataMember(Name = "id")]
        public string ID { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        public PBXContactBook(string id, string name)
        {
            ID = id;
            Name = name;
        }
    }
}
