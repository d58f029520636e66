/*
 * Counts, a message and a next-page URL describing the outcome of one synchronization batch.
 */
namespace CymeVex.PlugIns.Episerver
{
    public class SynchronizationBatchReturnValue
    {
        public string NextPageUrl;
        public string Message;
        public int CheckedItemCount;
        public int ChangedItemCount;
        public int FailedItemCount;
        public bool FailedCallingCymeVex;
    }
}
