/*
 * Queues events in a singly linked list threaded through each event's __ex_ptr_next, appending at
 * the tail under a lock and handing the whole chain to a consumer in one swap. IDs come from a
 * static counter shared by all buffers.
 */
namespace ixvobex
{
    class RCEventBuffer
    {
        private RLocker _lock = new RLocker("RCEventBuffer");

        private REvent evt_buffer;
        private REvent last_ptr;
        private int evt_buffer_count;

        private static volatile int __next_local_id = 0;


        public RCEventBuffer()
        {
            evt_buffer = null;
            last_ptr = null;
            evt_buffer_count = 0;            
        }

        public void append_event(REvent evt)
        {
            lock (_lock)
            {
                __next_local_id++;
                long new_id = __next_local_id;
                evt.set_id(new_id);

                evt_buffer_count++;
                if (evt_buffer == null)
                {
                    evt_buffer = evt;
                    last_ptr = evt;
                }
                else
                {
                    last_ptr.__ex_ptr_next = evt;
                    last_ptr = evt;
                }
                // Clears the link so the new tail ends the chain even if the event carried an
                // older link.
                evt.__ex_ptr_next = null;
            }
        }

        // Отдаёт текущий очередь событий, очищая очередь...
        public REvent get_events_and_flush(out int new_length)
        {
            REvent ret_evt = null;
            lock (_lock)
            {
                // The caller walks the returned chain via __ex_ptr_next; the buffer keeps no
                // reference, so later appends start a new chain.
                ret_evt = evt_buffer;
                evt_buffer = null;
                last_ptr = null;
                new_length = evt_buffer_count;
                evt_buffer_count = 0;
            }

            return ret_evt;
        }

    }
}
