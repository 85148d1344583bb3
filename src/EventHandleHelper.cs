using System.Collections.Generic;
using System.Threading;

namespace NovelHelper
{
    /// <summary>
    /// Named events shared by the whole process: a request waits on the event that its callback
    /// sets, and an event set before the wait lets the wait return at once.
    /// </summary>
    public class EventHandleHelper
    {
        static readonly EventHandleHelper m_instance = new EventHandleHelper();

        Dictionary<string, ManualResetEvent> m_dictEvents = new Dictionary<string, ManualResetEvent>();

        public static EventHandleHelper Instance()
        {
            return m_instance;
        }

        public void SetEvent(string strName)
        {
            getEvent(strName).Set();
        }

        /// <summary>
        /// Returns false on a timeout; bReset makes the next wait wait anew.
        /// </summary>
        public bool WaitSingleEvents(string strName, int iMilliseconds, bool bReset)
        {
            ManualResetEvent hEvent = getEvent(strName);
            bool bRet = hEvent.WaitOne(iMilliseconds);
            if (bReset)
            {
                hEvent.Reset();
            }

            return bRet;
        }

        ManualResetEvent getEvent(string strName)
        {
            lock (m_dictEvents)
            {
                if (!m_dictEvents.TryGetValue(strName, out ManualResetEvent hEvent))
                {
                    hEvent = new ManualResetEvent(false);
                    m_dictEvents.Add(strName, hEvent);
                }

                return hEvent;
            }
        }
    }
}
