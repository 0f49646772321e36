/*
 * Integer counter: Inc and Dec change the value under a private lock and return the new total, so
 * concurrent updates are not lost. GetCount reads the field without taking the lock.
 */
namespace BravaLia.CrmWeb.Prom.WeXin
{
    //线程安全的计数器
    public class SynchronizedCounter
    {
        private int count;
        private object sync = new object();

        public int GetCount()
        {
            return count;
        }

        public int Inc(int num = 1)
        {
            lock (sync)
            {
                count += num;
                return count;
            }
        }

        public int Dec(int num = 1)
        {
            lock (sync)
            {
                count -= num;
                return count;
            }
        }
    }
}
