/*
 * Holds integer settings with default values as public mutable fields, plus the constant name
 * string xml_class_name; it contains no logic.
 */
namespace ixvobex
{
    public class RCDeltaArchConfig
    {
        public const string xml_class_name = "RCDeltaArchConfig";

        public int max_warning_notify_count = 5;
        public int check_incomplete_files_period_min = 5;
        public int check_missing_files_period_min = 5;
        public int incomplete_files_warn_treshold_min = 30;
        public int incomplete_files_warn_period_hour = 1;
        public int missing_files_warn_period_hour = 1;

    	public int get_complete_archs_period_min = 1;
		public int get_complete_archs_period_wait_ok_min = 5;

    }
}
