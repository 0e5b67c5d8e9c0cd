namespace ixvobex
{
    /// <summary>
    /// Ids of the rows of s_options.
    /// </summary>
    public enum EOptInfo
    {
        /// <summary>
        /// Date from which the forms configuration applies (opt_val, date-time text). It is first
        /// written at the first connect (RCDbEventerTr.on_preconnect), read as the start date of
        /// reporting (RCFormTagCalendarInfo.check_and_load_initial_opt_work_date) and reset when a
        /// settings dump is imported.
        /// </summary>
        opt_rdata_config_last_applied = 50
    }
}
