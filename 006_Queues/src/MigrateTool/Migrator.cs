/*
 * Copies every message from one queue to another in batches of up to 1024. Each batch is removed
 * from the source only after it has been enqueued in the destination, and the total moved is
 * returned.
 */
using Common.Interfaces;

namespace Queues.MigrateTool
{
    public static class Migrator
    {
        public static long Migrate(INativeMessageQueue src, INativeMessageQueue dst)
        {
            long cnt = 0;
            while (true)
            {
                var m = src.Top(1024);
                if (m.Length == 0) break;
                cnt += m.Length;
                foreach (var mm in m)
                    dst.Enqueue(mm);
                src.Dequeue(m.Length);
            }

            return cnt;
        }
    }
}
