/*
 * Models a rule as an ordered array of operation boxes plus a schedule, tags, a file-backup flag
 * and a guid, and persists it. The rule is stored as base64-wrapped XML in the PostgreSQL tables
 * s_rules and s_rules_tags, or exported and imported as an attributed XML element. run executes
 * the boxes in order through one shared RCStrProcessor and RCFileRecoverer, stops at the first
 * failing step, then removes or backs up input files depending on the work context's last result.
 * create_temporary_on_op turns a saved RCRuleContext into a renamed copy that starts at the saved
 * step. That copy is matched to the rule through get_hash, a CRC32 of the hash-mode XML. Saving
 * also makes sure per-rule and shared sequence counters exist and bumps the in/out rule state
 * sequences.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Xml;
using Npgsql;

namespace ixvobex
{
    public class RCRule
    {
        public const int RULE_LOWEST_PR = 10000;

        /// <summary>
        /// Stays -1 until a constructor or set_new_id assigns it; temporary copies take their ids
        /// from temp_rule_id_next instead.
        /// </summary>
        protected long rule_id = -1;
        protected string rule_name = "";
        protected bool is_on = false;
        protected EnRuleType r_type = EnRuleType.RULE_TYPE_OUT;
        protected int priority = 1;
        protected string xml_str = "";

        /// <summary>
        /// Number of passes run makes over the whole operation list; copy_from does not copy it, so
        /// copies keep the default of one pass.
        /// </summary>
        protected int max_count = 1;

        /// <summary>
        /// Replaced by a fresh guid in the constructors, in unpack_from_xml and in set_new_id; a
        /// rule_guid element in the stored XML overrides the fresh value.
        /// </summary>
        protected string rule_guid = "";

        //0-может быть null
        private RCRuleOpBox[] operations = null;


        /// <summary>
        /// Null means the rule has no schedule; temporary copies always drop it, and pack_to_xml
        /// writes it only when write_shedule is set.
        /// </summary>
        private RCSchedule schedule = null;

        //null - нет отметок на правиле
        private int[] tag_ids = null;

        /// <summary>
        /// Serialized into the rule XML; get_use_file_backup reports false for temporary rules
        /// whatever this holds.
        /// </summary>
        protected bool use_file_backup = true;

        //только для временных правил
        protected List<String> full_temp_files_list = new List<string>(); //список файлов для временного правила
        protected List<String> full_temp_files_source_list = new List<string>(); //список файлов для временного правила

        /// <summary>
        /// Set only by create_temporary_on_op; it turns off backups and makes run copy the
        /// registered temp files and remove input files afterwards.
        /// </summary>
        protected bool is_temporary_rule = false;

        protected bool is_single_call_rule = false;
        /// <summary>
        /// Copy of the context a temporary rule was built from; run uses its op_num to number log
        /// steps as they were in the source rule.
        /// </summary>
        private RCRuleContext saved_context = null;

        protected const long temp_rule_id_initial = 30000;
        /// <summary>
        /// Static counter shared by all instances; each temporary rule takes the current value and
        /// advances it, so temp ids start at 30000.
        /// </summary>
        protected static long temp_rule_id_next = temp_rule_id_initial;

        /// <summary>
        /// A new rule starts switched off, with no operations, empty XML and a fresh guid.
        /// </summary>
        public RCRule(string name, EnRuleType r_t, long new_id, int new_priority)
        {
            r_type = r_t;
            rule_id = new_id;
            priority = new_priority;            
            rule_name = name;
            is_on = false;
            xml_str = "";
            operations = null;
            rule_guid = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns null when the rule no longer matches the context's hash, when op_num is outside
        /// the operation array, or when any step is a mail send. Otherwise it deep-copies the rule,
        /// gives it the next temp id, removes the schedule, turns backups off, switches it on,
        /// keeps a copy of the context, and keeps only steps op_num..end. Example: five steps with
        /// op_num 2 give three boxes renumbered with their source positions 3, 4 and 5.
        /// </summary>
        public RCRule create_temporary_on_op(RCRuleContext r_context)
        {
            // The hash covers the operation list, so a rule edited after the context was saved
            // yields null instead of a copy whose step index points at a different step.
            if (get_hash() != r_context.rule_hash)
            {
                return null;
            }

            int stop_pos = r_context.op_num;

            if (stop_pos < 0)
            {
                return null;
            }

            if (stop_pos >= operations.Length)
            {
                return null;
            }

            // Any rule holding a mail-send step gets no temporary copy at all, whichever step the
            // re-run would start from (op_names holds no such step now).
            for (int o_i = 0; o_i < operations.Length && (int)RCRuleOperations.RULE_OP_CALL_MAIL_SEND < RCRuleOperationBase.op_names.Length; o_i++ )
            {
                if (operations[o_i].get_op_descr().get_op_name() == RCRuleOperationBase.op_names[(int)RCRuleOperations.RULE_OP_CALL_MAIL_SEND])
                {
                    return null;
                }
            }

            RCRule new_rule = new RCRule(this);
            // The first temporary rule gets id 30000, so its suffix below is 0; the next one gets
            // 30001 and suffix 1.
            new_rule.rule_id = RCRule.temp_rule_id_next++; //собсно и все, чтобы правило было временным
            new_rule.schedule = null;
            new_rule.use_file_backup = false;

            new_rule.is_temporary_rule = true;
            new_rule.is_on = true;
            new_rule.saved_context = new RCRuleContext(r_context);

            string temp_post_fix = "_ВРЕМ_" + (new_rule.rule_id - RCRule.temp_rule_id_initial).ToString();
            new_rule.rule_name += temp_post_fix;

            // Length is the number of steps from the stop position to the end, never zero here
            // because stop_pos is below the length.
            RCRuleOpBox[]  new_operations = new RCRuleOpBox[new_rule.operations.Length - stop_pos];

            for (int op_i = stop_pos; op_i < new_rule.operations.Length; op_i++)
            {
                new_operations[op_i - stop_pos] = new RCRuleOpBox(new_rule.operations[op_i]);
                // n_pos is set to the original 1-based position (op_i + 1), not the new index, so
                // step numbers match the source rule.
                new_operations[op_i - stop_pos].set_n_pos(op_i + 1);
            }

            new_rule.operations = new_operations;

            return new_rule;
        }


        /// <summary>
        /// Builds the PostgreSQL sequence name for counter pos of rule r_id. The reserved id 999999
        /// with pos 1000 or 1001 has fixed names. Otherwise pos above zero gives
        /// "_seq_counters_ird" + (pos+1) + "_for_rule_" + id; for example (42, 1) gives
        /// "_seq_counters_ird2_for_rule_42" and (999999, 1053) gives
        /// "_seq_counters_ird1054_for_rule_999999". Zero or negative pos gives
        /// "_seq_counters_ird_for_rule_" + id.
        /// </summary>
        public static string get_seq_IRD_name(long r_id, int pos)
        {
            if (r_id == 999999)
            {
                if (pos == 1000)
                {
                    return "_seq_counters_440p_out";
                }

                if (pos == 1001)
                {
                    return "_seq_counters_311p_out";
                }
            }


            if (pos > 0)
            {
                return "_seq_counters_ird" + (pos + 1).ToString() + "_for_rule_" + r_id.ToString();
            }
            return "_seq_counters_ird_for_rule_" + r_id.ToString();
        }

        public RCRuleContext get_saved_context()
        {
            return saved_context;
        }
        /// <summary>
        /// Makes a deep copy: new operation boxes, tag array, schedule and context, while id, name
        /// and guid are kept, so the copy has the same identity. The temp file lists are appended
        /// to rather than replaced, which matters only when this is called on an instance that
        /// already holds entries.
        /// </summary>
        public void copy_from(RCRule other)
        {
            rule_id = other.rule_id;
            rule_name = other.rule_name;
            rule_guid = other.rule_guid;
            r_type = other.r_type;
            priority = other.priority;
            is_on = other.is_on;
            xml_str = other.xml_str;
            use_file_backup = other.use_file_backup;
            is_temporary_rule = other.is_temporary_rule;
            is_single_call_rule = other.is_single_call_rule;


            if (other.operations != null)
            {
                operations = new RCRuleOpBox[other.operations.Length];
                for (int i = 0; i < operations.Length; ++i)
                {
                    operations[i] = new RCRuleOpBox(other.operations[i]);
                }
            }
            else
            {
                operations = null;
            }

            // Reset first so a source without tags leaves this rule with null and never with a
            // stale array.
            tag_ids = null;
            if (other.tag_ids != null)
            {
                tag_ids = new int[other.tag_ids.Length];
                for (int i = 0; i < tag_ids.Length; ++i)
                {
                    tag_ids[i] = other.tag_ids[i];
                }
            }


            if (other.schedule != null)
            {
                schedule = new RCSchedule(other.schedule);
            }
            else
            {
                schedule = null;
            }


            for (int fi = 0; fi < other.full_temp_files_list.Count; fi++)
            {
                full_temp_files_list.Add(other.full_temp_files_list[fi]);
            }

            for (int fi = 0; fi < other.full_temp_files_source_list.Count; fi++)
            {
                full_temp_files_source_list.Add(other.full_temp_files_source_list[fi]);
            }

            // When the source has no context this one is left as it was, which is null for a
            // freshly constructed copy.
            if (other.saved_context != null)
            {
                saved_context = new RCRuleContext(other.saved_context);
            }
        }
        public RCRule(RCRule r1)
        {
            copy_from(r1);
        }

        /// <summary>
        /// Packs the rule without its schedule but with tags, in hash mode, turns the text into
        /// bytes with Encoding.Default and returns the CRC32 as eight uppercase hex digits. Because
        /// rule_guid and use_file_backup are part of the packed text, changing either also changes
        /// the hash.
        /// </summary>
        public string get_hash()
        {
            Encoding rnpack_encoding = Encoding.Default;
            string rnpack_s = pack_to_xml(false, true, true);
            ICSharpCode.SharpZipLib.Checksum.Crc32 rnpack_crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
            rnpack_crc.Update(rnpack_encoding.GetBytes(rnpack_s));
            return rnpack_crc.Value.ToString("X8");
        }

        public void clear_op_list()
        {
            operations = null;
        }

        /// <summary>
        /// Builds a rule from one s_rules row; xml_val is stored as base64 and is decoded before
        /// unpack_from_xml reads the operations, schedule, guid and backup flag. Tags are not read
        /// here but through load_tag_db_info.
        /// </summary>
        public RCRule(NpgsqlDataReader reader)
        {
            rule_id = (int)reader["rule_id"];
            r_type = (EnRuleType)(reader["rule_type"]);
            priority = (int)reader["rule_pr"];
            rule_name = reader["rule_name"] as string;
            xml_str = reader["xml_val"] as string;            
            xml_str = sql_utils.SQLb64ToStr(xml_str);
            is_on = (bool)reader["is_on"];

            unpack_from_xml(xml_str);


        }


        /// <summary>
        /// Reads every row left in the reader and collects its tag_id. A null reader or zero rows
        /// leave tag_ids null rather than an empty array, in line with the field's "null means no
        /// tags" rule.
        /// </summary>
        public void load_tag_db_info(NpgsqlDataReader reader)
        {
            tag_ids = null;

            if (reader == null)
            {
                return;
            }

            List<int> tag_id_list = new List<int>();
            int tag_count = 0;


            while (reader.Read()) 
            {
                int tag_id = (int)reader["tag_id"];
                tag_id_list.Add(tag_id);
                tag_count++;
            }


            if (tag_count > 0)
            {
                tag_ids = new int[tag_count];
                for (int i = 0; i < tag_count; ++i)
                {
                    tag_ids[i] = tag_id_list[i];
                }
            }
        }

        /// <summary>
        /// The caller's list is cleared first, so it holds exactly the rule's tags afterwards, or
        /// nothing when tag_ids is null.
        /// </summary>
        public void load_tags_to_list(List<int> out_list)
        {
            out_list.Clear();

            if (tag_ids != null)
            {
                for (int i = 0; i < tag_ids.Length; ++i)
                {
                    out_list.Add(tag_ids[i]);
                }
            }
        }

        /// <summary>
        /// Parses the first RCRule element and reads its children. Boxes are appended to any
        /// operations already present rather than replacing them, and any element whose name begins
        /// with "RCRuleOpBox" counts as a box. A tag_ids element written by pack_to_xml is not read
        /// back; tags arrive through load_tag_db_info or set_new_tags_from_list.
        /// </summary>
        public void unpack_from_xml(string _xml_str)
        {
            
            // A fresh guid is assigned first so that XML without a rule_guid element still leaves
            // the rule with a new guid.
            rule_guid = Guid.NewGuid().ToString();

            XmlDocument xDoc = new XmlDocument();

            StringReader sr = new StringReader(_xml_str);
            xDoc.Load(sr);

            System.Xml.XmlNode rule_node = xDoc.GetElementsByTagName("RCRule")[0];

            // XmlNodeList's indexer returns null for a missing element, so XML without an RCRule
            // element changes nothing but the guid.
            if (rule_node == null)
            {
                return;
            }

            XmlElement curr_el = null;

            for (int chi = 0; chi < rule_node.ChildNodes.Count; chi++)
            {

                curr_el = rule_node.ChildNodes[chi] as XmlElement;


                if (curr_el.Name.StartsWith("RCRuleOpBox"))
                {
                    string ns = curr_el.OuterXml;

                    if (operations == null)
                    {
                        operations = new RCRuleOpBox[1];
                        operations[0] = new RCRuleOpBox(ns);
                    }
                    else
                    {
                        // The array grows by one per box, keeping document order, so the step
                        // order stored in XML is the order run executes.
                        RCRuleOpBox[] new_ops = new RCRuleOpBox[operations.Length + 1];

                        for (int ch_i = 0; ch_i < operations.Length; ch_i++)
                        {
                            new_ops[ch_i] = operations[ch_i];
                        }
                        new_ops[operations.Length] = new RCRuleOpBox(ns);

                        operations = new_ops;

                    }
                }

                if (curr_el.Name == "RCSchedule")
                {
                    schedule = new RCSchedule(curr_el.OuterXml);
                }

                
                if (curr_el.Name == "rule_guid")
                {
                    rule_guid = curr_el.InnerText.Trim();
                }

                if (curr_el.Name == "use_file_backup")
                {
                    // Only the text "false", in any case, turns backups off; any other text,
                    // including an empty element, turns them on. bool.ToString writes "False",
                    // which this test accepts.
                    if (curr_el.InnerText.Trim().ToLower() == "false")
                    {
                        use_file_backup = false;
                    }
                    else
                    {
                        use_file_backup = true;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the boxes in order, then the schedule if write_shedule is set and one exists,
        /// then use_file_backup and rule_guid, then tags when write_tags is set. hash_mode goes to
        /// every box. get_hash passes (false, true, true); export and saving pass (true, false), so
        /// stored XML carries the schedule but no tags.
        /// </summary>
        public string pack_to_xml(bool write_shedule, bool write_tags, bool hash_mode = false)
        {
            string r_str = "<RCRule>\r\n";
                
            string op_s = "";
            for(int i = 0; i < operations.Length; i++)
            {
                op_s += operations[i].pack_to_xml(hash_mode);
                op_s+="\r\n";
            }

            r_str += op_s;

            if ((write_shedule) && (schedule != null))
            {
                r_str += schedule.pack_to_xml();
            }

            r_str += "\r\n<use_file_backup>";
            r_str += use_file_backup.ToString();
            r_str += "</use_file_backup>";

            r_str += "\r\n<rule_guid>";
            r_str += rule_guid;
            r_str += "</rule_guid>";

            if (write_tags)
            {
                if ( (tag_ids != null) && (tag_ids.Length > 0) )
                {
                    string tag_str = "";

                    for (int i = 0; i < tag_ids.Length; ++i)
                    {
                        if (i > 0)
                        {
                            tag_str += "_";
                        }
                        // Tags are joined with underscores, for example [3, 7, 12] gives "3_7_12";
                        // a null or empty array writes no tag_ids element at all.
                        tag_str += tag_ids[i];
                    }

                    r_str += "\r\n<tag_ids>";
                    r_str += tag_str;
                    r_str += "</tag_ids>";
                }
            }
            
            r_str += "</RCRule>";
            return r_str;
        }


        /// <summary>
        /// Executes the rule max_count times. Each pass starts a new iteration in the shared string
        /// processor and runs the steps in order. The pass stops at the first step whose try_run
        /// returns false, then handles the input files according to the context's last end result.
        /// not_all_in_files_processed is taken from the string processor only after all passes.
        /// </summary>
        public void run(RCWorkContext context, out bool not_all_in_files_processed, bool is_background_mode)
        {
            not_all_in_files_processed = false;

            RCStrProcessor str_proc = new RCStrProcessor(context);

            RCFileRecoverer file_recoverer = new RCFileRecoverer(context.get_f_recvr_cfg(), context);

            // Temporary rules first copy each source file to its matching destination, overwriting
            // it, and hand the destination list to the string processor; the two lists are paired
            // by index, as add_temp_file fills them.
            if (is_temporary_rule)
            {
                for (int fi = 0; fi < full_temp_files_source_list.Count; fi++)
                {
                    File.Copy(full_temp_files_source_list[fi], full_temp_files_list[fi], true);
                }

                str_proc.add_temporary_files(full_temp_files_list);
            }

            for (int iter_i = 0; iter_i < max_count; iter_i++)
            {
                bool break_of_proc = false;

                str_proc.new_iteration();

                for (int op_i = 0; op_i < operations.Length; op_i++)
                {
                    string log_prefix = "Выполняем правило \"";
                    int prefix_op_count = 0;
                    int curr_op_count = op_i + 1;
                    int curr_op_max_count = operations.Length;
                    string temp_files_str = "";
                    // For a rerun, step numbers are shifted by the saved op_num so log lines match
                    // the source rule. Example: op_num 2 with three remaining steps logs the first
                    // step as 3/5.
                    if (is_temporary_rule && (saved_context != null))
                    {
                        temp_files_str = "\r\nСписок повторно обрабатываемых файлов:";
                        prefix_op_count = saved_context.op_num;
                        curr_op_count += prefix_op_count;
                        curr_op_max_count += prefix_op_count;
                        log_prefix = "Повторно выполняем с шага " + curr_op_count.ToString() + " правило \"";

                        for (int tfi = 0; tfi < full_temp_files_list.Count; tfi++)
                        {
                            temp_files_str += "\r\n";
                            temp_files_str += cb_workflow.Cb440311InContext.get_original_fns_full_filename(full_temp_files_list[tfi]);
                        }
                    }

                    REvent op_i_event = new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_SYSTEM, log_prefix + get_name() + "\", шаг №" + (curr_op_count).ToString() + "/" + curr_op_max_count.ToString() + " (" + operations[op_i].text_name + ")",
                        log_prefix + get_name() + "\", шаг №" + curr_op_count.ToString() + "/" + curr_op_max_count.ToString() + " (" + operations[op_i].text_name + ")" +
                        temp_files_str);

                    // The context's position counter is advanced before the step runs, so the step
                    // sees its own position.
                    context.inc_op_pos();

                    // While no step has succeeded, the event is kept as a virtual event in the
                    // context instead of being written at once; after the first success each step
                    // is logged straight away.
                    if (context.get_succ_op_count() == 0)
                    {
                        //логирование после первого успешно выполненного действия
                        context.add_virtual_event(op_i_event);
                    }
                    else
                    {
                        op_i_event.log();
                    }

                    context.set_curr_rule_proc_name(operations[op_i].get_op_descr().get_op_name());

                    // try_run returning false ends this pass; the remaining steps are skipped and
                    // the end-of-pass file handling below still runs.
                    break_of_proc = !operations[op_i].get_op_descr().try_run(context, str_proc, file_recoverer, is_background_mode);

                    if (break_of_proc)
                    {
                        // The "no input arguments" warning is logged only if some step already
                        // succeeded, so a rule that found nothing to do from its first step stays
                        // quiet.
                        if ((context.get_last_rule_end_res() == RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP) && (context.get_succ_op_count() > 0))
                        {
                            string last_rule_msg = "Выполнение правила \"" + get_name() + "\" - прервано";
                            last_rule_msg += " на шаге " + curr_op_count.ToString() + " из " + curr_op_max_count.ToString();
                            last_rule_msg += " так как нет вх.аргументов. ";
                            REvent rule_last_warn_event = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, last_rule_msg, "");
                            rule_last_warn_event.log();
                        }

                        break;
                    }
                }

                // With backups on, input files are removed after a clean end (no new input, or the
                // max count reached). After an error a notification is sent and the files are
                // backed up, with a warning when the backup fails.
                if (get_use_file_backup())
                {
                    if ((context.get_last_rule_end_res() == RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_NO_NEW_OP) ||
                      (context.get_last_rule_end_res() == RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_MAX_COUNT))
                    {
                        file_recoverer.try_remove_input_rule_files();
                    }


                    if (context.get_last_rule_end_res() == RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR)
                    {
                        context.get_f_data().try_send_base_error_notify(context.get_last_rule_end_msg(), false, get_name());


                        if (!file_recoverer.try_backup_input_rule_files())
                        {
                            REvent rule_last_warn_event = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Выполнение правила \"" + get_name() + "\" - прервано по причине возникшей ошибки.", "");
                            rule_last_warn_event.log();
                        }
                    }
                }
                else
                {
                    if (context.get_last_rule_end_res() == RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_WAS_ERROR)
                    {
                        REvent rule_last_warn_event = new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "Выполнение правила \"" + get_name() + "\" - прервано по причине возникшей ошибки.", "");
                        rule_last_warn_event.log();
                    }

                    // Without backups, input files are removed only when the pass finished with
                    // the max-count result and no break, or whenever the rule is temporary.
                    if (((!break_of_proc) && (context.get_last_rule_end_res() == RCWorkContext.ELastRuleEndRes.LAST_RULE_RES_MAX_COUNT))
                        || get_is_temporary())
                    {
                        file_recoverer.try_remove_input_rule_files();
                    }
                }
            }

            not_all_in_files_processed = str_proc.was_not_all_files_processed;

        }

        /// <summary>
        /// Deletes the s_rules row; when the transport module exists, the tr_rules entry named
        /// after this rule id is switched off rather than deleted.
        /// </summary>
        public void del_from_db(PsDb db_conn)
        {
            db_conn.do_command_query("DELETE FROM s_rules WHERE rule_id = " + rule_id.ToString(), true, true);

            if (RCP5UpdaterTr.is_rc_tran_module_exists_for_gui(db_conn))
            {
                string v_pbr_in_name = RCRuleOperationEPVVIn.get_vpbr_in_rule_name(rule_id);
                db_conn.do_command_query("UPDATE tr_rules SET active = false WHERE name =" + sql_utils.StrVal(v_pbr_in_name), true, true);
            }
        }

        /// <summary>
        /// The only check is that at least one operation exists, which means operations is not
        /// null; err_txt stays empty on success.
        /// </summary>
        public bool check_before_save(out string err_txt)
        {
            err_txt = "";
            if (operations == null)
            {
                err_txt = "Правило не должно быть пустым!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates only the priority of the row matching both id and type. The rule index counter
        /// and the in/out state sequence are bumped only when rule_indexes is given, unlike
        /// save_to_db, which bumps the state sequence in every case.
        /// </summary>
        public void save_to_db_pr_only(PsDb db_conn, RCfData_Indexes rule_indexes = null)
        {
            db_conn.do_command_query("UPDATE s_rules SET rule_pr =" + priority.ToString()
                + " WHERE rule_id = " + rule_id.ToString()
                + " AND rule_type = " + ((int)r_type).ToString(), true, true);


            if (rule_indexes != null)
            {
                rule_indexes.inc();
                if (r_type == EnRuleType.RULE_TYPE_IN)
                {
                    db_conn.get_seq_and_incr("s_in_rules_state_seq", true);
                    new REventTraceDisk("s_in_rules_state_seq повышен", true); 
                }
                else if (r_type == EnRuleType.RULE_TYPE_OUT)
                {
                    db_conn.get_seq_and_incr("s_out_rules_state_seq", true);
                    new REventTraceDisk("s_out_rules_state_seq повышен", true); 
                }
            }
        }


        /// <summary>
        /// Reads the element written by export_out; each attribute must be present and parseable,
        /// or Parse throws. The rule_guid attribute is not read, so the guid comes from the decoded
        /// inner XML or is freshly generated.
        /// </summary>
        public RCRule(XmlNode node_in)
        {
            rule_id = Int64.Parse(node_in.Attributes["rule_id"].Value);
            priority = Int32.Parse(node_in.Attributes["priority"].Value);
            rule_name = node_in.Attributes["rule_name"].Value;

            is_on = Boolean.Parse(node_in.Attributes["is_on"].Value);
            r_type = (EnRuleType)(Int32.Parse(node_in.Attributes["r_type"].Value));
            string val_str = node_in.InnerXml;
            xml_str = sql_utils.SQLb64ToStr(val_str);

            unpack_from_xml(xml_str);
        }

        public static string xml_class_name = "RCRule";
        /// <summary>
        /// The element carries the row fields as attributes and, as inner text, the base64 of
        /// pack_to_xml(true, false), which includes the schedule but no tags; the XmlNode
        /// constructor reverses this.
        /// </summary>
        public System.Xml.XmlElement export_out(System.Xml.XmlDocument doc)
        {
            XmlElement root_el = doc.CreateElement(xml_class_name);

            root_el.SetAttribute("rule_id", rule_id.ToString());
            root_el.SetAttribute("priority", priority.ToString());
            root_el.SetAttribute("rule_name", rule_name);
            root_el.SetAttribute("is_on", is_on.ToString());
            root_el.SetAttribute("r_type", ((int)r_type).ToString());

            if (rule_guid != "")
            {
                root_el.SetAttribute("rule_guid", rule_guid);
            }

            string val_str = pack_to_xml(true, false);
            root_el.InnerXml = sql_utils.SQLStrTob64(val_str, true);

            return root_el;
        }


        /// <summary>
        /// For counters i = 0..2 a row in s_rules_indexes with c_id 100 + i marks that the sequence
        /// exists. When the row is missing, the sequence named by get_seq_IRD_name(rule_id, i) is
        /// dropped and recreated from 1, and a row holding today's date is inserted. For rule 42
        /// the three names are "_seq_counters_ird_for_rule_42", "..._ird2_..." and "..._ird3_...".
        /// </summary>
        private void check_and_create_ird_seqs(PsDb db_conn)
        {
            DateTime now_date = System.DateTime.Now;
            now_date = now_date.Date;
            // The date is written in the current culture's short date format.
            String now_date_s = now_date.ToShortDateString();

            for (int i = 0; i < 3; i++)
            {
                string query_s = "SELECT COUNT(*) FROM s_rules_indexes WHERE rule_id = " + this.rule_id.ToString() + " AND c_id=" + (100 + i).ToString();
                Int64 res_i = db_conn.do_scalar_query(query_s, true, true);

                if (res_i == 0)
                {
                    db_conn.do_command_query("DROP SEQUENCE IF EXISTS " + RCRule.get_seq_IRD_name(rule_id, i), true, true);
                    db_conn.do_command_query("CREATE SEQUENCE " + RCRule.get_seq_IRD_name(rule_id, i) +" INCREMENT 1  MINVALUE 1  MAXVALUE 9223372036854775807  START 1  CACHE 1 ", true, true);

                    db_conn.do_command_query("DELETE FROM  s_rules_indexes WHERE rule_id = " + this.rule_id.ToString() + " AND c_id=" + (100 + i).ToString(), true, true); 

                    //вставляем запись со счетчиком
                    string query_s21 = "INSERT INTO s_rules_indexes(rule_id, c_id, val) "
                        + " VALUES (" + this.rule_id.ToString() + "," + (100 + i).ToString() + "," + sql_utils.StrOrNull(now_date_s) + ")";
                    db_conn.do_command_query(query_s21, true, true);
                }
            }

            // The shared counters are then ensured; only 1000 gets a starting minimum, taken from
            // the current config returned by get_current_fns311440_config.
            RCFnsConfig lic_i =  new RCLocalDbConfig(db_conn).get_current_fns311440_config();

            update_seq_from_global(db_conn, 1000, lic_i.min_daily_440p_counter);
            update_seq_from_global(db_conn, 1001);
            update_seq_from_global(db_conn, 1053);

            update_seq_from_global(db_conn, 1054);
            update_seq_from_global(db_conn, 1051);
            update_seq_from_global(db_conn, 1052);
            update_seq_from_global(db_conn, 1060);
            update_seq_from_global(db_conn, 1061);
            update_seq_from_global(db_conn, 1070);
            update_seq_from_global(db_conn, 1071);
            update_seq_from_global(db_conn, 1072);
            update_seq_from_global(db_conn, 1011);
            update_seq_from_global(db_conn, 1012);
            update_seq_from_global(db_conn, 1022);
            update_seq_from_global(db_conn, 1021);

            update_seq_from_global(db_conn, 1080);
            update_seq_from_global(db_conn, 1082);
            update_seq_from_global(db_conn, 1081);

            update_seq_from_global(db_conn, 1090);
        }

        /// <summary>
        /// Ensures shared counter seq_id under the reserved rule id 999999, using the same
        /// row-marker scheme as the per-rule counters. A counter that already has its row is left
        /// untouched, so min_val applies only when the sequence is first created.
        /// </summary>
        static public void update_seq_from_global(PsDb _db_conn, int seq_id, int min_val = 0)
        {
            DateTime now_date = System.DateTime.Now;
            now_date = now_date.Date;
            String now_date_s = now_date.ToShortDateString();

            string query_s = "SELECT COUNT(*) FROM s_rules_indexes WHERE rule_id = " + 999999.ToString() + " AND c_id=" + seq_id.ToString();
            Int64 res_i = _db_conn.do_scalar_query(query_s, true, true);

            if (res_i == 0)
            {

                 string seq_name = get_seq_IRD_name(999999, seq_id);
                _db_conn.do_command_query("DROP SEQUENCE IF EXISTS " + seq_name, true, true);

                _db_conn.do_command_query("CREATE SEQUENCE " + seq_name + " INCREMENT 1  MINVALUE 1  MAXVALUE 9223372036854775807  START 1  CACHE 1 ", true, true);


                _db_conn.do_command_query("DELETE FROM  s_rules_indexes WHERE rule_id = " + 999999.ToString() + " AND c_id=" + seq_id.ToString(), true, true);
                //вставляем запись со счетчиком
                string query_s21 = "INSERT INTO s_rules_indexes(rule_id, c_id, val) "
                    + " VALUES (" + 999999.ToString() + "," + seq_id.ToString() + "," + sql_utils.StrOrNull(now_date_s) + ")";
                _db_conn.do_command_query(query_s21, true, true);

                if (min_val != 0)
                {
                    // PostgreSQL setval with false as the third argument makes the next nextval
                    // return min_val itself rather than min_val + 1.
                    _db_conn.do_command_query("SELECT setval('" + seq_name + "'::regclass," + min_val.ToString() + ", false)", true, true);
                }
            }
        }

        /// <summary>
        /// Always inserts a new s_rules row without checking for an existing id, then ensures the
        /// sequences. Tags are not written and the rule state sequences are not bumped.
        /// </summary>
        public void save_to_db_import(PsDb db_conn)
        {
            xml_str = pack_to_xml(true, false);


            db_conn.do_command_query("INSERT INTO s_rules(rule_id, rule_type, rule_pr, rule_name, xml_val, changed, is_on, tag_id) "
                + " VALUES (" + this.rule_id.ToString() + "," + ((int)r_type).ToString() + "," + priority.ToString() + "," + sql_utils.StrVal(rule_name)
                + "," + sql_utils.SQLStrTob64(xml_str, true) + ",now()," + sql_utils.Bool_ToSql(is_on) + "," + sql_utils.IntOrNull(-1, -1)
                + ")", true, true);



            check_and_create_ird_seqs(db_conn);
        }


        /// <summary>
        /// Updates the row when the id exists and inserts it otherwise, always storing the XML with
        /// the schedule and without tags. Tags are then rewritten as delete-all followed by one
        /// insert per tag. Sequences are ensured, the optional index counter and the in/out state
        /// sequence are bumped, and the transport rule's active flag is set when that module
        /// exists.
        /// </summary>
        public void save_to_db(PsDb db_conn, RCfData_Indexes rule_indexes = null)
        {
            bool rule_exists = false;
            string query1_s = "SELECT COUNT(*) as c1 FROM s_rules WHERE rule_id = " + this.rule_id.ToString();
            Int64 res_i = db_conn.do_scalar_query(query1_s, true, true);

            if (res_i > 0)
            {
                rule_exists = true;
            }


            xml_str = pack_to_xml(true, false);
            if (rule_exists)
            {                
                db_conn.do_command_query("UPDATE s_rules SET rule_pr =" + priority.ToString()
                    + ", rule_name =" + sql_utils.StrVal(rule_name)
                    + ", xml_val =" + sql_utils.SQLStrTob64(xml_str, true) + ", changed = now(), is_on = " + sql_utils.Bool_ToSql(is_on)
                    + ", tag_id = " + sql_utils.IntOrNull(-1, -1)
                    + " WHERE rule_id = " + rule_id.ToString()
                    + " AND rule_type = " + ((int)r_type).ToString(), true, true);
            }
            else
            {
                db_conn.do_command_query("INSERT INTO s_rules(rule_id, rule_type, rule_pr, rule_name, xml_val, changed, is_on, tag_id) "
                    + " VALUES (" + this.rule_id.ToString() + "," + ((int)r_type).ToString() + "," + priority.ToString() + "," + sql_utils.StrVal(rule_name)
                    + "," + sql_utils.SQLStrTob64(xml_str, true) + ",now()," + sql_utils.Bool_ToSql(is_on) + "," + sql_utils.IntOrNull(-1, -1)
                    + ")", true, true);
            }

            // Deleting before inserting makes s_rules_tags match tag_ids exactly, so a null or
            // empty array leaves the rule with no tag rows.
            db_conn.do_command_query("DELETE FROM s_rules_tags WHERE rule_id= " + this.rule_id.ToString(), true, true);

            if (tag_ids != null)
            {
                for (int i = 0; i < tag_ids.Length; ++i)
                {
                    db_conn.do_command_query("INSERT INTO s_rules_tags(rule_id,tag_id) VALUES (" + this.rule_id.ToString() + "," + tag_ids[i].ToString() + ")", true, true);
                }
            }

            check_and_create_ird_seqs(db_conn);

            if (rule_indexes != null)
            {
                rule_indexes.inc();
            }

            if (r_type == EnRuleType.RULE_TYPE_IN)
            {
                db_conn.get_seq_and_incr("s_in_rules_state_seq", true);
                new REventTraceDisk("s_in_rules_state_seq повышен", true); 
            }
            else if (r_type == EnRuleType.RULE_TYPE_OUT)
            {
                db_conn.get_seq_and_incr("s_out_rules_state_seq", true);
                new REventTraceDisk("s_out_rules_state_seq повышен", true); 
            }


            if (RCP5UpdaterTr.is_rc_tran_module_exists_for_gui(db_conn))
            {
                string v_pbr_in_name = RCRuleOperationEPVVIn.get_vpbr_in_rule_name(rule_id);
                // The transport rule is switched off when an existing rule no longer holds
                // the EPVV step; otherwise its flag follows is_on.
                if (rule_exists && !is_epvv_in_compatible())
                {
                    db_conn.do_command_query("UPDATE tr_rules SET active = false WHERE name =" + sql_utils.StrVal(v_pbr_in_name), true, true);
                }
                else if (this.get_is_on())
                {
                    db_conn.do_command_query("UPDATE tr_rules SET active = true WHERE name =" + sql_utils.StrVal(v_pbr_in_name), true, true);

                }
                else
                {
                    db_conn.do_command_query("UPDATE tr_rules SET active = false WHERE name =" + sql_utils.StrVal(v_pbr_in_name), true, true);
                }

                RCP5UpdaterTr.is_db_extension_enabled(db_conn, true);
            }

        }

        public bool get_is_on()
        {
            return is_on;
        }
        public void set_is_on(bool _is_on)
        {
            is_on = _is_on;            
        }
        public string get_name()
        {
            return rule_name;
        }
        public long get_id()
        {
            return rule_id;
        }

        public string get_guid()
        {
            return rule_guid;
        }

        public void set_new_id(long _id)
        {
            rule_id = _id;
            //guid сбрасывается потому, что при копировании в другом руле версии не было возможности сохранить нормально guid правила и хранилища одновременно
            rule_guid = Guid.NewGuid().ToString();
        }

        public void set_rule_pr(int _pr)
        {
            priority = _pr;
        }

        /// <summary>
        /// True only when there is at least one operation and every one supports background mode;
        /// an empty array returns false through has_ops.
        /// </summary>
        public bool need_background_mode()
        {
            bool has_ops = false;
            for (int op_i = 0; op_i < operations.Length; op_i++)
            {
                if (!operations[op_i].get_op_descr().is_background_mode_supported())
                {
                    return false;
                }

                has_ops = true;
            }

            return has_ops;
        }

        public RCSchedule get_schedule()
        {
            if (schedule == null)
            {
                return null;
            }
            return new RCSchedule(schedule); //для того, чтобы ни в коем случае не получить изменений извне

        }
        /// <summary>
        /// Stores the object passed in, not a copy, so later changes by the caller show up in the
        /// rule.
        /// </summary>
        public void set_schedule(RCSchedule _sch)
        {
            schedule = _sch;
        }

        /// <summary>
        /// Temporary rules never back up files, whatever use_file_backup holds.
        /// </summary>
        public bool get_use_file_backup()
        { 
            if(this.is_temporary_rule)
            {
                return false;
            }
            return use_file_backup;
        }

        public bool get_is_single_call()
        {
            return this.is_single_call_rule;
        }

        public bool get_is_temporary()
        {
            return is_temporary_rule;
        }

        public void set_use_file_backup(bool _n_v)
        {
            use_file_backup = _n_v;
        }

        public int get_rule_pr()
        {
            return priority;
        }

        public EnRuleType get_rule_type()
        {
            return r_type;
        }


        public void set_name(string _n)
        {
            rule_name = _n;
        }


        /// <summary>
        /// An empty list gives an empty array rather than null; pack_to_xml and save_to_db both
        /// treat that the same as no tags.
        /// </summary>
        public void set_new_tags_from_list(List<int> n_tags)
        {
            tag_ids = new int[n_tags.Count];

            for (int i = 0; i < n_tags.Count; ++i)
            {
                tag_ids[i] = n_tags[i];
            }
        }

        /// <summary>
        /// Stores a copy of the box at pos, which must be a valid index; its n_pos is kept as it
        /// comes from oper.
        /// </summary>
        public void update_op(RCRuleOpBox oper, int pos)
        {
             operations[pos] = new RCRuleOpBox(oper);
        }

        /// <summary>
        /// Removes the step at pos and shifts the later steps down, decrementing their n_pos.
        /// Example: removing index 1 from four steps moves steps 2 and 3 to indices 1 and 2.
        /// Removing the only step leaves operations null, so check_before_save then rejects the
        /// rule.
        /// </summary>
        public void remove_op_by_num(int pos)
        {
            if ((operations != null) && (pos < operations.Length))
            {
                if (operations.Length > 1)
                {
                    RCRuleOpBox[] n_ops = new RCRuleOpBox[operations.Length - 1];

                    for (int n_i = 0; n_i < pos; n_i++)
                    {
                        n_ops[n_i] = operations[n_i];
                    }

                    for (int b_i = pos; b_i < operations.Length - 1; b_i++)
                    {
                        n_ops[b_i] = operations[b_i + 1];
                        n_ops[b_i].dec_n_pos();
                    }
                    operations = n_ops;
                }
                else
                {
                    operations = null;
                }
            }
        }

        /// <summary>
        /// Appends when ind_after is -1 or at least the current length; otherwise it inserts right
        /// after index ind_after, so [A, B, C] with ind_after 0 becomes [A, new, B, C]. All steps
        /// are then renumbered 1..n. On an empty rule the box becomes the only step and keeps the
        /// n_pos it arrived with.
        /// </summary>
        public void add_op_back(RCRuleOpBox new_oper, int ind_after = -1) //-1 в конец
        {
            if (operations != null)
            {
                RCRuleOpBox[] n_ops = new RCRuleOpBox[operations.Length + 1];

                if (ind_after >= operations.Length)
                {
                    ind_after = -1;
                }

                if (ind_after == -1)
                {
                    for (int n_i = 0; n_i < operations.Length; n_i++)
                    {
                        n_ops[n_i] = operations[n_i];
                    }
                    n_ops[operations.Length] = new_oper;
                }
                else
                {
                    for (int n_i = 0; n_i <= ind_after; n_i++)
                    {
                        n_ops[n_i] = operations[n_i];
                    }
                    n_ops[ind_after + 1] = new_oper;

                    for (int n_i = ind_after + 2; n_i < n_ops.Length; n_i++)
                    {
                        n_ops[n_i] = operations[n_i - 1];
                    }
                }


                operations = n_ops;

                for (int n_i = 0; n_i < operations.Length; ++n_i)
                {
                    operations[n_i].set_n_pos(n_i + 1);
                }
            }
            else
            {
                operations = new RCRuleOpBox[1];
                operations[0] = new_oper;
            }
        }


        /// <summary>
        /// Checks that every step after op_num takes its file input from within the steps a rerun
        /// from op_num would still run. The first input parameter's text, when it is a filled file
        /// argument, is turned into a count of steps back by check_input_prev_numb. -1 rejects the
        /// rerun, as does a count pointing before op_num. Example: with op_num 2, step index 4 with
        /// count 1 points to 3 and passes, while count 3 points to 1 and fails.
        /// </summary>
        public bool is_reenterable_from(int op_num)
        {
            for (int op_i = op_num + 1; op_i < operations.Length; op_i++)
            {
                RCRuleOperationBase op_b = operations[op_i].get_op_descr();

                string in_file_str = "";

                if ((op_b.get_input_arg_count() > 0) &&
                    (op_b.get_input_param_descr_at(0).arg_type == RCOpArgType.OP_ARG_TYPE_FILE) &&
                    (op_b.get_input_param_descr_at(0).get_filled_text() != ""))
                {
                    in_file_str = op_b.get_input_param_descr_at(0).get_filled_text();
                }
                    

                int  num_in_str = RCStrProcessor.check_input_prev_numb(in_file_str);

                if (num_in_str == -1)
                {
                    return false;
                }

                if (op_i - num_in_str < op_num)
                {
                    return false;
                }
            }


            return true;
        }

        public int get_op_count()
        {
            if (operations != null)
            {
                return operations.Length;
            }

            return 0;
        }

        /// <summary>
        /// The two lists are kept parallel: index i of the source list is copied to index i of the
        /// destination list when a temporary rule runs.
        /// </summary>
        public void add_temp_file(string source_fpath, string dest_path)
        {
            full_temp_files_list.Add(dest_path);
            full_temp_files_source_list.Add(source_fpath);
        }

        public void set_single_call()
        {
            is_single_call_rule = true;
        }


        /// <summary>
        /// True when any step is the RULE_OP_ACCEPT_EPVV_IN_2016_VPBR operation; save_to_db uses
        /// this to decide whether the matching transport rule stays active.
        /// </summary>
        public bool is_epvv_in_compatible()
        {
            if (operations == null)
            {
                return false;
            }

            for (int op_n = 0; op_n < operations.Length; op_n++)
            {
                if (operations[op_n].get_op_descr().get_op_name() == RCRuleOperationBase.op_names[(int)RCRuleOperations.RULE_OP_ACCEPT_EPVV_IN_2016_VPBR])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hands out the internal array itself, not a copy, so changes to its boxes change the
        /// rule; with no operations ops is null and the count is 0.
        /// </summary>
        public int get_op_list(out RCRuleOpBox[] ops)
        {
            ops = null;

            if (operations != null)
            {
                ops = operations;

                return ops.Length;
            }

            return 0;
        }
    }
}
