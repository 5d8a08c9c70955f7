/*
 * Holds the phonebook row ID of one sync request waiting in SyncQueue.
 */
namespace BrataTor
{
    public class SyncItem
    {
        public int RowID { get; set; }
        public SyncItem(int rowID)
        {
            RowID = rowID;
        }
    }
}
