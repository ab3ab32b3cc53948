/*
 * Keeps one process-wide list of canned dispatch messages in memory behind a single lock. Get
 * hands out a copy of the list and Save stores a copy.
 */
using DraviLin.Model;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.DataStore
{
    public class CannedDispatchMessageStore
    {
        private static readonly object locker = new object();
        private static List<CannedDispatchMessage> cannedMessages = new List<CannedDispatchMessage>();

        public static List<CannedDispatchMessage> Get()
        {
            lock (locker)
            {
                return cannedMessages.ToList();
            }
        }

        public static void Save(List<CannedDispatchMessage> messages)
        {
            lock (locker)
            {
                // A null argument empties the store instead of storing null, so Get always has a
                // list to copy.
                cannedMessages = messages == null ? new List<CannedDispatchMessage>() : messages.ToList();
            }
        }
    }
}
