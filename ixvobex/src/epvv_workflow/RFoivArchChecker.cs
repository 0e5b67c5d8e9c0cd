/*
 * Defines short string codes for archive content kinds and reporting chapters, and a record that
 * describes one outgoing archive and stores it in the database. EnRFoivCharterType turns its
 * chapter code into a file-name mask for incoming archives and into a readable flow label.
 * RCRFoivExArchInfo is filled field by field and then written with write_on_db as one row of
 * s_p5_rfoiv_out_files.
 */
using ICSharpCode.SharpZipLib.Zip;
using ixvobex;
using System;
using System.Security.Cryptography;

namespace epvv_workflow
{
    /// <summary>
    /// Wraps one content-kind code, which defaults to the OTHER code when a subclass or initializer
    /// does not replace it.
    /// </summary>
    public class EnRFoivContentType
    {
        

        public const string RFOIV_CONTENT_ARCH = "A";
        public const string RFOIV_CONTENT_KVIT = "K";
        public const string RFOIV_CONTENT_OTHER = "O";
        public string val = EnRFoivContentType.RFOIV_CONTENT_OTHER;
        public EnRFoivContentType(string _v)
        {
            val = _v;
        }
    }



    /// <summary>
    /// Wraps one chapter code. The parameterless constructor leaves val as "", so the mask and the
    /// label then fall to their generic forms.
    /// </summary>
    public class EnRFoivCharterType
    {
        public const string RFOIV_CHAPTER_4512 = "tz";
        public const string RFOIV_CHAPTER_4498 = "xz";
        public const string RFOIV_CHAPTER_1459 = "sz";
        public const string RFOIV_CHAPTER_550 = "wz";
        public const string RFOIV_CHAPTER_407 = "fz";
        public const string RFOIV_CHAPTER_181_VBK = "tr";
        public const string RFOIV_CHAPTER_181_UKBK = "yz";
        
        public string val = "";
        public EnRFoivCharterType(string _v) {
            this.val = _v;
        }


        /// <summary>
        /// Builds a wildcard from the upper-cased code, for example "tz" gives "FOIVTZ_2*.zip".
        /// </summary>
        public string get_vpbr_in_filter_mask()
        {
            return "FOIV"+val.ToUpper()+"_2*.zip";
        }
        public EnRFoivCharterType() { }

        /// <summary>
        /// Lower-cases val before each comparison, so "TZ" and "tz" give the same label. Any code
        /// not listed returns the fallback text.
        /// </summary>
        public string get_short_str_flow_name()
        {
            if (this.val.ToLower() == EnRFoivCharterType.RFOIV_CHAPTER_1459)
                return @"1459";
            if (this.val.ToLower() == EnRFoivCharterType.RFOIV_CHAPTER_4512)
                return @"4512-у";
            if (this.val.ToLower() == EnRFoivCharterType.RFOIV_CHAPTER_4498)
                return @"4498-у";
            if (this.val.ToLower() == EnRFoivCharterType.RFOIV_CHAPTER_550)
                return @"550-п";
            if (this.val.ToLower() == EnRFoivCharterType.RFOIV_CHAPTER_407)
                return @"407-п";
            if (this.val.ToLower() == EnRFoivCharterType.RFOIV_CHAPTER_181_VBK)
                return @"181-трансфер";
            if (this.val.ToLower() == EnRFoivCharterType.RFOIV_CHAPTER_181_UKBK)
                return @"181-УКВБК";

            return "отчетн.неопр.";
        }
    }




    public class RCRFoivExArchInfo
    {
        public EnRFoivCharterType chapter_type;

        public int file_numb;
        public long internal_size = 0;
        public bool is_test = false;

        /// <summary>
        /// Inserts one row for the archive under tr_file_id. The archive name and chapter code go
        /// in as bound parameters :param01 and :param02 in that order, while the other values are
        /// written into the SQL text. is_test becomes "true" or "false" through ToLower.
        /// </summary>
        public void write_on_db(PsDb db_conn, long tr_file_id)
        {

            db_conn.do_command_query_par(

              "INSERT INTO s_p5_rfoiv_out_files(tr_file_id, doc_date, f_short_name, file_count,  rfoiv_st_code,  f_size, test_flow)  VALUES("

             + tr_file_id.ToString() + ","
             + sql_utils.DateTime_ToSqlDateStr_auto(dt_otch, true) + ","
             + ":param01, "
             + sql_utils.IntOrNull(file_numb,0) + ","
             + ":param02,"
             + internal_size.ToString()  + "," + is_test.ToString().ToLower() + ")",


                new string[] { enclosed_arch_fname, chapter_type.val }, false, false);
        }

        /// <summary>
        /// These two fields are declared after write_on_db but are read by it, so set them before
        /// calling it.
        /// </summary>
        public string enclosed_arch_fname = "";
        public DateTime dt_otch = DateTime.MinValue;
    }
}
