/*
 * Holds one notice record as public fields with no behaviour; _per_id starts at -1, and
 * _otch_date_raw keeps a DateTime beside the string dates.
 */
namespace ixvobex
{
    public class RCFormNotifyInfo
    {
        public string otch_date;
        public string margin_date;
        public int days_left;
        public string _form_okud;
        public string _form_name;
        public string st_periodic_type;
        public MpsoWarnType warn_type;

        public int _per_id = -1;

        public System.DateTime _otch_date_raw;

        public bool impact_time;

        public ENotifyFormType not_type;

    }
}
