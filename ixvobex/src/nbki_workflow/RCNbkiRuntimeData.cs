/*
 * Keeps process-wide static state for the send workflow: per-flow stop flags that lapse after 30
 * minutes, the last decryption contact per flow, a per-rule start throttle, and the pending
 * outgoing results that await a status. A new or different contact for a flow clears that flow's
 * stop flag. Pending results leave the list either when a request id is matched or when they are
 * collected as forgotten.
 */
using System;
using System.Collections.Generic;
using ixvobex;

namespace nbki_workflow
{
    public static class RCNbkiRuntimeData
    {
        private static SortedList<UInt32, bool> stop_flags = new SortedList<UInt32, bool>();
        private static SortedList<UInt32, DateTime> stop_flags_times = new SortedList<UInt32, DateTime>();
        private static SortedList<uint, RCCryptoContact> flow_decrypt_certs = new SortedList<uint, RCCryptoContact>();
        private static SortedList<int, DateTime> last_activity_rule_times = new SortedList<int, DateTime>();
        private static List<RCNbkiOutResultData> out_proc_data = new List<RCNbkiOutResultData>();

        public static bool get_stop_flag_for_flow(UInt32 flow_type)
        {
            bool result_flag = false;
            if (stop_flags.ContainsKey(flow_type))
            {
                result_flag = stop_flags[flow_type];
                if (result_flag && stop_flags_times.ContainsKey(flow_type))
                {
                    // A raised flag lapses 30 minutes after it was set: set at 10:00, a read at
                    // 10:31 removes both entries and returns false. The check runs only on read,
                    // so an expired flag stays stored until it is next asked for.
                    if (stop_flags_times[flow_type].AddMinutes(30.0) < DateTime.Now)
                    {
                        stop_flags_times.Remove(flow_type);
                        stop_flags.Remove(flow_type);
                        result_flag = false;
                    }
                }
            }
            return result_flag;
        }

        public static void set_stop_flag_for_flow(UInt32 flow_type, bool flag_value)
        {
            stop_flags[flow_type] = flag_value;
            // Only a raised flag gets a timestamp; lowering it drops the timestamp.
            if (flag_value)
                stop_flags_times[flow_type] = DateTime.Now;
            else
            {
                if (stop_flags_times.ContainsKey(flow_type))
                    stop_flags_times.Remove(flow_type);
            }
        }

        public static void update_decr_cert_for_flow(uint flow_type, RCCryptoContact new_cr)
        {
            bool changed_flag = false;
            if (flow_decrypt_certs.ContainsKey(flow_type))
            {
                if (!flow_decrypt_certs[flow_type].is_equal_to_other(new_cr))
                {
                    flow_decrypt_certs[flow_type] = new RCCryptoContact(new_cr);
                    changed_flag = true;
                }
            }
            else
            {
                flow_decrypt_certs[flow_type] = new RCCryptoContact(new_cr);
                changed_flag = true;
            }
            // Any new or changed contact explicitly lowers the flow's stop flag; SortedList.Remove
            // on an absent key does nothing.
            if (changed_flag)
            {
                stop_flags[flow_type] = false;
                stop_flags_times.Remove(flow_type);
            }
        }

        public static bool get_start_clearance_for_rule_id(int rule_id)
        {
            bool start_clear = false;
            // The first call for a rule only records the time and returns false. Later calls
            // return true once more than two minutes have passed since the recorded time, and then
            // restart the window. Example: first call at 12:00 gives false, 12:01 gives false, and
            // 12:02:30 gives true and restarts the window at 12:02:30.
            if (last_activity_rule_times.ContainsKey(rule_id))
            {
                if (last_activity_rule_times[rule_id].AddMinutes(2.0) < DateTime.Now)
                    start_clear = true;
            }
            else
                last_activity_rule_times[rule_id] = DateTime.Now;
            if (start_clear)
                last_activity_rule_times[rule_id] = DateTime.Now;
            return start_clear;
        }

        public static void add_new_out_proc_res(RCNbkiOutResultData new_out_res_data)
        {
            out_proc_data.Add(new_out_res_data);
        }

        public static bool check_and_get_out_proc_data_by_req_id(Int64 req_id)
        {
            for (int i = 0; i < out_proc_data.Count; ++i)
                {
                    // Only the first entry with that request id is removed.
                    if (out_proc_data[i].get_req_id == req_id)
                    {
                        out_proc_data.RemoveAt(i);
                        return true;
                    }
                }
            return false;
        }

        public static List<RCNbkiOutResultData> get_forgotten_out_data(int rule_id, int period_min)
        {
            DateTime cut_proc_time = DateTime.Now.AddMinutes(period_min * -1.0);
            List<RCNbkiOutResultData> forgotten_out_procs = new List<RCNbkiOutResultData>();
            for (int o=0; o< out_proc_data.Count; ++o)
            {
                if (out_proc_data[o].get_dt_create < cut_proc_time && out_proc_data[o].get_rule_id == rule_id)
                    {
                        forgotten_out_procs.Add(out_proc_data[o]);
                        // o-- steps back after RemoveAt so the element that slid into this index
                        // is checked next. With period_min 10 at 12:00, the rule's entries created
                        // before 11:50 are returned and removed.
                        out_proc_data.RemoveAt(o--);
                    }
            }
            return forgotten_out_procs;
        }
    }
}
