/*
 * Builds PostgreSQL literal text from .NET values for SQL assembled as strings, turns Npgsql
 * exceptions and SQLSTATE codes into readable text, and defines a TabControl variant and two sets
 * of bit-flag constants with text renderings. The sql_utils helpers are static, hold no shared
 * state and need no call order; callers pick one per value. Helpers that emit quoted text either
 * double single quotes or Base64-encode the payload. The Base64 helpers form two matched pairs,
 * str_to_b64 with str_from_b64 and SQLStrTob64 with SQLb64ToStr, and each decoder undoes only its
 * own encoder's wrapping. Error text flows from get_err_string_by_exc or
 * get_err_string_by_npgsql_exc through get_err_string_by_code into the SQLSTATE lookup.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;




namespace ixvobex
{
    /// <summary>
    /// Stateless static helpers; every method returns text meant to be pasted into SQL, or parses
    /// text back, and none touches a connection.
    /// </summary>
    public class sql_utils
    {
        /// <summary>
        /// Emits the boolean as the digit text 1 or 0, for integer-typed columns, unlike
        /// Bool_ToSql, which emits the keywords true and false.
        /// </summary>
        public static string Bool_ToIntStr(bool v)
        {
            if (v)
                return "1";
            return "0";
        }
        public static string Bool_ToSql(bool v)
        {
            if (v)
                return "true";
            return "false";
        }
        /// <summary>
        /// Produces a PostgreSQL bit-string literal; any positive value gives B'1', while zero and
        /// every negative value give B'0'.
        /// </summary>
        public static string get_bit_str(int bst) //биты на Сql bit
        {
            if (bst > 0)
                return "B'1'";
            return "B'0'";
        }

        /// <summary>
        /// DateTime.MinValue serves as the "no value" marker: with use_nulls it becomes the bare
        /// keyword NULL, otherwise it is written as a quoted timestamp like any other date. Other
        /// values come out quoted to the second, e.g. 2018-12-19 11:20:41 wrapped in single quotes;
        /// fractions of a second are dropped.
        /// </summary>
        public static string DateTime_ToSqlDateTimeStr(DateTime dt, bool use_nulls = true)
        {
            if (dt == DateTime.MinValue)
            {
                if (use_nulls)
                    return "NULL";
                return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            }
            return "'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
        }
        /// <summary>
        /// Reads back the fixed 19-character layout that DateTime_ToSqlDateTimeStr writes inside
        /// its quotes, so the quotes must be stripped first.
        /// </summary>
        public static DateTime str_to_date_time(string sql_dt)
        {
            int month = 0;
            int day = 0;
            int h = 0;
            int m = 0;
            int s = 0;
            // Any other length, including an empty string or a value with fractional seconds,
            // yields DateTime.MinValue, the same marker the writers turn into NULL.
            if (sql_dt.Length != 19)
                return DateTime.MinValue;
            //2018-12-19 11:20:41
            int year = int.Parse(sql_dt.Substring(0, 4));
            // Fields are taken by fixed position and the separators at positions 4, 7, 10, 13 and
            // 16 are never checked; int.Parse throws FormatException on non-digit text.
            month = int.Parse(sql_dt.Substring(5, 2));
            day = int.Parse(sql_dt.Substring(8, 2));
            h= int.Parse(sql_dt.Substring(11, 2)); 
            m = int.Parse(sql_dt.Substring(14, 2));
            s = int.Parse(sql_dt.Substring(17, 2));
            // The constructor throws ArgumentOutOfRangeException for impossible parts such as
            // month 13 or February 30, so only well-formed timestamps reach the return.
            DateTime ret = new DateTime(year,month,day,h,m,s);
            return ret;
        }
        /// <summary>
        /// Picks the shorter literal when it loses nothing: a value whose time of day is exactly
        /// midnight becomes a date-only literal, any other value keeps its time.
        /// </summary>
        public static string DateTime_ToSqlDateStr_auto(DateTime dt, bool use_nulls = true)
        {
            // DateTime.MinValue has a midnight time, so it always takes the date path and becomes
            // NULL when use_nulls is set.
            if (dt.Date == dt)
                return DateTime_ToSqlDateStr(dt, use_nulls);
            return DateTime_ToSqlDateTimeStr(dt, use_nulls);
        }
        /// <summary>
        /// Writes only the date part; any time of day in dt is silently discarded, e.g. 2018-12-19
        /// 11:20:41 becomes the quoted 2018-12-19.
        /// </summary>
        public static string DateTime_ToSqlDateStr(DateTime dt, bool use_nulls = true)
        {
            // Without use_nulls, MinValue is written as the quoted date 0001-01-01.
            if (dt == DateTime.MinValue && use_nulls)
                return "NULL";
            return "'" + dt.ToString("yyyy-MM-dd") + "'";
        }

        /// <summary>
        /// Builds a quoted string literal, treating both null and the empty string as SQL NULL, so
        /// an empty value can never be stored through this helper.
        /// </summary>
        public static string StrOrNull(string val)
        {
            if (val == null)
                return "NULL";
            string ret = "";
            for (int i = 0; i < val.Length; i++)
            {
                // Each single quote is doubled, the standard SQL escape inside a quoted literal,
                // e.g. O'Neil becomes O''Neil before the outer quotes are added.
                if (val[i] == '\'')
                {
                    ret = ret + "'";
                }
                ret = ret + val[i].ToString();
            }
            // Only non-empty input gets quotes; an empty string skips the loop and falls through
            // to NULL.
            if (val.Length > 0)
                return "'" + ret + "'";
            return "NULL";
        }
        /// <summary>
        /// Turns a user search string with * and ? wildcards into a quoted LIKE pattern that
        /// matches anywhere in the text, e.g. a*b? gives '%a%b_%' and 50% gives '%50\%%'.
        /// </summary>
        public static string str_to_text_search_pattern(string s_pattern)
        {
            string s_ret = "";
            for (int i_c = 0; i_c < s_pattern.Length; i_c++)
            {
                char c = s_pattern[i_c];
                // Letters, digits and the listed punctuation pass through; every character not
                // handled below, including single quotes, is dropped, so the result contains no
                // quote that could end the literal early.
                if (Char.IsLetterOrDigit(c) || c == '.' || c == ',' || c == '`'
                    || c == '/' || c == '-' || c == ' ')
                    s_ret += c.ToString();
                else
                {
                    // A backslash would act as the LIKE escape character in PostgreSQL, so it is
                    // replaced by a forward slash.
                    if (c == '\\')
                        s_ret += "/";
                    else if (c == '%' || c == '_')
                    {
                        // Literal % and _ are LIKE wildcards, so they get a preceding backslash to
                        // match themselves.
                        s_ret += "\\";
                        s_ret += c.ToString();
                    }
                    else if (c == '?')
                        s_ret += "_";
                    else if (c == '*')
                        s_ret += "%";
                }
            }
            // When nothing survives filtering, the empty string is returned unquoted, so callers
            // must check for it rather than embed it as a pattern.
            if (s_ret != "")
                s_ret = "'%" + s_ret + "%'";
            return s_ret;
        }
        /// <summary>
        /// Formats any exception for display; for an NpgsqlException the driver ErrorCode is
        /// appended to the message.
        /// </summary>
        public static string get_err_string_by_exc(Exception exc)
        {
            string sadd = exc.Message;
            NpgsqlException o1 = exc as NpgsqlException;
            if (o1 != null)
            {
                // The appended value is the exception's ErrorCode property, not the five-character
                // SQLSTATE.
                sadd = sadd + ", err_code=" + o1.ErrorCode.ToString();
            }
            PostgresException pe = exc as PostgresException;
            // PostgresException derives from NpgsqlException, so a server error passes both
            // checks, and here the message and err_code text are replaced, not extended, by the
            // code=name text from get_err_string_by_code.
            if (pe != null)
            {
                sadd = get_err_string_by_code(pe.SqlState);
            }
            return sadd;
        }
        /// <summary>
        /// Same result as get_err_string_by_exc, restricted to NpgsqlException so the ErrorCode can
        /// be appended without a cast.
        /// </summary>
        public static string get_err_string_by_npgsql_exc(NpgsqlException exc)
        {
            string sadd = exc.Message + ", err_code=" + exc.ErrorCode.ToString();
            
            PostgresException pe = exc as PostgresException;
            if (pe != null)
            {
                sadd = get_err_string_by_code(pe.SqlState);
            }
            return sadd;
        }

        /// <summary>
        /// Returns code=name, e.g. 23505=unique_violation; because the lookup hands back the code
        /// itself when it is unknown, an unlisted code like ABCDE gives ABCDE=ABCDE, and an empty
        /// or blank code gives an empty string.
        /// </summary>
        public static string get_err_string_by_code(string err_c)
        {
            string nm = __get_err_string_by_code(err_c);
            // Trim means a lookup result made only of whitespace also counts as no name.
            if (nm.Trim() != "")
                return err_c + "=" + nm;
            return "";
        }
        /// <summary>
        /// Linear lookup of PostgreSQL SQLSTATE codes to their condition names, grouped by the
        /// class given by the first two characters; comparisons are exact and case-sensitive, so
        /// lower-case letters in a code will not match.
        /// </summary>
        protected static string __get_err_string_by_code(string err_c)
        {
            // Class 00
            if (err_c == "00000") return "successful_completion";
            // Class 01
            if (err_c == "01000") return "warning";
            if (err_c == "0100C") return "dynamic_result_sets_returned";
            if (err_c == "01008") return "implicit_zero_bit_padding";
            if (err_c == "01003") return "null_value_eliminated_in_set_function";
            if (err_c == "01007") return "privilege_not_granted";
            if (err_c == "01006") return "privilege_not_revoked";
            if (err_c == "01004") return "string_data_right_truncation";
            if (err_c == "01P01") return "deprecated_feature";
            // Class 02
            if (err_c == "02000") return "no_data";
            if (err_c == "02001") return "no_additional_dynamic_result_sets_returned";
            // Class 03
            if (err_c == "03000") return "sql_statement_not_yet_complete";
            // Class 08
            if (err_c == "08000") return "connection_exception";
            if (err_c == "08003") return "connection_does_not_exist";
            if (err_c == "08006") return "connection_failure";
            if (err_c == "08001") return "sqlclient_unable_to_establish_sqlconnection";
            if (err_c == "08004") return "sqlserver_rejected_establishment_of_sqlconnection";
            if (err_c == "08007") return "transaction_resolution_unknown";
            if (err_c == "08P01") return "protocol_violation";
            // Class 09
            if (err_c == "09000") return "triggered_action_exception";
            // Class 0A
            if (err_c == "0A000") return "feature_not_supported";
            // Class 0B
            if (err_c == "0B000") return "invalid_transaction_initiation";
            // Class 0F
            if (err_c == "0F000") return "locator_exception";
            if (err_c == "0F001") return "invalid_locator_specification";
            // Class 0L
            if (err_c == "0L000") return "invalid_grantor";
            if (err_c == "0LP01") return "invalid_grant_operation";
            // Class 0P
            if (err_c == "0P000") return "invalid_role_specification";
            // Class 0Z
            if (err_c == "0Z000") return "diagnostics_exception";
            if (err_c == "0Z002") return "stacked_diagnostics_accessed_without_active_handler";
            // Class 20
            if (err_c == "20000") return "case_not_found";
            // Class 21
            if (err_c == "21000") return "cardinality_violation";
            // Class 22
            if (err_c == "22000") return "data_exception";
            if (err_c == "2202E") return "array_subscript_error";
            if (err_c == "22021") return "character_not_in_repertoire";
            if (err_c == "22008") return "datetime_field_overflow";
            if (err_c == "22012") return "division_by_zero";
            if (err_c == "22005") return "error_in_assignment";
            if (err_c == "2200B") return "escape_character_conflict";
            if (err_c == "22022") return "indicator_overflow";
            if (err_c == "22015") return "interval_field_overflow";
            if (err_c == "2201E") return "invalid_argument_for_logarithm";
            if (err_c == "22014") return "invalid_argument_for_ntile_function";
            if (err_c == "22016") return "invalid_argument_for_nth_value_function";
            if (err_c == "2201F") return "invalid_argument_for_power_function";
            if (err_c == "2201G") return "invalid_argument_for_width_bucket_function";
            if (err_c == "22018") return "invalid_character_value_for_cast";
            if (err_c == "22007") return "invalid_datetime_format";
            if (err_c == "22019") return "invalid_escape_character";
            if (err_c == "2200D") return "invalid_escape_octet";
            if (err_c == "22025") return "invalid_escape_sequence";
            if (err_c == "22P06") return "nonstandard_use_of_escape_character";
            if (err_c == "22010") return "invalid_indicator_parameter_value";
            if (err_c == "22023") return "invalid_parameter_value";
            if (err_c == "2201B") return "invalid_regular_expression";
            if (err_c == "2201W") return "invalid_row_count_in_limit_clause";
            if (err_c == "2201X") return "invalid_row_count_in_result_offset_clause";
            if (err_c == "2202H") return "invalid_tablesample_argument";
            if (err_c == "2202G") return "invalid_tablesample_repeat";
            if (err_c == "22009") return "invalid_time_zone_displacement_value";
            if (err_c == "2200C") return "invalid_use_of_escape_character";
            if (err_c == "2200G") return "most_specific_type_mismatch";
            if (err_c == "22004") return "null_value_not_allowed";
            if (err_c == "22002") return "null_value_no_indicator_parameter";
            if (err_c == "22003") return "numeric_value_out_of_range";
            if (err_c == "22026") return "string_data_length_mismatch";
            if (err_c == "22001") return "string_data_right_truncation";
            if (err_c == "22011") return "substring_error";
            if (err_c == "22027") return "trim_error";
            if (err_c == "22024") return "unterminated_c_string";
            if (err_c == "2200F") return "zero_length_character_string";
            if (err_c == "22P01") return "floating_point_exception";
            if (err_c == "22P02") return "invalid_text_representation";
            if (err_c == "22P03") return "invalid_binary_representation";
            if (err_c == "22P04") return "bad_copy_file_format";
            if (err_c == "22P05") return "untranslatable_character";
            if (err_c == "2200L") return "not_an_xml_document";
            if (err_c == "2200M") return "invalid_xml_document";
            if (err_c == "2200N") return "invalid_xml_content";
            if (err_c == "2200S") return "invalid_xml_comment";
            if (err_c == "2200T") return "invalid_xml_processing_instruction";
            // Class 23
            if (err_c == "23000") return "integrity_constraint_violation";
            if (err_c == "23001") return "restrict_violation";
            if (err_c == "23502") return "not_null_violation";
            if (err_c == "23503") return "foreign_key_violation";
            if (err_c == "23505") return "unique_violation";
            if (err_c == "23514") return "check_violation";
            if (err_c == "23P01") return "exclusion_violation";
            // Class 24
            if (err_c == "24000") return "invalid_cursor_state";
            // Class 25
            if (err_c == "25000") return "invalid_transaction_state";
            if (err_c == "25001") return "active_sql_transaction";
            if (err_c == "25002") return "branch_transaction_already_active";
            if (err_c == "25008") return "held_cursor_requires_same_isolation_level";
            if (err_c == "25003") return "inappropriate_access_mode_for_branch_transaction";
            if (err_c == "25004") return "inappropriate_isolation_level_for_branch_transaction";
            if (err_c == "25005") return "no_active_sql_transaction_for_branch_transaction";
            if (err_c == "25006") return "read_only_sql_transaction";
            if (err_c == "25007") return "schema_and_data_statement_mixing_not_supported";
            if (err_c == "25P01") return "no_active_sql_transaction";
            if (err_c == "25P02") return "in_failed_sql_transaction";
            if (err_c == "25P03") return "idle_in_transaction_session_timeout";
            // Class 26
            if (err_c == "26000") return "invalid_sql_statement_name";
            // Class 27
            if (err_c == "27000") return "triggered_data_change_violation";
            // Class 28
            if (err_c == "28000") return "invalid_authorization_specification";
            if (err_c == "28P01") return "invalid_password";
            // Class 2B
            if (err_c == "2B000") return "dependent_privilege_descriptors_still_exist";
            if (err_c == "2BP01") return "dependent_objects_still_exist";
            // Class 2D
            if (err_c == "2D000") return "invalid_transaction_termination";
            // Class 2F
            if (err_c == "2F000") return "sql_routine_exception";
            if (err_c == "2F005") return "unction_executed_no_return_statement";
            if (err_c == "2F002") return "modifying_sql_data_not_permitted";
            if (err_c == "2F003") return "prohibited_sql_statement_attempted";
            if (err_c == "2F004") return "reading_sql_data_not_permitted";
            // Class 34
            if (err_c == "34000") return "invalid_cursor_name";
            // Class 38
            if (err_c == "38000") return "external_routine_exception";
            if (err_c == "38001") return "containing_sql_not_permitted";
            if (err_c == "38002") return "modifying_sql_data_not_permitted";
            if (err_c == "38003") return "prohibited_sql_statement_attempted";
            if (err_c == "38004") return "reading_sql_data_not_permitted";
            // Class 39
            if (err_c == "39000") return "external_routine_invocation_exception";
            if (err_c == "39001") return "invalid_sqlstate_returned";
            if (err_c == "39004") return "null_value_not_allowed";
            if (err_c == "39P01") return "trigger_protocol_violated";
            if (err_c == "39P02") return "srf_protocol_violated";
            if (err_c == "39P03") return "event_trigger_protocol_violated";
            // Class 3B
            if (err_c == "3B000") return "savepoint_exception";
            if (err_c == "3B001") return "invalid_savepoint_specification";
            // Class 3D
            if (err_c == "3D000") return "invalid_catalog_name";
            // Class 3F
            if (err_c == "3F000") return "invalid_schema_name";
            // Class 40
            if (err_c == "40000") return "transaction_rollback";
            if (err_c == "40002") return "transaction_integrity_constraint_violation";
            if (err_c == "40001") return "serialization_failure";
            if (err_c == "40003") return "statement_completion_unknown";
            if (err_c == "40P01") return "deadlock_detected";
            // Class 42
            if (err_c == "42000") return "syntax_error_or_access_rule_violation";
            if (err_c == "42601") return "syntax_error";
            if (err_c == "42501") return "insufficient_privilege";
            if (err_c == "42846") return "cannot_coerce";
            if (err_c == "42803") return "grouping_error";
            if (err_c == "42P20") return "windowing_error";
            if (err_c == "42P19") return "invalid_recursion";
            if (err_c == "42830") return "invalid_foreign_key";
            if (err_c == "42602") return "invalid_name";
            if (err_c == "42622") return "name_too_long";
            if (err_c == "42939") return "reserved_name";
            if (err_c == "42804") return "datatype_mismatch";
            if (err_c == "42P18") return "indeterminate_datatype";
            if (err_c == "42P21") return "collation_mismatch";
            if (err_c == "42P22") return "indeterminate_collation";
            if (err_c == "42809") return "wrong_object_type";
            if (err_c == "42703") return "undefined_column";
            if (err_c == "42883") return "undefined_function";
            if (err_c == "42P01") return "undefined_table";
            if (err_c == "42P02") return "undefined_parameter";
            if (err_c == "42704") return "undefined_object";
            if (err_c == "42701") return "duplicate_column";
            if (err_c == "42P03") return "duplicate_cursor";
            if (err_c == "42P04") return "duplicate_database";
            if (err_c == "42723") return "duplicate_function";
            if (err_c == "42P05") return "duplicate_prepared_statement";
            if (err_c == "42P06") return "duplicate_schema";
            if (err_c == "42P07") return "duplicate_table";
            if (err_c == "42712") return "duplicate_alias";
            if (err_c == "42710") return "duplicate_object";
            if (err_c == "42702") return "ambiguous_column";
            if (err_c == "42725") return "ambiguous_function";
            if (err_c == "42P08") return "ambiguous_parameter";
            if (err_c == "42P09") return "ambiguous_alias";
            if (err_c == "42P10") return "invalid_column_reference";
            if (err_c == "42611") return "invalid_column_definition";
            if (err_c == "42P11") return "invalid_cursor_definition";
            if (err_c == "42P12") return "invalid_database_definition";
            if (err_c == "42P13") return "invalid_function_definition";
            if (err_c == "42P14") return "invalid_prepared_statement_definition";
            if (err_c == "42P15") return "invalid_schema_definition";
            if (err_c == "42P16") return "invalid_table_definition";
            if (err_c == "42P17") return "invalid_object_definition";
            // Class 44
            if (err_c == "44000") return "with_check_option_violation";
            // Class 53
            if (err_c == "53000") return "insufficient_resources";
            if (err_c == "53100") return "disk_full";
            if (err_c == "53200") return "out_of_memory";
            if (err_c == "53300") return "too_many_connections";
            if (err_c == "53400") return "configuration_limit_exceeded";
            // Class 54
            if (err_c == "54000") return "program_limit_exceeded";
            if (err_c == "54001") return "statement_too_complex";
            if (err_c == "54011") return "too_many_columns";
            if (err_c == "54023") return "too_many_arguments";
            // Class 55
            if (err_c == "55000") return "object_not_in_prerequisite_state";
            if (err_c == "55006") return "object_in_use";
            if (err_c == "55P02") return "cant_change_runtime_param";
            if (err_c == "55P03") return "lock_not_available";
            // Class 57
            if (err_c == "57000") return "operator_intervention";
            if (err_c == "57014") return "query_canceled";
            if (err_c == "57P01") return "admin_shutdown";
            if (err_c == "57P02") return "crash_shutdown";
            if (err_c == "57P03") return "cannot_connect_now";
            if (err_c == "57P04") return "database_dropped";
            // Class 58
            if (err_c == "58000") return "system_error";
            if (err_c == "58030") return "io_error";
            if (err_c == "58P01") return "undefined_file";
            if (err_c == "58P02") return "duplicate_file";
            // Class 72
            if (err_c == "72000") return "\tsnapshot_too_old";
            // Class F0
            if (err_c == "F0000") return "config_file_error";
            if (err_c == "F0001") return "lock_file_exists";
            // Class HV
            if (err_c == "HV000") return "fdw_error";
            if (err_c == "HV005") return "fdw_column_name_not_found";
            if (err_c == "HV002") return "fdw_dynamic_parameter_value_needed";
            if (err_c == "HV010") return "fdw_function_sequence_error";
            if (err_c == "HV021") return "fdw_inconsistent_descriptor_information";
            if (err_c == "HV024") return "fdw_invalid_attribute_value";
            if (err_c == "HV007") return "fdw_invalid_column_name";
            if (err_c == "HV008") return "fdw_invalid_column_number";
            if (err_c == "HV004") return "fdw_invalid_data_type";
            if (err_c == "HV006") return "fdw_invalid_data_type_descriptors";
            if (err_c == "HV091") return "fdw_invalid_descriptor_field_identifier";
            if (err_c == "HV00B") return "fdw_invalid_handle";
            if (err_c == "HV00C") return "fdw_invalid_option_index";
            if (err_c == "HV00D") return "fdw_invalid_option_name";
            if (err_c == "HV090") return "fdw_invalid_string_length_or_buffer_length";
            if (err_c == "HV00A") return "fdw_invalid_string_format";
            if (err_c == "HV009") return "fdw_invalid_use_of_null_pointer";
            if (err_c == "HV014") return "fdw_too_many_handles";
            if (err_c == "HV001") return "fdw_out_of_memory";
            if (err_c == "HV00P") return "fdw_no_schemas";
            if (err_c == "HV00J") return "fdw_option_name_not_found";
            if (err_c == "HV00K") return "fdw_reply_handle";
            if (err_c == "HV00Q") return "fdw_schema_not_found";
            if (err_c == "HV00R") return "fdw_table_not_found";
            if (err_c == "HV00L") return "fdw_unable_to_create_execution";
            if (err_c == "HV00M") return "fdw_unable_to_create_reply";
            if (err_c == "HV00N") return "fdw_unable_to_establish_connection";
            // Class P0
            if (err_c == "P0000") return "plpgsql_error";
            if (err_c == "P0001") return "raise_exception";
            if (err_c == "P0002") return "no_data_found";
            if (err_c == "P0003") return "too_many_rows";
            if (err_c == "P0004") return "assert_failure";
            // Class XX
            if (err_c == "XX000") return "internal_error";
            if (err_c == "XX001") return "data_corrupted";
            if (err_c == "XX002") return "index_corrupted";
            // Unknown codes, including a null code, fall through every comparison and are returned
            // unchanged rather than as an empty string.
            return err_c;
        }
        /// <summary>
        /// Paired with str_from_b64: the text is wrapped in single quotes before encoding, so the
        /// Base64 payload carries those quotes, e.g. ab becomes 'ab' and then J2FiJw==; the result
        /// itself is not quoted for SQL.
        /// </summary>
        public static string str_to_b64(string st)
        {
            if (st == null)
                return "";
            // A null input returns an empty string and is never encoded, so it cannot be told
            // apart from a value that decodes to nothing.
            st ="'" + st + "'";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(st));
        }
        /// <summary>
        /// Reverses str_to_b64: decodes UTF-8 from Base64 and strips the first and last characters,
        /// which that encoder added as quotes; the characters removed are not checked.
        /// </summary>
        public static string str_from_b64(string bst)
        {
            bst = bst.Trim();
            // An empty or whitespace-only input returns null, while undecodable input returns an
            // empty string, so callers can tell missing from bad data.
            if (bst.Length == 0)
                return null;
            string str = "";
            try
            {
                str = Encoding.UTF8.GetString(Convert.FromBase64String(bst));
                // Decoded text shorter than two characters is returned unchanged, since there are
                // no wrapping quotes to remove.
                if (str.Length >= 2)
                {
                    str = str.Remove(0, 1);
                    str = str.Remove(str.Length - 1);
                }
            }
            catch (FormatException)
            {
                // Convert.FromBase64String throws FormatException for malformed input; it is
                // caught and reported as an empty string.
                str = "";
            }
            return str;
        }
        /// <summary>
        /// Paired with SQLb64ToStr: encodes the raw text as UTF-8 Base64 and quotes the result as a
        /// SQL literal, e.g. ab becomes 'YWI='; the Base64 alphabet has no quote characters, so no
        /// escaping is needed.
        /// </summary>
        public static string SQLStrTob64(string st, bool allow_nulls = true)
        {
            string str = Convert.ToBase64String(Encoding.UTF8.GetBytes(st));
            // Only an empty input produces empty Base64, so only then does the NULL or
            // empty-string choice apply.
            if (str.Length > 0)
                return  "'" + str + "'";
            if (allow_nulls)
                return "NULL";
            return "";
        }

        /// <summary>
        /// Removes every character found in str_bad_syms, e.g. a.b becomes ab; spaces and letters
        /// are kept.
        /// </summary>
        public static string get_clean_str(string st)
        {
            string ret = "";
            // The backslash appears once here, written escaped; the dash is included as a literal
            // character, not a range.
            string str_bad_syms = "~'\":;><\\/{}[].,?()*&%#!-+|";
            for (int i = 0; i < st.Length; i++)
            {
                char c = st[i];
                int i_c = str_bad_syms.IndexOf(c);
                if (i_c == -1)
                {
                    ret = ret + c.ToString();
                }
            }
            // When the input consisted only of listed characters, filtering would leave nothing,
            // so the input is rebuilt with each listed character replaced by an underscore, e.g.
            // !! becomes __; an empty input still returns empty.
            if (st.Length > 0 && ret.Length == 0)
            {
                ret = "";
                for (int i = 0; i < st.Length; i++)
                {
                    char c = st[i];
                    int i_c = str_bad_syms.IndexOf(c);
                    if (i_c == -1)
                    {
                        ret = ret + c;
                    }
                    else
                        ret = ret + "_";
                }
            }
            return ret;
        }
        /// <summary>
        /// Reverses SQLStrTob64: accepts the Base64 text with or without its surrounding quotes and
        /// returns the decoded UTF-8 string.
        /// </summary>
        public static string SQLb64ToStr(string bst)
        {
            if (bst.Length > 0)
            {
                string str = "";
                // Quotes are stripped only when both the first and last characters are single
                // quotes; a one-sided quote is left in place and makes the decode fail.
                if (bst[0]== '\'' && bst[bst.Length-1] == '\'')
                {
                    bst = bst.Remove(0, 1);
                    bst = bst.Remove(bst.Length - 1);
                }
                // Malformed Base64 throws FormatException, which is caught and turned into an
                // empty string, the same result as empty input.
                try
                {
                    str = Encoding.UTF8.GetString(Convert.FromBase64String(bst));
                }
                catch (FormatException)
                {
                    str = "";
                }
                return str;
            }
            return "";
        }
        /// <summary>
        /// Like StrOrNull but never emits NULL: null and empty both become the empty literal '' and
        /// quotes are doubled the same way.
        /// </summary>
        public static string StrVal(string val)
        {
            if (val == null)
                return "''";
            string ret = "";
            for (int i = 0; i < val.Length; i++)
            {
                if (val[i] == '\'')
                {
                    ret = ret + "'";
                }
                ret = ret + val[i].ToString();
            }
            return "'" + ret+ "'";
        }
        /// <summary>
        /// Maps either of two sentinel values to SQL NULL, e.g. IntOrNull(0, 0, -1) and
        /// IntOrNull(-1, 0, -1) both give NULL, while 5 gives 5.
        /// </summary>
        public static string IntOrNull(int val, int v1, int v2)
        {
            if (val == v1 || val == v2)
                return "NULL";
            return val.ToString();
        }
        /// <summary>
        /// Single-sentinel form; by default -1 means no value, so 0 is written as 0.
        /// </summary>
        public static string IntOrNull(int val, int v1 = -1)
        {
            if (val == v1)
                return "NULL";
            return val.ToString();
        }
        /// <summary>
        /// For long values the default sentinel is 0, not -1, so a genuine zero becomes NULL unless
        /// another sentinel is passed.
        /// </summary>
        public static string LongOrNull(long val, long v1 = 0)
        {
            if (val == v1)
                return "NULL";
            return val.ToString();
        }
    }
    /// <summary>
    /// TabControl that consumes one window message itself at runtime instead of passing it to the
    /// base control.
    /// </summary>
    public class TabWOH : System.Windows.Forms.TabControl
    {
        /// <summary>
        /// Holds components created by InitializeComponent so Dispose can release them.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public TabWOH() : base()
        {
            this.InitializeComponent();
        }

                /// <summary>
                /// Intercepts message 0x1328 outside the designer: it reports 1 as the result and
                /// the base TabControl never sees it, while at design time and for every other
                /// message the base handling runs unchanged.
                /// </summary>
                protected override void WndProc(ref System.Windows.Forms.Message m)
                {
                    if (m.Msg == 0x1328 && !this.DesignMode) m.Result = (IntPtr)1;
                    else base.WndProc(ref m);
                }
                /// <summary>
                /// The container is released only on an explicit dispose, not from a finalizer
                /// path, and base.Dispose always runs afterwards.
                /// </summary>
                protected override void Dispose(bool disposing)
                {
                    if (disposing && (components != null))
                        components.Dispose();
                    base.Dispose(disposing);
                }
                private void InitializeComponent()
                {
                    components = new System.ComponentModel.Container();
                }
    }
        /// <summary>
        /// Event flags defined as separate bits so several can be combined with bitwise OR in one
        /// uint and tested with AND; zero means no flag is set.
        /// </summary>
        public class CEExEventFlag
        {
            public const uint EVT_TYPE_FILE_ERR_NOT_SET = 0x00;
            public const uint EVT_TYPE_IN_FILE_ERR = 0x01;
            public const uint EVT_TYPE_RUNT_FILE_ERR = 0x02;
            public const uint EVT_TYPE_RUNT_IMPORTANT = 0x04;
            public const uint EVT_TYPE_RUNT_END_USR_SESS = 0x08; // сообщение о том, что сессия закрыта
            public const uint EVT_TYPE_WAS_SMEV_EVT = 0x10;
        }
        /// <summary>
        /// Document processing status as a bit set: each constant past NOT_SET is a distinct bit,
        /// so one uint can record both control stages (ИЭС1 and ИЭС2) and the envelope result (TK)
        /// together.
        /// </summary>
        public class CEDocProcStatus
        {
            public const uint DOC_PROC_STATUS_NOT_SET = 0x00;
            public const uint DOC_PROC_STATUS_IES1_BAD = 0x01;
            public const uint DOC_PROC_STATUS_IES1_OK = 0x04;
            public const uint DOC_PROC_STATUS_IES2_BAD = 0x08; // ошибка по ИЭС2
            public const uint DOC_PROC_STATUS_IES2_WARN = 0x10; // предупреждение ошибки по ИЭС2
            public const uint DOC_PROC_STATUS_IES2_OK = 0x20;
            public const uint TK_PROC_STATUS_OK = 0x100;
            public const uint TK_PROC_STATUS_BAD = 0x200;

            /// <summary>
            /// Builds a short status label by checking bits in a fixed priority: a TK error adds a
            /// prefix, then ИЭС1 error, ИЭС2 error, ИЭС2 OK or warning, and ИЭС1 OK are tried in
            /// turn and the first match returns. For example 0x20C (TK_BAD, ИЭС2_BAD, ИЭС1_OK) with
            /// is_p5 false gives the prefix followed by ИЭС1:OK, ИЭС2:ОШИБКА.
            /// </summary>
            public static string get_str_short_val(uint stat, bool is_p5)
            {
                string err_str = "";
                string pref = "";
                // is_p5 only chooses which prefix wording a TK error gets; TK_PROC_STATUS_OK is
                // never consulted by this method.
                if ((stat & TK_PROC_STATUS_BAD) > 0)
                {
                    if (is_p5)
                    {
                        err_str = "Ошибка ЕПВВ";
                        pref = "Ошибка ЕПВВ,";
                    }
                    else
                    {
                        err_str = "Ошибка ТКвит";
                        pref = "Ошибка ТКвит,";
                    }
                }
                // An ИЭС1 error ends the evaluation immediately, so any ИЭС2 bits set alongside it
                // are not reported; a comma joins it to the TK error text if present.
                if ((stat & DOC_PROC_STATUS_IES1_BAD) > 0)
                {
                    if (err_str.Trim() != "")
                        err_str += ",ОШИБКА по ИЭС1";
                    else
                        err_str += "ОШИБКА по ИЭС1";
                    return err_str;
                }
                // An ИЭС2 error outranks ИЭС2 OK and warning when several ИЭС2 bits are set
                // together.
                if ((stat & DOC_PROC_STATUS_IES2_BAD) > 0)
                {
                    if ((stat & DOC_PROC_STATUS_IES1_OK) > 0)
                        return pref + "ИЭС1:OK, ИЭС2:ОШИБКА";
                    return pref + "ИЭС2:ОШИБКА";
                }
                // When both the OK and warning bits are set, the OK wording wins because OK is
                // tested first inside.
                if ((stat & DOC_PROC_STATUS_IES2_OK) > 0 || (stat & DOC_PROC_STATUS_IES2_WARN) > 0)
                {

                    if ((stat & DOC_PROC_STATUS_IES2_OK) > 0)
                    {
                        if ((stat & DOC_PROC_STATUS_IES1_OK) > 0)
                            return pref + "ОК( ИЭС2,ИЭС1 )";
                        return pref + "OK(ИЭС2)";
                    }
                    else
                    {
                        if ((stat & DOC_PROC_STATUS_IES1_OK) > 0)
                            return pref + "ИЭС1:OK, предупр(ИЭС2)";
                        return pref + "предупр(ИЭС2)";
                    }
                }
                // With only the ИЭС1 OK bit, the document is shown as accepted for processing,
                // still carrying the TK error prefix if one was set.
                if ((stat & DOC_PROC_STATUS_IES1_OK) > 0)
                {
                    return pref + "принят в обр.";
                }
                // Reached when no document bit matched: the result is the bare TK error text
                // without its trailing comma, or an empty string for a status of zero.
                return err_str;
            }

            /// <summary>
            /// Builds a long status sentence; unlike the short form it stops at the TK bits and
            /// otherwise lists every document stage set instead of only the first.
            /// </summary>
            public static string get_str_long_val(uint stat, string err_notes = "")
            {
                string ret = "";
                // Any supplied error note wins over the status bits; a null note also differs from
                // the empty string and is returned as is.
                if (err_notes != "")
                    return err_notes;
                // Either TK bit produces a fixed sentence about the transport envelope and hides
                // all ИЭС bits; the BAD bit is tested first, so it wins if both are set.
                if ((stat & TK_PROC_STATUS_BAD) > 0)
                {
                    if (err_notes != "")
                        return err_notes;
                    return "Трансп.Конверт НЕ принят системой!";
                }
                if ((stat & TK_PROC_STATUS_OK) > 0)
                {
                    return "Трансп.Конверт принят системой";
                }
                // An ИЭС1 error returns alone, discarding anything about ИЭС2.
                if ((stat & DOC_PROC_STATUS_IES1_BAD) > 0)
                    return "ОШИБКА КОНТРОЛЯ по ИЭС1";
                // From here the parts accumulate and are joined with a semicolon, e.g. 0x14
                // (ИЭС1_OK, ИЭС2_WARN) gives the ИЭС1 OK text followed by the ИЭС2 warning text.
                if ((stat & DOC_PROC_STATUS_IES1_OK) > 0)
                    ret = ret + "контроль по ИЭС1 - ОК";
                if ((stat & DOC_PROC_STATUS_IES2_BAD) > 0)
                {
                    if (ret.Length > 0)
                        ret += "; ";
                    ret = ret + "ОШИБКА КОНТРОЛЯ по ИЭС2"; 
                }
                // ИЭС2 error and ИЭС2 OK or warning are tested independently, so a status with
                // both bits set lists both parts.
                if ((stat & DOC_PROC_STATUS_IES2_OK) > 0 || (stat & DOC_PROC_STATUS_IES2_WARN) > 0)
                {

                    if (ret.Length > 0)
                        ret += "; ";
                    ret = ret + "контроль по ИЭС2 -";
                    if ((stat & DOC_PROC_STATUS_IES2_OK) > 0)
                        ret = ret + "ОК";
                    else
                        ret = ret + "предупреждения...";
                }
                // A status of zero returns an empty string.
                return ret;
            }
        }
        
}
