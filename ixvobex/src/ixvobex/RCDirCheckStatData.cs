/*
 * Keeps rolling windows of the last 20 scan durations, in seconds, for several watched folders,
 * and reports when scans have been slow almost all of the time. Each add_ method appends one
 * duration to its own list under stat_locker, dropping the oldest entry once 20 are held, then
 * asks check_period_sequence whether the window counts as slow. Some of them also write the
 * duration to the disk trace. The lock is static, so every instance and every list share one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ixvobex
{
    class RCDirCheckStatData
    {
        /// <summary>
        /// Shared by all instances; created by init, which the constructor calls, so it is set
        /// before any add_ method locks on it.
        /// </summary>
        public static RLocker stat_locker;

        public static void init()
        {
            if (stat_locker == null)
                stat_locker = new RLocker("RCDirCheckStatData");
        }


        /// <summary>
        /// Each list is the window for one folder kind; no method reads across lists, and each list
        /// holds at most 20 values.
        /// </summary>
        protected List<double> cba_in_dir_p_seq = new List<double>();
        protected List<double> cba_arch_dir_p_seq = new List<double>();
        protected List<double> cbar_int_msg_dir_p_seq = new List<double>();        

        protected List<double> cba_fns311_in_dir_p_seq = new List<double>();
        protected List<double> cba_fns311_arch_dir_p_seq = new List<double>();
        protected List<double> cbar_fns311_int_msg_dir_p_seq = new List<double>();

        protected List<double> cba_sfr311_in_dir_p_seq = new List<double>();
        protected List<double> cba_sfr311_arch_dir_p_seq = new List<double>();
        protected List<double> cbar_sfr311_int_msg_dir_p_seq = new List<double>();

        protected List<double> cbar_int_403_msg_dir_p_seq = new List<double>();        
        protected List<double> cba_in_dir_403_p_seq = new List<double>();   

        protected List<double> cbar_int_6952_msg_dir_p_seq = new List<double>();
        protected List<double> cba_in_dir_6952_p_seq = new List<double>();

        protected List<double> cba_in_dir_211_p_seq = new List<double>();

        protected List<double> cba_in_dir_smev_in_zip_seq = new List<double>();

        protected List<double> cba_in_dir_sfr_2207_p_seq = new List<double>();

        public RCDirCheckStatData()
        {
            init();
        }

        /// <summary>
        /// Window length; it is also the base of the alarm threshold in check_period_sequence, so
        /// changing it moves both.
        /// </summary>
        protected static int get_seq_size()
        {
            return 20;
        }

        /// <summary>
        /// warning_was_fired is recomputed on every call, so it stays true for as long as the
        /// window is mostly slow, not just once when the alarm starts.
        /// </summary>
        public void add_cba_in_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                // Removing before Add keeps the list at 20 at most: with 20 entries the oldest
                // goes, and the new one brings it back to 20.
                if (cba_in_dir_p_seq.Count >= get_seq_size())
                    cba_in_dir_p_seq.RemoveAt(0);

                cba_in_dir_p_seq.Add(last_scan_time);

                // The string is only a label for the trace line.
                warning_was_fired = check_period_sequence(cba_in_dir_p_seq, "cba_in_dir_seq");
            }

            // Written after the lock is released, so the disk trace does not hold up other threads
            // waiting on stat_locker.
            new REventTraceDisk("Сканирование входящей папки сообщений (СМЭВ ЕНС) - время " + last_scan_time.ToString() + " сек.");
        }


        public void add_cba_in_dir_403_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_in_dir_403_p_seq.Count >= get_seq_size())
                    cba_in_dir_403_p_seq.RemoveAt(0);

                cba_in_dir_403_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_in_dir_403_p_seq, "cba_in_dir_403_p_seq");
            }

            new REventTraceDisk("Сканирование входящей папки сообщений (СМЭВ ЕНС 403) - время " + last_scan_time.ToString() + " сек.");
        }

        public void add_cba_in_dir_6952_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_in_dir_6952_p_seq.Count >= get_seq_size())
                    cba_in_dir_6952_p_seq.RemoveAt(0);

                cba_in_dir_6952_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_in_dir_6952_p_seq, "cba_in_dir_403_p_seq");
            }

            new REventTraceDisk("Сканирование входящей папки сообщений (СМЭВ 6952) - время " + last_scan_time.ToString() + " сек.");
        }

        /// <summary>
        /// Unlike the in-folder methods above, this one writes no per-scan trace line; the window
        /// is still traced by check_period_sequence.
        /// </summary>
        public void add_cba_in_dir_211_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_in_dir_211_p_seq.Count >= get_seq_size())
                    cba_in_dir_211_p_seq.RemoveAt(0);

                cba_in_dir_211_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_in_dir_211_p_seq, "cba_in_dir_211_p_seq");
            }
        }

        public void add_cba_in_dir_sfr_2207_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_in_dir_sfr_2207_p_seq.Count >= get_seq_size())
                    cba_in_dir_sfr_2207_p_seq.RemoveAt(0);

                cba_in_dir_sfr_2207_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_in_dir_sfr_2207_p_seq, "cba_in_dir_sfr_2207_p_seq");
            }
        }

        public void add_arch_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_arch_dir_p_seq.Count >= get_seq_size())
                    cba_arch_dir_p_seq.RemoveAt(0);

                cba_arch_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_arch_dir_p_seq, "arch_dir_seq");
            }

            new REventTraceDisk("Сканирование входящей папки вложений (СМЭВ 440-П) - время " + last_scan_time.ToString() + " сек.");
        }

        public void add_int_msg_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cbar_int_msg_dir_p_seq.Count >= get_seq_size())
                    cbar_int_msg_dir_p_seq.RemoveAt(0);

                cbar_int_msg_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cbar_int_msg_dir_p_seq, "int_msg_dir_seq");
            }
        }

        public void add_int_403_msg_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cbar_int_403_msg_dir_p_seq.Count >= get_seq_size())
                    cbar_int_403_msg_dir_p_seq.RemoveAt(0);

                cbar_int_403_msg_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cbar_int_403_msg_dir_p_seq, "int_msg_403_dir_seq");
            }
        }

        public void add_int_6952_msg_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cbar_int_6952_msg_dir_p_seq.Count >= get_seq_size())
                    cbar_int_6952_msg_dir_p_seq.RemoveAt(0);

                cbar_int_6952_msg_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cbar_int_6952_msg_dir_p_seq, "int_msg_6952_dir_seq");
            }
        }


        public void add_fns311_cba_in_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_fns311_in_dir_p_seq.Count >= get_seq_size())
                    cba_fns311_in_dir_p_seq.RemoveAt(0);

                cba_fns311_in_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_fns311_in_dir_p_seq, "cba_fns311_in_dir_seq");
            }

            new REventTraceDisk("Сканирование входящей папки сообщений (СМЭВ ФНС-311) - время " + last_scan_time.ToString() + " сек.");
        }

        public void add_sfr311_cba_in_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_sfr311_in_dir_p_seq.Count >= get_seq_size())
                    cba_sfr311_in_dir_p_seq.RemoveAt(0);

                cba_sfr311_in_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_sfr311_in_dir_p_seq, "cba_sfr311_in_dir_seq");
            }

            new REventTraceDisk("Сканирование входящей папки сообщений (СМЭВ СФР-311) - время " + last_scan_time.ToString() + " сек.");
        }


        public void add_fns311_arch_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_fns311_arch_dir_p_seq.Count >= get_seq_size())
                    cba_fns311_arch_dir_p_seq.RemoveAt(0);

                cba_fns311_arch_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_fns311_arch_dir_p_seq, "arch_fns311_dir_p_seq");
            }

            new REventTraceDisk("Сканирование входящей папки вложений (СМЭВ 311-П) - время " + last_scan_time.ToString() + " сек.");
        }

        public void add_fns311_int_msg_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cbar_fns311_int_msg_dir_p_seq.Count >= get_seq_size())
                    cbar_fns311_int_msg_dir_p_seq.RemoveAt(0);

                cbar_fns311_int_msg_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cbar_fns311_int_msg_dir_p_seq, "int_msg_dir_seq");
            }
        }


        public void add_sfr311_int_msg_dir_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cbar_sfr311_int_msg_dir_p_seq.Count >= get_seq_size())
                    cbar_sfr311_int_msg_dir_p_seq.RemoveAt(0);

                cbar_sfr311_int_msg_dir_p_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cbar_sfr311_int_msg_dir_p_seq, "int_msg_dir_seq");
            }
        }



        public void add_cba_in_smev_zip_statistics(double last_scan_time, out bool warning_was_fired)
        {
            warning_was_fired = false;

            lock (stat_locker)
            {
                if (cba_in_dir_smev_in_zip_seq.Count >= get_seq_size())
                    cba_in_dir_smev_in_zip_seq.RemoveAt(0);

                cba_in_dir_smev_in_zip_seq.Add(last_scan_time);

                warning_was_fired = check_period_sequence(cba_in_dir_smev_in_zip_seq, "cba_in_dir_smev_in_zip_seq");
            }
        }


        /// <summary>
        /// Counts entries above TrGlobal.cba_scan_timeout_sec_treshold, traces the whole window,
        /// and returns true only when the window is full and more than 90% of it is slow.
        /// </summary>
        protected bool check_period_sequence(List<double> seq, string seq_name)
        {
            int all_ctr = 0;

            string seq_msg = "Последовательность врем.интервалов для '" + seq_name + "': ";

            for (int i = 0; i < seq.Count; i++)
            {
                // Strictly greater: a scan exactly equal to the threshold counts as fast.
                if (seq[i] > TrGlobal.cba_scan_timeout_sec_treshold)
                    all_ctr++;

                if (i > 0)
                    seq_msg += ",   ";

                seq_msg += seq[i].ToString();
            }

            // seq_msg always starts with a prefix, so it is never empty, and the window is traced
            // on every call.
            if (seq_msg != "")
                new REventTraceDisk(seq_msg, true);


            // A partly filled window never alarms, so the first 19 calls for a list always return
            // false.
            if (seq.Count < RCDirCheckStatData.get_seq_size())
                return false;
            
            // Integer math: 20 * 90 / 100 = 18, so 19 or 20 slow scans out of 20 fire the warning.
            // After 20 slow scans, two fast ones leave 18 slow and the result turns false.
            int max_wl = (RCDirCheckStatData.get_seq_size() * 90) / 100;
            if (all_ctr > max_wl)
                return true;
            
            return false;

        }


    }
}
