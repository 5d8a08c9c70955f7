namespace BrataTor
{
    /// <summary>
    /// One DATEV contact book: the contract ID it is read by and the name shown for it.
    /// </summary>
    public class DatevContactBook
    {
        public string ID { get; set; }
        public string Name { get; set; }

        public DatevContactBook(string id, string name)
        {
            ID = id;
            Name = name;
        }
    }
}
