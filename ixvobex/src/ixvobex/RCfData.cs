/*
 * Caches the whole collector configuration in memory after reading it from PostgreSQL tables:
 * inbound and outbound rules with their tags, Werba, Signa and crypto configurations with their
 * contacts, form tags, PIFs, and old- and new-format notifications. Database work is bracketed by
 * begin_db_work and end_db_work. These take a static lock shared by every instance and set
 * is_db_blocked_now, which try_full_reload requires and the save and delete methods check.
 * try_full_reload compares fresh state indexes read from the database with the stored ones,
 * reloads only the sections that grew, and records the sections to redraw in last_changes.
 * Mutating methods change the in-memory arrays and the tables together, then bump a state sequence
 * or local index. Lookups scan the arrays linearly: some return copies made by create_by_copy,
 * others return the live cached objects.
 */
using System;
using System.Collections.Generic;
using cb_workflow;
using epvv_workflow;
using Npgsql;

namespace ixvobex
{
    public class RCfData
    {
        /// <summary>
        /// Set to true only at the end of a try_full_reload that threw nothing, and never reset
        /// here; not_loaded reports the inverse. Volatile so a read on another thread sees the
        /// latest write.
        /// </summary>
        protected volatile Boolean is_loaded = false; //загружены ли данные
        /// <summary>
        /// Assigned by begin_db_work and cleared by end_db_work; outside that window it is null,
        /// and DB-touching methods bail out or throw.
        /// </summary>
        protected PsDb db_conn = null; //с какой БД идёт работа
        /// <summary>
        /// True only between begin_db_work and end_db_work. try_full_reload throws when it is
        /// false, while the save and delete methods quietly return or report failure.
        /// </summary>
        protected volatile bool is_db_blocked_now = false; //используется ли сейчас соединение с БД (для нескольких потоков выполнения)

        /// <summary>
        /// Filled in rule_pr order by try_full_reload, then changed in place by add_new_rule
        /// (append), move_rule_pr (swap) and delete_rule_by_name (shrink).
        /// </summary>
        protected RCRule[] rules_in_list; //текущие input правила
        protected RCRule[] rules_out_list; //текущие output правила
        /// <summary>
        /// All contact and configuration arrays below are rebuilt together in one reload section,
        /// each filtered by the skzi_type of its configuration row.
        /// </summary>
        protected RCWerbaContact[] w_contacts; //текущие Werba контакты
        protected RCWerbaConf[] w_confs; //текущие конфигурации Werba контактов
        protected RCSignaContact[] s_contacts; //текущие Signa контакты старого типа
        protected RCSignaConf[] s_confs; //текущие конфигурации Signa контактов старого типа
        protected RCCryptoContact[] crypto_contacts; //текущие crypto контакты
        /// <summary>
        /// A single object rather than an array: only the first s_wconfs row of the crypto skzi
        /// type is used, and it is null when there is none.
        /// </summary>
        protected RCCryptoConf crypto_conf; //текущие конфигурации crypto контактов
        protected RCTagCollection forms; //формы
        protected RCPifCollection pifs; //ПИФы

        /// <summary>
        /// Snapshot of the inbound rule state. null means "not yet loaded", which makes
        /// try_full_reload take its first-load path for that section.
        /// </summary>
        protected RCfData_Indexes indexes_in_rules = null; //входных правил
        protected RCfData_Indexes indexes_out_rules = null; //исходящих правил
        /// <summary>
        /// One index guards the Werba, Signa and crypto sections at once, so a change to any of
        /// them reloads all six arrays.
        /// </summary>
        protected RCfData_Indexes indexes_werba = null; //кол-во конфигураций и обьектов werba

        protected RCfData_Indexes indexes_forms = null; //кол-во форм

        /// <summary>
        /// Last seen value of s_notifications_state_seq; 0 is treated as "never loaded", which
        /// forces the notifications reload.
        /// </summary>
        protected UInt64 indexes_notes = 0; //уведомлений

        protected System.Collections.Generic.List<RCNotify> notifications = new List<RCNotify>(); //уведомления
        protected System.Collections.Generic.List<RCWeNotify> notifications_we = new List<RCWeNotify>(); //уведомления
        /// <summary>
        /// SMTP settings captured the last time notifications were reloaded;
        /// try_send_base_error_notify uses this snapshot, not the current database value.
        /// </summary>
        private RCSmtpNoterConfig notifications_last_smtp_conf = new RCSmtpNoterConfig();//SmtpConfig на момент начала работы

        /// <summary>
        /// Recorded by end_db_work from the connection's primary state index just before the
        /// connection is dropped.
        /// </summary>
        protected UInt64 last_db_state = 0; //последнее было состояние БД

        /// <summary>
        /// null until a reload finds a changed rule, contact, configuration or form section; a
        /// notifications-only change leaves it null.
        /// </summary>
        protected System.Collections.Generic.List<EnIntRedrawSection> last_changes; //после загрузки данных - есть ли что-то новое?
        public RCfData()
        {
        }

        public Boolean not_loaded()
        {
            return !is_loaded;
        }

        /// <summary>
        /// Hands the checker the current array references themselves, so the checker sees whatever
        /// arrays exist at this moment, and later reloads replace the fields with new arrays.
        /// </summary>
        public RCfDataChecker create_checker()
        {
            return new RCfDataChecker(rules_in_list, rules_out_list, w_contacts, w_confs, s_contacts, s_confs);
        }
        public void export_out( System.Xml.XmlDocument x)
        {
            // Appends the sections under the existing document root, so the caller must create the
            // root element first; every array must already be loaded, or the loops fail on null.
            System.Xml.XmlElement CfData = x.DocumentElement;
            // Each section element is appended even when its collection is empty, giving an empty
            // element; the order here fixes the element order in the output.
            System.Xml.XmlElement tmp = x.CreateElement("InRules");
            System.Xml.XmlElement tmp1=null;
            for (int i = 0; i < rules_in_list.Length; i++)
            { 
                tmp1=rules_in_list[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("OutRules");
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                tmp1 = rules_out_list[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("Notifications");
            for (int i = 0; i < notifications.Count; i++)
            {
                tmp1 = notifications[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("WeNotifications");
            for (int i = 0; i < notifications_we.Count; i++)
            {
                tmp1 = notifications_we[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("FormTags");
            // Forms are walked by position through the collection's own count and indexer rather
            // than by a raw array.
            for (int i = 0; i < forms.get_count(); i++)
            {
                tmp1 = forms.get_tag_by_num(i).export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("WerbaContacts");
            for (int i = 0; i < w_contacts.Length; i++)
            {
                tmp1 = w_contacts[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("SignaContacts");
            for (int i = 0; i < s_contacts.Length; i++)
            {
                tmp1 = s_contacts[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("CryptoContacts");
            for (int i = 0; i < crypto_contacts.Length; i++)
            {
                tmp1 = crypto_contacts[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("WerbaConfs");
            for (int i = 0; i < w_confs.Length; i++)
            {
                tmp1 = w_confs[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            tmp = x.CreateElement("SignaConfs");
            for (int i = 0; i < s_confs.Length; i++)
            {
                tmp1 = s_confs[i].export_out(x);
                tmp.AppendChild(tmp1);
            }
            CfData.AppendChild(tmp);

            // The crypto section is the only optional one: with no crypto configuration loaded, no
            // CryptoConfs element is written at all.
            if (crypto_conf != null)
            {
                tmp = x.CreateElement("CryptoConfs");
                tmp.AppendChild(crypto_conf.export_out(x));
                CfData.AppendChild(tmp);
            }

        }
        
        public System.Collections.Generic.List<EnIntRedrawSection> get_last_changes()
        {
            // Returns a fresh list holding the same enum values, so a caller cannot alter
            // last_changes; null means the last reload found nothing to redraw in these sections.
            if (last_changes!=null)
            {
                List<EnIntRedrawSection> l1 = new List<EnIntRedrawSection>();
                for (int i = 0; i < last_changes.Count; i++)
                {
                    l1.Add(last_changes[i]);
                }
                return l1;
            }else{
                return null;
            }
        }

        /// <summary>
        /// попытка обновить общую конфигурацию
        /// reload_always - для принудительного обновления
        /// reload_smev_req_dispatch - обновить сведения о СМЭВ-запросах
        /// </summary>
        public bool try_full_reload(bool reload_always, bool reload_smev_req_dispatch =false)
        {
            // The DB lock check just below means begin_db_work must have been called first;
            // otherwise a RexBaseException is thrown before anything is read.
            bool flag_ok = false;

            //сначала проверяем можем ли мы что-то обновить
            if (db_conn == null || (!is_db_blocked_now) )
                throw new RexBaseException("RCfData:попытка обновления без блокироки БД!", true, false);

            //подгружать ли формы? Подгружать ли входящие правила? Подгружать ли исхлодящие правила
            //признак скорректирован на случай postgreSQL, когда начало секвенции будет не 1, а 0
            Boolean do_reload_indexes_i = true;
            // Every flag starts true, so any section whose stored index is null is loaded. A flag
            // is cleared only when a stored index exists and the freshly read one is not greater.
            Boolean do_reload_indexes_o = true;
            Boolean do_reload_indexes_w = true;
            Boolean do_reload_indexes_f = true;
            Boolean do_reload_indexes_n = true;

            // Cleared up front so that a call finding no changes leaves last_changes null instead
            // of the previous call's list.
            last_changes = null;

            if (reload_always)
            {
                // Forgetting every stored index makes each check below take its first-load branch,
                // so all sections are reloaded regardless of database state.
                indexes_in_rules = null;
                indexes_out_rules = null;
                indexes_werba = null;
                indexes_forms = null;
                indexes_notes = 0;
            }         

            //----------  проверка конфигурации форм
            //      s_tags, s_pif_tags 
            if (indexes_forms!=null )
            {
                // A fresh forms index is read and compared with the stored one. It replaces the
                // stored one right away when greater, before the forms are actually reloaded.
                RCfData_Indexes new_rfwi = new RCfData_Indexes(RCfData_Indexes.EnfDataIndexType.FDATA_INDEX_FORMS);
                new_rfwi.reload(db_conn);
                if (new_rfwi.is_greater(indexes_forms))
                {
                    do_reload_indexes_f = true;
                    indexes_forms = new_rfwi;
                }
                else
                    do_reload_indexes_f = false;
            }else{
                // First load or forced reload: the index is stored straight away and
                // do_reload_indexes_f stays true.
                indexes_forms = new RCfData_Indexes(RCfData_Indexes.EnfDataIndexType.FDATA_INDEX_FORMS);
                indexes_forms.reload(db_conn);
            }

            //----------  проверка конфигурации контактов
            //     - s_wconfs, s_wcontacts
            if (indexes_werba != null)
            {
                // The index built with RULE_TYPE_NONE and true is the one tracking the contact and
                // configuration section; as with forms, it is stored immediately when greater.
                RCfData_Indexes new_rfwi = new RCfData_Indexes(EnRuleType.RULE_TYPE_NONE, true);
                new_rfwi.reload(db_conn);
                if (new_rfwi.is_greater(indexes_werba))
                {
                    do_reload_indexes_w = true;
                    indexes_werba = new_rfwi;
                }
                else
                    do_reload_indexes_w = false;
            }
            else
            {
                indexes_werba = new RCfData_Indexes(EnRuleType.RULE_TYPE_NONE, true);
                indexes_werba.reload(db_conn);
            }

            //проверка конфигурации - входящие правила
            RCfData_Indexes new_in_rules = null;
            if (indexes_in_rules != null)
            {
                // For rules, a greater index is only parked in new_in_rules and committed after
                // the rules have loaded. If the load throws, the old index stays and the next call
                // retries.
                RCfData_Indexes new_rfi = new RCfData_Indexes(EnRuleType.RULE_TYPE_IN);
                new_rfi.reload(db_conn);
                if (new_rfi.is_greater(indexes_in_rules))
                {
                    new_in_rules = new_rfi;
                }
                else
                    do_reload_indexes_i = false;
            }else{
                indexes_in_rules = new RCfData_Indexes(EnRuleType.RULE_TYPE_IN);
                indexes_in_rules.reload(db_conn);
            }
             
            //проверка конфигурации - исходящие правила
            RCfData_Indexes new_out_rules = null;
            if (indexes_out_rules != null)
            {
                RCfData_Indexes new_rfi = new RCfData_Indexes(EnRuleType.RULE_TYPE_OUT);
                new_rfi.reload(db_conn);
                if (new_rfi.is_greater(indexes_out_rules))
                {
                    new_out_rules = new_rfi;
                }
                else
                    do_reload_indexes_o = false;
            }else{
                indexes_out_rules = new RCfData_Indexes(EnRuleType.RULE_TYPE_OUT);
                indexes_out_rules.reload(db_conn);
            }
            
            //проверка конфигурации 
            if (indexes_notes != 0)
            {
                // Notifications use their sequence value directly instead of an index object.
                // Example: stored 5 and the sequence reads 5, so no reload; the sequence reads 7,
                // so stored becomes 7 and notifications reload.
                UInt64 n_indx = (UInt64)db_conn.get_seq_val("s_notifications_state_seq", true);
                if (n_indx <= indexes_notes)
                    do_reload_indexes_n = false;
                else
                    indexes_notes = n_indx;
            }
            else
            {                
                // First pass, or after reload_always zeroed it: the sequence value is taken as the
                // baseline and do_reload_indexes_n stays true.
                indexes_notes = (UInt64)db_conn.get_seq_val("s_notifications_state_seq", true);
            }

            // Builds the redraw list only for rule, contact or form changes. Example: only forms
            // changed gives [FORMS, ALL]; a first load gives [ALL, RULES_IN, RULES_OUT, FORMS,
            // ALL], so ALL can appear twice.
            if (do_reload_indexes_i || do_reload_indexes_o || do_reload_indexes_w || do_reload_indexes_f)//если что - то поменялось
            {
                last_changes = new List<EnIntRedrawSection>();
                if (do_reload_indexes_w || reload_always) last_changes.Add(EnIntRedrawSection.INT_REDRAW_ALL);
                if (do_reload_indexes_i) last_changes.Add(EnIntRedrawSection.INT_REDRAW_RULES_IN);
                if (do_reload_indexes_o) last_changes.Add(EnIntRedrawSection.INT_REDRAW_RULES_OUT);
                if (do_reload_indexes_f)
                {
                    last_changes.Add(EnIntRedrawSection.INT_REDRAW_FORMS);
                    last_changes.Add(EnIntRedrawSection.INT_REDRAW_ALL);
                }
            }

            // The array is sized by the COUNT query and then filled by a second query in rule_pr
            // order; both queries must see the same set of inbound rows for the indexes to line
            // up.
            if (do_reload_indexes_i)
            {
                //перезагрузка входящих правил
                Int64 count = (Int64)db_conn.do_scalar_query("SELECT COUNT(*) FROM s_rules WHERE rule_type = " + ((int)EnRuleType.RULE_TYPE_IN).ToString(),  true,  true);
                
                rules_in_list = new RCRule[count];
                NpgsqlDataReader dr2 = null;
                
                db_conn.do_exec_query("SELECT * FROM s_rules WHERE rule_type = " + ((int)EnRuleType.RULE_TYPE_IN).ToString() + " ORDER BY rule_pr", out dr2,  true,  true);
                int i3 = 0;
                while (dr2.Read())
                {
                    rules_in_list[i3] = new RCRule((dr2));
                    i3++;
                }
                dr2.Close();
                i3 = 0;
                // A second pass issues one tag query per rule, by rule id. The reader for the
                // rules has to be closed first, since the same dr2 variable is reused for each
                // query.
                for (i3 = 0; i3 < rules_in_list.Length; i3++)
                {
                    db_conn.do_exec_query("SELECT * FROM s_rules_tags WHERE rule_id = " + rules_in_list[i3].get_id() + " ORDER BY tag_id", out dr2,  true,  true);
                    rules_in_list[i3].load_tag_db_info(dr2);
                    dr2.Close();
                }
                // Commits the inbound index only now that rules and their tags have loaded; on the
                // first-load path new_in_rules is null and the index was already stored.
                if (new_in_rules != null) indexes_in_rules = new_in_rules;
            }

            if (do_reload_indexes_o)
            {

                //перезагрузка исходящих правил
                Int64 count = (Int64)db_conn.do_scalar_query("SELECT COUNT(*) FROM s_rules WHERE rule_type = " + ((int)EnRuleType.RULE_TYPE_OUT).ToString(),  true,  true);
                rules_out_list = new RCRule[count];
                NpgsqlDataReader dr2 = null;
                db_conn.do_exec_query("SELECT * FROM s_rules WHERE rule_type = " + ((int)EnRuleType.RULE_TYPE_OUT).ToString() + " ORDER BY rule_pr", out dr2,  true,  true);
                int i3 = 0;
                while (dr2.Read())
                {
                    rules_out_list[i3] = new RCRule((dr2));
                    i3++;
                }
                dr2.Close();
                i3 = 0;
                for (i3 = 0; i3 < rules_out_list.Length; i3++)
                {
                    // Outbound rule tags are joined to s_tags and ordered by okud rather than
                    // tag_id; LEFT JOIN keeps a link row even when its tag is missing, with a null
                    // okud.
                    db_conn.do_exec_query("SELECT s_rules_tags.tag_id as tag_id, s_tags.okud FROM s_rules_tags LEFT JOIN s_tags "
                                        + " ON s_rules_tags.tag_id = s_tags.tag_id WHERE rule_id = "
                                        + rules_out_list[i3].get_id() + " ORDER BY s_tags.okud", out dr2,  true,  true);
                    rules_out_list[i3].load_tag_db_info(dr2);
                    dr2.Close();
                }
                if (new_out_rules != null) indexes_out_rules = new_out_rules;
            }
            
            // Any rule reload raises the static was_rules_loaded flag on RCP5UpdaterTr; the SMEV
            // request dispatcher is cleared only when the caller asked for it.
            if (do_reload_indexes_i || do_reload_indexes_o)
            {
                RCP5UpdaterTr.was_rules_loaded = true; //была загрузка правил - нужно будет очистить кэш в трекере
                if (reload_smev_req_dispatch) RCSmevInReqDispatcher.clear_all();//была загрузка правил - обновить сведения о СМЭВ-запросах
            }
            
            // Reloads the six contact and configuration collections in order. Configurations must
            // come before their contacts because each contact constructor is handed the
            // already-built configuration array or object.
            if (do_reload_indexes_w)
            {

                NpgsqlDataReader dr2 = null;
                //s_wconfs константа не используется паралельно - одиночная блокировка
                Int64 count1 = (Int64)db_conn.do_scalar_query("SELECT COUNT(*) FROM s_wconfs WHERE skzi_type=" + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_WERBA).ToString(),  true,  true);
                w_confs = new RCWerbaConf[count1];
                db_conn.do_exec_query("SELECT * FROM s_wconfs WHERE skzi_type=" + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_WERBA).ToString() + " ORDER BY wconf_id", out dr2,  true,  true);
                int i1 = 0;
                while (dr2.Read())
                {
                    w_confs[i1] = new RCWerbaConf((dr2));
                    i1++;
                }
                dr2.Close();

                //s_wcontacts константа не используется паралельно - одиночная блокировка
                count1 = (Int64)db_conn.do_scalar_query("SELECT COUNT(*) FROM s_wcontacts WHERE wconf_id IN (SELECT wconf_id FROM s_wconfs WHERE skzi_type = " + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_WERBA).ToString() + ")",  true,  true);
                w_contacts = new RCWerbaContact[count1];
                i1 = 0;
                db_conn.do_exec_query("SELECT * FROM s_wcontacts WHERE wconf_id IN (SELECT wconf_id FROM s_wconfs WHERE skzi_type = " + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_WERBA).ToString() + ") ORDER BY wcontact_id, wconf_id", out dr2,  true,  true);
                while (dr2.Read())
                {
                    // The contact receives the full Werba configuration array, which is why
                    // w_confs is rebuilt just above.
                    w_contacts[i1] = new RCWerbaContact(dr2, w_confs);
                    i1++;
                }
                dr2.Close();

                //s_wconfs константа не используется паралельно - одиночная блокировка
                count1 = (Int64)db_conn.do_scalar_query("SELECT COUNT(*) FROM s_wconfs WHERE skzi_type=" + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_SIGNA).ToString(),  true,  true);
                s_confs = new RCSignaConf[count1];
                db_conn.do_exec_query("SELECT * FROM s_wconfs WHERE skzi_type=" + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_SIGNA).ToString() + " ORDER BY wconf_id", out dr2,  true,  true);
                i1 = 0;
                while (dr2.Read())
                {
                    s_confs[i1++] = new RCSignaConf((dr2));
                }
                dr2.Close();

                //s_wcontacts константа не используется паралельно - одиночная блокировка
                count1 = (Int64)db_conn.do_scalar_query("SELECT COUNT(*) FROM s_wcontacts WHERE wconf_id IN (SELECT wconf_id FROM s_wconfs WHERE skzi_type = " + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_SIGNA).ToString() + ")",  true,  true);
                s_contacts = new RCSignaContact[count1];
                i1 = 0;
                db_conn.do_exec_query("SELECT * FROM s_wcontacts WHERE wconf_id IN (SELECT wconf_id FROM s_wconfs WHERE skzi_type = " + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_SIGNA).ToString() + ") ORDER BY wcontact_id, wconf_id", out dr2,  true,  true);
                while (dr2.Read())
                {
                    s_contacts[i1++] = new RCSignaContact((dr2), s_confs);
                }
                dr2.Close();

                //s_wconfs константа не используется паралельно - одиночная блокировка
                db_conn.do_exec_query("SELECT * FROM s_wconfs WHERE skzi_type=" + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_CPRO).ToString() + " ORDER BY wconf_id", out dr2,  true,  true);
                
                // Only the first crypto configuration row, by wconf_id, is used; any further rows
                // are ignored, and none leaves crypto_conf null.
                if (dr2.Read())                
                {
                    crypto_conf = new RCCryptoConf((dr2));                        
                }
                else
                {
                    crypto_conf = null;
                }
                dr2.Close();

                //s_wcontacts константа не используется паралельно - одиночная блокировка
                count1 = (Int64)db_conn.do_scalar_query("SELECT COUNT(*) FROM s_wcontacts WHERE wconf_id IN (SELECT wconf_id FROM s_wconfs WHERE skzi_type = " + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_CPRO).ToString() + ")", true, true);
                crypto_contacts = new RCCryptoContact[count1];
                // With no crypto contacts the array is empty and the query is skipped; contacts
                // are otherwise built against crypto_conf, which may be null.
                if (count1 > 0)
                {
                    i1 = 0;
                    db_conn.do_exec_query("SELECT * FROM s_wcontacts WHERE wconf_id IN (SELECT wconf_id FROM s_wconfs WHERE skzi_type = " + ((Int32)EN_SKZI_TYPE.SKZI_TYPE_CPRO).ToString() + ") ORDER BY wcontact_id, wconf_id", out dr2,  true,  true);
                    while (dr2.Read())
                    {
                        crypto_contacts[i1++] = new RCCryptoContact((dr2), crypto_conf);
                    }
                    dr2.Close();
                }
            }
            
            if (do_reload_indexes_f)
            {
                NpgsqlDataReader dr2 = null;
                //s_tags и s_pif_tags константа не используется паралельно - одиночная блокировка
                db_conn.do_exec_query("SELECT * FROM s_tags ORDER BY okud", out dr2,  true,  true);
                int i1 = 0;
                List<RCFormTag> l_tl = new List<RCFormTag>();
                while (dr2.Read())
                {
                    RCFormTag new_tag = new RCFormTag((dr2));
                    l_tl.Add(new_tag);
                    i1++;
                }
                dr2.Close();

                // The existing RCTagCollection is cleared and refilled in place, so a reference
                // handed out earlier by get_form_tags without full_copy keeps seeing the new
                // content.
                if (forms == null)
                    forms = new RCTagCollection();
                else
                    forms.clear();

                // i1 counts the form rows read; with none, set_tags is not called and the
                // collection stays cleared.
                if (i1 > 0)
                {
                    RCFormTag[] f_tl = new RCFormTag[l_tl.Count];
                    for (int ti = 0; ti < l_tl.Count; ti++)
                        f_tl[ti] = l_tl[ti];
                    forms.set_tags(f_tl);                    
                }
                dr2 = null;
                db_conn.do_exec_query("SELECT * FROM s_pif_tags ORDER BY pif_code", out dr2,  true,  true);
                List<RCPifTag> l_pl = new List<RCPifTag>();
                while (dr2.Read())
                {
                    RCPifTag new_tag = new RCPifTag((dr2));                    
                    l_pl.Add(new_tag);
                    i1++;
                }
                dr2.Close();

                // pifs is likewise reused when it exists, and set_from_list runs even with an
                // empty list.
                if (pifs == null)
                    pifs = new RCPifCollection();
                pifs.set_from_list(l_pl);
            }
            
            if (do_reload_indexes_n)
            {
                NpgsqlDataReader dr2 = null;

                //s_notifications константа не используется паралельно - одиночная блокировка
                db_conn.do_exec_query("SELECT * FROM s_notifications ORDER BY not_id", out dr2, true, true);
                // The old-format list is emptied and refilled in not_id order; the SMTP snapshot
                // is refreshed in the same step.
                notifications.Clear();
                while (dr2.Read())
                {
                    RCNotify tag_n = RCNotify.create_from_db(dr2);
                    notifications.Add(tag_n);
                }
                dr2.Close();
                notifications_last_smtp_conf = new RCLocalDbConfig(db_conn).get_current_smtp_noter_config();
                // All (not_id, tag_id) link rows are collected into one list and the whole list is
                // handed to every notification's add_tag_info; the reader is closed only after
                // that loop.
                db_conn.do_exec_query("SELECT not_id, tag_id FROM s_notifications_tags ORDER BY not_id, tag_id ", out dr2, true, true);
                List<KeyValuePair<Int32, Int32>> m2m_list = new List<KeyValuePair<int, int>>();
                while (dr2.Read())
                {
                    int not_id = (int)dr2["not_id"];
                    int tag_id = (int)dr2["tag_id"];
                    m2m_list.Add(new KeyValuePair<int, int>(not_id, tag_id));
                }
                
                for (int i = 0; i < notifications.Count; i++)
                {
                    notifications[i].add_tag_info(m2m_list);
                }
                dr2.Close();
                dr2 = null;
                //------ "Новый" формат уведомлений
                db_conn.do_exec_query("SELECT * FROM s_we_notifications ORDER BY not_id", out dr2, true, true);
                notifications_we.Clear();
                while (dr2.Read())
                {
                    RCWeNotify tag_n = RCWeNotify.create_from_db(dr2);
                    if (tag_n != null)
                        notifications_we.Add(tag_n);
                    else
                        new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, "RcWeNotify - загрузка обьекта выдала null", "").log();


                }
                dr2.Close();
            }
            
            //инициализация связи многие-ко-многим
            NpgsqlDataReader dr = null;
            //s_notifications_tags - используется в начале процедуры, одиночная блокировка
            db_conn.do_exec_query("SELECT * FROM s_notifications_tags", out dr, true, true);
            List<RCm2m> m2m_list00 = new List<RCm2m>();
            while (dr.Read())
            {
                RCm2m new_m2m_e = new RCm2m("s_notifications_tags","not_id","tag_id");
                new_m2m_e.load_from_db(dr);
                m2m_list00.Add(new_m2m_e);                    
            }
            dr.Close();

            // Reached only when nothing above threw, so is_loaded marks a reload that ran to
            // completion at least once.
            is_loaded = true;

            // Returns flag_ok as initialised at the top; the result of the reload itself is
            // exposed through last_changes and is_loaded.
            return flag_ok;

        }
        /// <summary>
        /// Формы присутствуют всегда, но могут быть и пустые        
        /// </summary>
        public RCPifCollection get_pifs_collection()
        {
            // Before the first reload, pifs is null and a new empty collection is returned;
            // otherwise a new collection object is built from the current one.
            if (pifs == null)
                return new RCPifCollection();
            else
                return new RCPifCollection(pifs);
        }
        /// <summary>
        /// Формы присутствуют всегда, но могут быть и пустые
        /// </summary>
        public RCTagCollection get_form_tags(bool full_copy = false)
        {
            // Without full_copy this is the live collection that try_full_reload clears and
            // refills in place. Before the first forms reload it is null.
            if (full_copy)
                return new RCTagCollection(forms);
            else
                return forms;
        }
        /// <summary>
        /// начать работу с базой данных - блокивока соединения если сделано в начале, разблокировка в конце
        /// </summary>
        public void begin_db_work(PsDb _db, UInt64 compare_state = 0)
        {
            // A nonzero compare_state asks for a consistency check before locking. The application
            // must report the DB active, its active state must equal compare_state, and _db must
            // be connected for that state, or this throws.
            if (compare_state > 0)
            {
                UInt64 active_state;
                bool problem_detected = false;
                if (!TrGlobal.app_stater.is_db_active(out active_state))
                {
                    problem_detected = true;
                }

                if (active_state != compare_state)
                {
                    problem_detected = true;
                }

                if (!_db.is_connected(active_state))
                {
                    problem_detected = true;
                }

                if (problem_detected)
                {
                    throw new RexBaseException("За время работы с обьектом соединение с базой данных менялось. Сохранение невозможно.", true);
                }
            }
            // Takes the static lock shared by all RCfData instances, so only one DB session runs
            // at a time across them.
            fdata_db_locker.enter_lock();
            // The flag still being set means an earlier begin_db_work was never matched by
            // end_db_work; that case throws instead of starting a new session.
            if (is_db_blocked_now)
                throw new RexBaseException("RCfData:begin_db_work, прошлая блокировка была не закрыта!", true, false);

            db_conn = _db;
            is_db_blocked_now = true;
        }
        /// <summary>
        /// закончить работу с базой данных - блокивока соединения если сделано в начале, разблокировка в конце
        /// </summary>
        public bool end_db_work()
        {
            // Order matters: the flag is cleared, the state index is read while db_conn is still
            // set, and only then is the connection dropped and the lock released. Calling this
            // without a session fails on the null db_conn.
            is_db_blocked_now = false;
            last_db_state = db_conn.get_primary_state_index();
            db_conn = null;
            fdata_db_locker.exit_lock();
            return true;
        }
        /// <summary>
        /// узнать последнее состояние БД
        /// </summary>
        public UInt64 get_last_db_state()
        {
            return last_db_state;
        }
        /// <summary>
        /// попробовать закончить работу с базой данных - блокивока соединения если сделано в начале, разблокировка в конце
        /// </summary>
        public bool try_end_db_work()
        {
            try
            {
                // Ends the session only if one is open. Any exception is passed to a new
                // REventException and swallowed, so the result is true on every path.
                if (is_db_blocked_now)
                    this.end_db_work();
            }
            catch (Exception ex1)
            {
                new REventException(ex1);
            }
            return true;
        }

        /// <summary>
        /// вернуть индексы работающих правил
        /// </summary>
        public RCfData_Indexes get_indexes(EnRuleType _type)
        {
            // Returns a new index object built from the stored one, for inbound or outbound types
            // only; any other rule type gives null.
            if (_type==EnRuleType.RULE_TYPE_IN)
                return new RCfData_Indexes(indexes_in_rules);
            if (_type==EnRuleType.RULE_TYPE_OUT)
                return new RCfData_Indexes(indexes_out_rules);
            return null;
        }
        /// <summary>
        /// вернуть индексы конфигурации werba
        /// </summary>
        public RCfData_Indexes get_windexes()
        {
            // Same as get_indexes but for the shared contact and configuration index.
            return new RCfData_Indexes(indexes_werba); 
        }
        /// <summary>
        /// поиск по ID конфигурации во всех правилах
        /// </summary>
        public List<int> get_rules_by_w_conf_id(long w_conf_if)
        {
            // Collects the ids of rules, inbound first, whose operation input arguments of the
            // AB_CRYPT or AB_SIGN kind reference the given configuration. Each text is split as
            // "config#contact"; "12#34" matches w_conf_if 12.
            List<int> l = new List<int>();
            for (int i = 0; i < rules_in_list.Length; i++)
            {
                RCRule r1 = rules_in_list[i];
                RCRuleOpBox[] oplist=null;
                int n= r1.get_op_list(out oplist);
                for (int a = 0; a < n; a++)
                {
                    // stop_cycle_flag carries the inner break out to the operation loop, so each
                    // rule id is added at most once even when several operations match.
                    bool stop_cycle_flag = false;
                    for (int ig = 0; ig < oplist[a].get_op_descr().get_input_arg_count(); ig++)
                    {
                        RCOpArgDescriptor ir=oplist[a].get_op_descr().get_input_param_descr_at(ig);
                        if (ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT || ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN)
                        {
                            int config_id = -1;
                            int contact_id = -1;
                            parse_crypt_ab_code(ir.get_filled_text(), out config_id, out contact_id);
                            if (config_id == w_conf_if)
                            {
                                //найден контакт с данной конфигурацией
                                l.Add((int)rules_in_list[i].get_id());
                                stop_cycle_flag = true;                                
                                break;
                            }
                        }
                        
                    }
                    if (stop_cycle_flag) break;                     
                }
            }
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                RCRule r1 = rules_out_list[i];
                RCRuleOpBox[] oplist = null;
                int n = r1.get_op_list(out oplist);
                for (int a = 0; a < n; a++)
                {
                    bool stop_cycle_flag = false;
                    for (int ig = 0; ig < oplist[a].get_op_descr().get_input_arg_count(); ig++)
                    {
                        RCOpArgDescriptor ir = oplist[a].get_op_descr().get_input_param_descr_at(ig);
                        if (ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT || ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN)
                        {
                            int config_id = -1;
                            int contact_id = -1;
                            parse_crypt_ab_code(ir.get_filled_text(), out config_id, out contact_id);
                            if (config_id == w_conf_if)
                            {
                                //найден контакт с данной конфигурацией
                                l.Add((int)rules_out_list[i].get_id());
                                stop_cycle_flag = true;
                                break;
                            }
                        }
                        
                    }
                    if (stop_cycle_flag) break;                     
                }
            }
            return l;
        }

        /// <summary>
        /// поиск по ID контакта во всех правилах
        /// </summary>
        public List<int> get_rules_by_w_contact_id(long w_cont_id)
        {
            // Same scan as get_rules_by_w_conf_id but matches the contact part of
            // "config#contact"; "12#34" matches w_cont_id 34.
            List<int> l = new List<int>();
            for (int i = 0; i < rules_in_list.Length; i++)
            {
                RCRule r1 = rules_in_list[i];
                RCRuleOpBox[] oplist = null;
                int n = r1.get_op_list(out oplist);
                for (int a = 0; a < n; a++)
                {
                    bool stop_cycle_flag = false;
                    for (int ig = 0; ig < oplist[a].get_op_descr().get_input_arg_count(); ig++)
                    {
                        RCOpArgDescriptor ir = oplist[a].get_op_descr().get_input_param_descr_at(ig);
                        if (ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT || ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN)
                        {
                            int config_id = -1;
                            int contact_id = -1;
                            parse_crypt_ab_code(ir.get_filled_text(), out config_id, out contact_id);
                            if (contact_id == w_cont_id)
                            {
                                //найден контакт с данной конфигурацией
                                l.Add((int)rules_in_list[i].get_id());
                                stop_cycle_flag = true;
                                break;
                            }
                        }

                    }
                    if (stop_cycle_flag) break;
                }
            }
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                RCRule r1 = rules_out_list[i];
                RCRuleOpBox[] oplist = null;
                int n = r1.get_op_list(out oplist);
                for (int a = 0; a < n; a++)
                {
                    bool stop_cycle_flag = false;
                    for (int ig = 0; ig < oplist[a].get_op_descr().get_input_arg_count(); ig++)
                    {
                        RCOpArgDescriptor ir = oplist[a].get_op_descr().get_input_param_descr_at(ig);
                        if (ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_CRYPT || ir.arg_type == RCOpArgType.OP_ARG_TYPE_AB_SIGN)
                        {
                            int config_id = -1;
                            int contact_id = -1;
                            parse_crypt_ab_code(ir.get_filled_text(), out config_id, out contact_id);
                            if (contact_id == w_cont_id)
                            {
                                //найден контакт с данной конфигурацией
                                l.Add((int)rules_out_list[i].get_id());
                                stop_cycle_flag = true;
                                break;
                            }
                        }

                    }
                    if (stop_cycle_flag) break;
                }
            }
            return l;
        }

        /// <summary>
        /// поиск по id
        /// </summary>
        public RCWeNotify get_we_notify_by_id(Int32 id)
        {
            // Returns a copy of the first new-format notification with the id, or null; the cached
            // object itself is never handed out.
            for (int i = 0; i < notifications_we.Count; i++)
            {
                if (notifications_we[i].id == id)
                {
                    return RCWeNotify.create_by_copy(notifications_we[i]);
                }

            }
            return null;
        }
        public Int32 get_we_notifications_by_type(out List<RCWeNotify> not_list, EnWeType n_type)
        {
            // EN_WE_TYPE_NOT_SET matches every notification, while any other type must equal
            // get_type exactly. The return value always equals not_list.Count.
            Int32 n_fnd = 0;
            not_list = new List<RCWeNotify>();
            for (int i = 0; i < notifications_we.Count; i++)
            {
                // EnWeType.EN_WE_TYPE_NOT_SET acts as a wildcard and returns copies of all new-format
                // notifications.
                if (n_type == EnWeType.EN_WE_TYPE_NOT_SET)
                {
                    not_list.Add(RCWeNotify.create_by_copy(notifications_we[i]));
                    n_fnd++;
                }
                else
                {
                    if (notifications_we[i].get_type == n_type)
                    {
                        not_list.Add(RCWeNotify.create_by_copy(notifications_we[i]));
                        n_fnd++;
                    }
                }
            }
            return n_fnd;
        }
        public Int32 get_we_notifications_by_base_type(out List<RCWeNotify> not_list, EnWeTypeBase n_type)
        {
            Int32 n_fnd = 0;
            not_list = new List<RCWeNotify>();
            // Expands the base type into its concrete types and concatenates the per-type copies
            // in the order RCWeNotify.get_types_by_base_type returns them.
            List<EnWeType> wt_list = RCWeNotify.get_types_by_base_type(n_type);
            for (int i = 0; i < wt_list.Count; i++)
            {
                List<RCWeNotify> in_list;
                this.get_we_notifications_by_type(out in_list, wt_list[i]);
                for (int j = 0; j < in_list.Count; j++)
                {
                    not_list.Add(in_list[j]);
                    n_fnd++;
                }
            }
            return n_fnd;
        }
        /// <summary>
        /// поиск по id
        /// </summary>
        public RCNotify get_notificator_by_id(Int32 id)
        {
            // Returns a copy of the first old-format notification with the id, or null.
            for (int i = 0;i<notifications.Count; i ++)
            {
                if (notifications[i].id == id)
                {
                    return RCNotify.create_by_copy(notifications[i]);
                }

            }
            return null;
        }
        public Int32 get_notificators(out List<RCNotify> not_list, RCNotifyType n_type)
        {
            Int32 n_fnd = 0;
            not_list= new List<RCNotify>();
            // Holds EPVV notifications of sub-type IN_NEW so they can be appended after all
            // others.
            List<RCNotify> not_list_epvv_low = new List<RCNotify>();
            for (int i=0;i<notifications.Count;i++)
            {
                if (notifications[i].get_n_type() == n_type)
                {
                    RCNotify tmp_v = RCNotify.create_by_copy(notifications[i]);
                    // For the EPVV base type, IN_NEW copies are held back. Example: cached [A
                    // (IN_NEW), B (other)] yields [B, A] with count 2. Copies that are not
                    // RCNotifyEpvv go straight into the list.
                    if (n_type == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
                    {
                        RCNotifyEpvv tmp_v2 = tmp_v as RCNotifyEpvv;
                        if (tmp_v2 != null)
                        {                            
                            if (tmp_v2.not_sub_type == RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW)
                            {
                                not_list_epvv_low.Add(tmp_v);
                                n_fnd++;
                            }
                            else
                            {
                                not_list.Add(tmp_v);
                                n_fnd++;
                            }
                        }
                        else
                        {                           
                            not_list.Add(tmp_v);
                            n_fnd++;
                        }
                    }
                    else
                    {                        
                        not_list.Add(tmp_v);
                        n_fnd++;
                    }
                }                               
            }
            //для ЕПВВ - старые в начале списка, новые (1 в этом месяце) в конце
            for (int i = 0; i < not_list_epvv_low.Count; i++)
            {
                not_list.Add(not_list_epvv_low[i]);
            }

            return n_fnd;
        }

        public bool logical_notifyes_check(out string err_msg1)
        {
            // Among active FNS_311 and FNS_440 notifications, a summary sub-type without the
            // matching error sub-type fails the check. The 311 pair is tested first, so only one
            // message is reported; otherwise the result is true with an empty message.
            err_msg1 = "";
            bool flag_ok = true;
            //---- требования к системе
            //если заведено уведомление по входящим по 311-П уведомление PBK63_X013_IN_SUMMARY_O
            //то обязательно должно быть и PBK63_X013_IN_ERR_O
            bool fl311_sum_exist = false;
            bool fl311_err_exist = false;

            //если заведено уведомление по входящим по 440-П уведомление PBK63_X008_IN_SUMMARY_O
            //то обязательно должно быть и PBK63_X008_IN_ERR_O
            bool fl408_sum_exist = false;
            bool fl408_err_exist = false;
            
            for (int i = 0; i < notifications.Count; i++)
            {
                if (notifications[i].is_active)
                {
                    if (notifications[i].get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_311 ||
                    notifications[i].get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440)
                    {
                        // The cast assumes every notification whose type is FNS_311 or FNS_440 is
                        // an RCNotifyFnsBase311440; both families share the four sub-type tests
                        // below.
                        RCNotifyFnsBase311440 nb311 = notifications[i] as RCNotifyFnsBase311440;
                        if (nb311.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY)
                            fl311_sum_exist = true;

                        if (nb311.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)
                            fl408_sum_exist = true;

                        if (nb311.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_ERR)
                            fl311_err_exist = true;

                        if (nb311.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_ERR)
                            fl408_err_exist = true;
                    }
                }
            }
            if (fl311_sum_exist && !fl311_err_exist)
            {
                err_msg1 = "В системе настроено сводное уведомление для входящих по 311-П, при этом отсутствует уведомление по ошибкам обработки входящих по 311-П !\r\n (рекомендуется наличие обоих уведомлений в системе)";
                return false;
            }
            if (fl408_sum_exist && !fl408_err_exist)
            {
                err_msg1 = "В системе настроено сводное уведомление для входящих по 440-П, при этом отсутствует уведомление по ошибкам обработки входящих по 440-П !\r\n (рекомендуется наличие обоих уведомлений в системе)";
                return false;
            }
            return flag_ok;            
        }

        public void try_send_base_error_notify(string err_msg, bool was_stopped, string rule_name = "")
        {
            // Nothing is sent while the snapshot taken at the last notifications reload has
            // noter_on off.
            if (!notifications_last_smtp_conf.noter_on)
                return;
            List<RCNotifyRuntimeError> lp2 = new List<RCNotifyRuntimeError>();
            // Runtime-error notifications are picked by type alone, not by is_active, and each is
            // told to send the message with the snapshot SMTP config.
            for (int i = 0; i < notifications.Count; i++)
            {
                if (notifications[i].get_n_type() == RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR)
                    lp2.Add(notifications[i] as RCNotifyRuntimeError);
            }
            for (int i = 0; i < lp2.Count; i++)
            {
                lp2[i].try_send_notify(notifications_last_smtp_conf, err_msg, was_stopped, rule_name);              
            }
        }

        /// <summary>
        /// поиск по типу - только работающие
        /// </summary>
        public Int32 get_active_notificators(out List<RCNotify> not_list, RCNotifyType n_type)
        {
            // Returns copies of notifications that have the given type and are active; the count
            // equals not_list.Count.
            Int32 n_fnd = 0;
            not_list = new List<RCNotify>();
            for (int i = 0; i < notifications.Count; i++)
            {
                if (notifications[i].get_n_type() == n_type && notifications[i].is_active)
                {
                    not_list.Add(RCNotify.create_by_copy(notifications[i]));
                    n_fnd++;
                }
            }
            return n_fnd;
        }
        /// <summary>
        /// поиск по типу и ТЭГУ- только работающие
        /// </summary>
        public Int32 get_active_notificators(out List<RCNotify> not_list, RCNotifyType n_type, RCFormTag tag)
        {//поиск по типу - только работающие
            Int32 n_fnd = 0;
            not_list = new List<RCNotify>();
            for (int i = 0; i < notifications.Count; i++)
            {
                if (notifications[i].get_n_type() == n_type && notifications[i].is_active)
                {
                    // A null tag disables the tag filter, so the result is the same as in the
                    // two-argument overload.
                    if (tag != null)
                    {
                        if (notifications[i].check_tag_exist(tag))
                        {
                            not_list.Add(RCNotify.create_by_copy(notifications[i]));
                            n_fnd++;
                        }
                    }
                    else
                    {
                        not_list.Add(RCNotify.create_by_copy(notifications[i]));
                        n_fnd++;
                    }
                }
            }
            return n_fnd;
        }
        public Boolean try_delete_notif(RCNotify _not, out string err_msg)
        {
            // Needs an open DB session and loaded forms. A temporary notification is only dropped
            // from memory; a stored one is deleted from the database first.
            err_msg = "";
            //проверки - есть ли все что нужно?
            if (db_conn==null || !is_db_blocked_now || forms==null)
            {
                err_msg = "неверное состояние БД";
                return false;
            }
            if (!_not.is_temporary)
            {
                _not.delete_from_db(db_conn);
                // Raising the local value by one means the next try_full_reload reloads
                // notifications only if s_notifications_state_seq has moved beyond this raised
                // value.
                indexes_notes++;                
            }
            // Removes the first in-memory entry with the id; the result is true even when no entry
            // matched.
            for (int i=0;i<notifications.Count;i++)
            {
                if (notifications[i].id == _not.id)
                {
                    notifications.RemoveAt(i);
                    break;
                }
            }
            return true;
        }
        public Boolean try_delete_we_notif(RCWeNotify _not, out string err_msg)
        {
            err_msg = "";
            //проверки - есть ли все что нужно?
            if (db_conn == null || !is_db_blocked_now || forms == null)
            {
                err_msg = "неверное состояние БД";
                return false;
            }
            // Same session rules as try_delete_notif, but the result is false when no in-memory
            // entry had the id, even though the database delete already ran.
            if (!_not.is_temporary)
            {
                _not.delete_from_db(db_conn);
                indexes_notes++;
            }
            for (int i = 0; i < notifications_we.Count; i++)
            {
                if (notifications_we[i].id == _not.id)
                {
                    notifications_we.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// добавление БЕЗ сохранения в БД
        /// </summary>
        public void try_add_notif_WO_db_save(RCNotify _not)
        {
            // Upserts a copy by id without any DB access or session check; with duplicate ids the
            // last matching slot is replaced.
            Int32 f_id = -1;
            for (int i = 0; i < notifications.Count; i++)
            {
                if (notifications[i].id == _not.id)
                {
                    f_id = i;
                }
            }
            if (f_id > -1)
            {
                notifications[f_id] = RCNotify.create_by_copy(_not);
                return;
            }
            notifications.Add(RCNotify.create_by_copy(_not));

        }
        public Boolean try_add_notif(RCNotify _not, out string err_msg)
        {
            Boolean flag_ok = false;
            err_msg = "";

            // Only RexDbException is turned into a false result with a message; any other
            // exception escapes to the caller.
            try
            {
                //проверки - есть ли все что нужно?
                if (db_conn == null || !is_db_blocked_now || forms == null)
                {
                    err_msg = "неверное состояние БД";
                    return flag_ok;
                }

                //#1#...проверить - есть ли форма уже в своде?
                for (int i = 0; i < notifications.Count; i++)
                {
                    // Uniqueness rule: at most one FNS_311 IN_SUMMARY and one OUT_SUMMARY may
                    // exist. An entry with the same id is the one being overwritten, so it is
                    // skipped.
                    if (_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_311
                        && notifications[i].get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_311
                        && _not.id != notifications[i].id) //если совпали ID, значит перезаписываем не дожидаясь БД
                    {
                        RCNotifyFnsBase311440 not1 = _not as RCNotifyFnsBase311440;
                        RCNotifyFnsBase311440 not2 = notifications[i] as RCNotifyFnsBase311440;
                        if (not1.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY
                            && not2.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_IN_SUMMARY)
                        {
                            err_msg = "в системе уже есть уведомление данного под-типа!";
                            return false;
                        }
                        if (not1.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY
                            && not2.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_311_OUT_SUMMARY)
                        {
                            err_msg = "в системе уже есть уведомление данного под-типа!";
                            return false;
                        }
                    }

                    //## аналогично ^ для 440-П
                    if (_not.get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440
                     && notifications[i].get_n_type() == RCNotifyType.NOTIFY_TYPE_FNS_440
                     && _not.id != notifications[i].id) //если совпали ID, значит перезаписываем не дожидаясь БД
                    {
                        RCNotifyFnsBase311440 not1 = _not as RCNotifyFnsBase311440;
                        RCNotifyFnsBase311440 not2 = notifications[i] as RCNotifyFnsBase311440;
                        if (not1.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY
                            && not2.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_SUMMARY)
                        {
                            err_msg = "в системе уже есть уведомление данного под-типа!";
                            return false;
                        }
                        if (not1.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY
                            && not2.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_OUT_SUMMARY)
                        {
                            err_msg = "в системе уже есть уведомление данного под-типа!";
                            return false;
                        }
                        if (not1.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_DAYLLY
                            && not2.not_sub_type == RCNotifyFnsType.NOTIFY_FNS_440_IN_DAYLLY)
                        {
                            err_msg = "в системе уже есть уведомление данного под-типа!";
                            return false;
                        }
                    }
                }//#1#

                // Persisted before the memory update, so a database failure leaves the cache
                // untouched; temporary notifications skip both the save and the local index bump.
                if (!_not.is_temporary)
                {
                    _not.save_to_db(db_conn);
                    indexes_notes++;                    
                }
                //добавляем в массив...или заменяем
                Int32 f_id = -1;
                for (int i = 0; i < notifications.Count; i++)
                {
                    if (notifications[i].id == _not.id)
                    {
                        f_id = i;
                    }
                }
                if (f_id > -1)
                {
                    // The cache stores a copy, so later edits to the caller's object do not reach
                    // the cached one until it is saved again.
                    notifications[f_id] = RCNotify.create_by_copy(_not);
                }
                else
                {                   
                    notifications.Add(RCNotify.create_by_copy(_not));
                }
                flag_ok = true;
            }
            catch (RexDbException)
            {
                flag_ok = false;
                err_msg = "Ошибка сохранения!\r\nОшибка работы с базой данных!";
            }
            return flag_ok;
        }
        /// <summary>
        /// добавление с сохранением в БД
        /// </summary>
        public Boolean try_add_notif_we(RCWeNotify _not, out string err_msg)
        {
            Boolean flag_ok = false;
            err_msg = "";

            try
            {
                //проверки - есть ли все что нужно?
                if (db_conn == null || !is_db_blocked_now || forms == null)
                {
                    err_msg = "неверное состояние БД";
                    return flag_ok;
                }
                // Same flow as try_add_notif but without any sub-type uniqueness checks.
                if (!_not.is_temporary)
                {
                    _not.save_to_db(db_conn);
                    indexes_notes++;
                }
                //добавляем в массив...или заменяем
                Int32 f_id = -1;
                for (int i = 0; i < notifications_we.Count; i++)
                {
                    if (notifications_we[i].id == _not.id)
                    {
                        f_id = i;
                    }
                }
                if (f_id > -1)
                {
                    notifications_we[f_id] = RCWeNotify.create_by_copy(_not);
                }
                else
                {
                    notifications_we.Add(RCWeNotify.create_by_copy(_not));
                }
                flag_ok = true;
            }
            catch (RexDbException)
            {
                flag_ok = false;
                err_msg = "Ошибка сохранения!\r\nОшибка работы с базой данных!";
            }
            return flag_ok;
        }

        /// <summary>
        /// загрузить список только ВКЛЮЧЕННЫХ входящих правил по сортировке
        /// </summary>
        public Int32 load_active_in_rules_list(out RCRule[] out_list)
        {
            out_list = null;
            // Returns 0 with a null array before rules are loaded. Otherwise two passes count and
            // then collect the enabled rules, keeping list order; these are the live rule objects,
            // not copies.
            if (rules_in_list == null)
                return 0;            
            Int32 n = 0;
            for (int i = 0; i < rules_in_list.Length; i++)
            {
                if (rules_in_list[i].get_is_on())
                    n++;
            }
            out_list = new RCRule[n];
            Int32 j = 0;
            for (int i = 0; i < rules_in_list.Length; i++)
            {
                if (rules_in_list[i].get_is_on())
                    out_list[j++] = rules_in_list[i];
            }
            return n;
        }
        /// <summary>
        /// загрузить список только ВКЛЮЧЕННЫХ исходящих правил по сортировке
        /// </summary>
        public Int32 load_active_out_rules_list(out RCRule[] out_list)
        {
            // Outbound counterpart of load_active_in_rules_list, with the same null and ordering
            // behaviour.
            out_list = null;
            if (rules_out_list == null)
                return 0;
            Int32 n = 0;
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                if (rules_out_list[i].get_is_on())
                    n++;
            }
            out_list = new RCRule[n];
            Int32 j = 0;
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                if (rules_out_list[i].get_is_on())
                    out_list[j++] = rules_out_list[i];
            }
            return n;
        }
        public void save_crypto_conf(RCCryptoConf crconf)
        {
            // Replaces the single cached crypto configuration and writes it through db_conn, which
            // must have been set by begin_db_work.
            crypto_conf = crconf;
            crypto_conf.save_to_db(db_conn);
        }

        /// <summary>
        /// сохранить конфигурацию
        /// </summary>
        public void save_sconf(RCSignaConf sconf)
        {
            Boolean f_new = true;
            // Outside a DB session nothing happens. A new id grows s_confs by one; for a known id
            // the cached object stays in the array and only sconf is written.
            if (db_conn == null || !is_db_blocked_now)
                return;
            for (int i = 0; i < s_confs.Length; i++)
            {
                if (s_confs[i].get_id() == sconf.get_id())
                    f_new = false;
            }
            if (f_new)
            {
                RCSignaConf[] tmp = new RCSignaConf[s_confs.Length + 1];
                for (int i = 0; i < s_confs.Length; i++)
                {
                    tmp[i] = s_confs[i];
                }
                tmp[s_confs.Length] = sconf;
                s_confs = null;
                s_confs = tmp;
            }
            sconf.save_to_db(db_conn);
        }

        /// <summary>
        /// сохранить конфигурацию
        /// </summary>
        public void save_wconf(RCWerbaConf wconf)
        {
            // Werba counterpart of save_sconf: append when the id is new, then write wconf either
            // way.
            Boolean f_new = true;
            if (db_conn == null || !is_db_blocked_now)
                return;
            for (int i = 0; i < w_confs.Length; i++)
            {
                if (w_confs[i].get_id() == wconf.get_id())
                    f_new = false;
            }
            if (f_new)
            {
                RCWerbaConf[] tmp = new RCWerbaConf[w_confs.Length + 1];
                for (int i = 0; i < w_confs.Length; i++)
                {
                    tmp[i] = w_confs[i];
                }
                tmp[w_confs.Length] = wconf;
                w_confs = null;
                w_confs = tmp;
            }
            wconf.save_to_db(db_conn);
        }


        /// <summary>
        /// удаление контакта
        /// </summary>
        public void delete_w_contact(RCWerbaContact w_cont1)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            // The contact must appear exactly once in w_contacts, because the replacement array is
            // one shorter. It is also removed from every configuration before the row is deleted
            // and the shared contacts sequence is bumped.
            for (int i = 0; i < w_confs.Length; i++)//удаляем из одной конфигурации - там из всех конфигураций удаляется
            {
                w_confs[i].internal_del_contact(w_cont1);
            }
            //в секции контактов - удаляем
            RCWerbaContact[] tmp_c = new RCWerbaContact[w_contacts.Length - 1];
            int j = 0;
            for (int i = 0; i < w_contacts.Length; i++)
            {
                if (w_contacts[i].get_id() != w_cont1.get_id())
                {
                    tmp_c[j] = w_contacts[i];
                    j++;
                }
            }
            w_contacts = tmp_c;
            //сохраняем в схему
            db_conn.do_command_query("DELETE FROM s_wcontacts WHERE wcontact_id = " + w_cont1.get_id(),  true, true);
            db_conn.get_seq_and_incr("s_wcontacts_state_seq",  true);

        }
        /// <summary>
        /// удаления крипто контакта
        /// </summary>
        public void delete_crypto_contact(RCCryptoContact s_cont1)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            // Crypto counterpart of delete_w_contact; with no crypto configuration only the
            // contact array and the table are updated.
            if (crypto_conf != null)
            {
                crypto_conf.internal_del_contact(s_cont1);
            }
            
            //в секции контактов - удаляем
            RCCryptoContact[] tmp_c = new RCCryptoContact[crypto_contacts.Length - 1];
            int j = 0;
            for (int i = 0; i < crypto_contacts.Length; i++)
            {
                if (crypto_contacts[i].get_id() != s_cont1.get_id())
                {
                    tmp_c[j++] = crypto_contacts[i];                    
                }
            }
            crypto_contacts = tmp_c;
            //сохраняем в схему
            db_conn.do_command_query("DELETE FROM s_wcontacts WHERE wcontact_id = " + s_cont1.get_id(),  true, true);
            db_conn.get_seq_and_incr("s_wcontacts_state_seq",  true);

        }
        /// <summary>
        /// удаление контакта
        /// </summary>
        public void delete_s_contact(RCSignaContact s_cont1)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            for (int i = 0; i < s_confs.Length; i++)//удаляем из одной конфигурации - там из всех конфигураций удаляется
            {
                s_confs[i].internal_del_contact(s_cont1);
            }
            //в секции контактов - удаляем
            RCSignaContact[] tmp_c = new RCSignaContact[s_contacts.Length - 1];
            int j = 0;
            for (int i = 0; i < s_contacts.Length; i++)
            {
                if (s_contacts[i].get_id() != s_cont1.get_id())
                {
                    tmp_c[j] = s_contacts[i];
                    j++;
                }
            }
            s_contacts = tmp_c;
            //сохраняем в схему
            db_conn.do_command_query("DELETE FROM s_wcontacts WHERE wcontact_id = " + s_cont1.get_id(),  true, true);
            db_conn.get_seq_and_incr("s_wcontacts_state_seq",  true);

        }
        /// <summary>
        /// существует ли данная конфигурация в текущих?
        /// </summary>
        public bool is_crypto_conf_exists()
        {
            // Reports whether a crypto configuration row was found by the last reload or set
            // since.
            if (crypto_conf != null)
                return true;
            return false;//существует ли данная конфигурация в текущих?
        }
        /// <summary>
        /// удаление конфигурации
        /// </summary>
        public void delete_crypto_conf(RCCryptoConf cconf)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            // Dropping the configuration also empties the crypto contact array in memory, but only
            // the s_wconfs row is deleted here; the shared s_wcontacts_state_seq is bumped for
            // configurations too.
            crypto_conf = null;
            crypto_contacts = new RCCryptoContact[0];
            //сохраняем в схему
            db_conn.do_command_query("DELETE FROM s_wconfs WHERE wconf_id = " + cconf.get_id(),  true, true);
            db_conn.get_seq_and_incr("s_wcontacts_state_seq",  true);
        }
        /// <summary>
        /// удаление конфигурации
        /// </summary>
        public void delete_s_conf(RCSignaConf s_conf1)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            // First pass nulls out contacts that belong to the configuration and counts the
            // survivors; second pass compacts. Example: parent ids [1,2,1] and deleting conf 1
            // gives n=1 and one remaining contact.
            Int32 n = 0;
            for (int i = 0; i < s_contacts.Length; i++)
            {
                if (s_contacts[i].get_parent_conf_id() != s_conf1.get_id())
                    n = n + 1;
                else
                    s_contacts[i] = null;
            }
            RCSignaContact[] tmp_c = new RCSignaContact[n];
            Int32 j = 0;
            for (int i = 0; i < s_contacts.Length; i++)
            {
                if (s_contacts[i] != null)
                {
                    tmp_c[j++] = s_contacts[i];
                }
            }
            s_contacts = tmp_c;
            //осталось только удалить конфигурацию
            j = 0;
            if (s_confs.Length != 0)
            {
                // The configuration array shrinks by one, matching by id, so s_conf1 must be
                // present exactly once.
                RCSignaConf[] tmp_c2 = new RCSignaConf[s_confs.Length - 1];
                for (int i = 0; i < s_confs.Length; i++)
                {
                    if (s_confs[i].get_id() != s_conf1.get_id())
                    {
                        tmp_c2[j++] = s_confs[i];
                    }
                }
                s_confs = tmp_c2;
            }
            //сохраняем в схему
            db_conn.do_command_query("DELETE FROM s_wconfs WHERE wconf_id = " + s_conf1.get_id(),  true, true);
            db_conn.get_seq_and_incr("s_wcontacts_state_seq",  true);
        }

        /// <summary>
        /// удаление конфигурации
        /// </summary>
        public void delete_w_conf(RCWerbaConf w_conf1)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;

            //в секции контактов - удаляем контакты из данной конфигурации
            Int32 n = 0;
            // Same two-pass contact removal as delete_s_conf, for Werba contacts.
            for (int i = 0; i < w_contacts.Length; i++)
            {
                if (w_contacts[i].get_parent_conf_id() != w_conf1.get_id())
                    n = n + 1;
                else
                    w_contacts[i] = null;
            }
            RCWerbaContact[] tmp_c = new RCWerbaContact[n];
            Int32 j = 0;
            for (int i = 0; i < w_contacts.Length; i++)
            {
                if (w_contacts[i] != null)
                {
                    tmp_c[j] = w_contacts[i];
                    j++;
                }
            }
            w_contacts = tmp_c;
            //осталось только удалить конфигурацию
            j = 0;
            if (w_confs.Length != 0)
            {
                RCWerbaConf[] tmp_c2 = new RCWerbaConf[w_confs.Length - 1];
                for (int i = 0; i < w_confs.Length; i++)
                {
                    // Unlike the Signa case, the configuration is matched by reference, so w_conf1
                    // must be the very object held in w_confs.
                    if (w_confs[i] != w_conf1)
                    {
                        tmp_c2[j] = w_confs[i];
                        j++;
                    }
                }
                w_confs = tmp_c2;
            }
            //сохраняем в схему
            db_conn.do_command_query("DELETE FROM s_wconfs WHERE wconf_id = " + w_conf1.get_id(),  true, true);
            db_conn.get_seq_and_incr("s_wcontacts_state_seq",  true);
        }

        /// <summary>
        /// сохранить контакт
        /// </summary>
        public void save_wcontact(RCWerbaContact wcont)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            // A new contact is appended and also attached to its parent configuration, found by
            // id; that parent must exist. A known id is only written to the database.
            Boolean is_found = false;
            for (int i = 0; i < w_contacts.Length; i++)
            {
                if (w_contacts[i].get_id() == wcont.get_id())
                {
                    is_found = true;
                    break;
                }
            }
            if (!is_found)
            {
                //добавляем в общий список контактов
                RCWerbaContact[] tmp = new RCWerbaContact[w_contacts.Length + 1];
                for (int i = 0; i < w_contacts.Length; i++)
                {
                    tmp[i] = w_contacts[i];
                }
                tmp[tmp.Length - 1] = wcont;
                w_contacts = null;
                w_contacts = tmp;

                //добавляем в конкретную конфигурацию
                Int64 wc = wcont.get_parent_conf_id();
                RCWerbaConf parent_conf = this.get_wconf_by_id(wc);
                parent_conf.internal_add_contact(wcont);
            }
            wcont.save_to_db(db_conn);
        }
        /// <summary>
        /// сохранить контакт
        /// </summary>
        public void save_crypto_contact(RCCryptoContact scont)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            Boolean is_found = false;
            for (int i = 0; i < crypto_contacts.Length; i++)
            {
                if (crypto_contacts[i].get_id() == scont.get_id())
                {
                    is_found = true;
                    break;
                }
            }
            // The thumbprint duplicate check applies only to contacts with a new id and throws
            // instead of returning, before anything is changed.
            if (!is_found)
            {
                //добавляем в общий список контактов
                //проверка на наличие с таким отпечатком
                for (int i = 0; i < crypto_contacts.Length; i++)
                {
                    if (crypto_contacts[i].get_thumb_print() == scont.get_thumb_print())
                        throw new RexBaseException("Добавляемый сертификат уже есть с списке сертификатов RCollector!", true);
                }

                RCCryptoContact[] tmp = new RCCryptoContact[crypto_contacts.Length + 1];
                for (int i = 0; i < crypto_contacts.Length; i++)
                {
                    tmp[i] = crypto_contacts[i];
                }
                tmp[tmp.Length - 1] = scont;
                crypto_contacts = null;
                crypto_contacts = tmp;

                if (crypto_conf != null)
                    crypto_conf.internal_add_contact(scont);
                
            }
            scont.save_to_db(db_conn);
        }
        /// <summary>
        /// сохранить контакт
        /// </summary>
        public void save_scontact(RCSignaContact scont)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            // For a known id the cached entry is replaced by scont and, if its parent
            // configuration is found, updated there too; a new contact is appended and added to
            // its parent.
            Boolean is_found = false;
            for (int i = 0; i < s_contacts.Length; i++)
            {
                if (s_contacts[i].get_id() == scont.get_id())
                {
                    is_found = true;
                    if (s_contacts[i] != scont) s_contacts[i] = scont;
                    Int64 wc = scont.get_parent_conf_id();
                    RCSignaConf parent_conf = this.get_sconf_by_id(wc);
                    if (parent_conf != null)
                        parent_conf.internal_update_contact(scont);
                    break;
                }
            }
            if (!is_found)
            {
                //добавляем в общий список контактов
                RCSignaContact[] tmp = new RCSignaContact[s_contacts.Length + 1];
                for (int i = 0; i < s_contacts.Length; i++)
                {
                    tmp[i] = s_contacts[i];
                }
                tmp[tmp.Length - 1] = scont;
                s_contacts = null;
                s_contacts = tmp;
                //добавляем в конкретную конфигурацию
                Int64 wc = scont.get_parent_conf_id();
                RCSignaConf parent_conf = this.get_sconf_by_id(wc);
                parent_conf.internal_add_contact(scont);
            }
            scont.save_to_db(db_conn);
        }
        public Boolean save_tag_add_info(Int32 id, string a_info)
        {
            Boolean flag_ok = false;
            try
            {
                // Changes the cached tag only; nothing is written to the database. The result is
                // true even when no tag has the id.
                RCFormTag sel_tag = forms.get_tag_by_id(id);
                if (sel_tag != null)
                {
                    sel_tag.set_add_info(a_info);
                }
                flag_ok = true;
            }
            catch (RexDbException)
            {
                flag_ok = false;
            }
            return flag_ok;
        }
        /// <summary>
        /// добавление нового пифа
        /// </summary>
        public Boolean try_add_new_pif(RCPifTag new_tag, out string err_msg)
        {
            Boolean flag_ok = false;
            err_msg = "";

            try
            {
                //проверки - есть ли все что нужно?
                if (db_conn == null || !is_db_blocked_now || pifs == null)
                {
                    return flag_ok;
                }

                if (pifs.internal_add_pif(new_tag))
                {
                    // The PIF code goes into the SQL text escaped by sql_str, while the XML is
                    // passed as parameter :param01.
                    db_conn.do_command_query_par("INSERT INTO s_pif_tags(pif_code, xml_val) VALUES ('" + sql_str(new_tag.get_str_id()) + "', :param01)", new string[] { new_tag.get_xml_str() },  true, true);
                    // The local forms index and s_forms_state_seq are both raised, marking the
                    // forms section as changed.
                    indexes_forms.inc();
                    db_conn.get_seq_val("s_forms_state_seq",  true);
                    db_conn.get_seq_and_incr("s_forms_state_seq",  true);
                    new REventTraceDisk("s_forms_state_seq");
                    flag_ok = true;
                }
                else
                {
                    err_msg = "Ошибка добавления!\r\nС данными реквизитами уже есть ПИФ в системе!";
                }                
            }
            catch (RexDbException)
            {
                flag_ok = false;
                err_msg = "Ошибка добавления!\r\nОшибка работы с базой данных!";
            }
            return flag_ok;
        }


        public Boolean save_pif(RCPifTag f_tag, out string err_msg)
        {
            //сначала сохраним в таблицу
            //проверки - есть ли все что нужно?
            err_msg = "";
            Boolean flag_ok = false;
            try
            {                
                if (db_conn == null || !is_db_blocked_now || pifs == null)
                {
                    return flag_ok;
                }

                // replace_tag decides whether the PIF exists and fills err_msg when it does not;
                // the database is updated only on success.
                if (pifs.replace_tag(f_tag, out err_msg))
                {
                    //сохранение формы в БД                        
                    db_conn.do_command_query_par("UPDATE s_pif_tags SET xml_val = :param01 WHERE pif_code = '" + sql_str(f_tag.get_str_id()) + "'", new string[] { f_tag.get_xml_str() },  true, true);
                    indexes_forms.inc();

                    //запоминаем последовательность    
                    db_conn.get_seq_and_incr("s_forms_state_seq",  true);
                    new REventTraceDisk("s_forms_state_seq");
                    flag_ok = true;
                }
            }catch(RexDbException)
            {
                flag_ok = false;
            }
            return flag_ok;
        }

        /// <summary>
        /// изменить атрибут формы
        /// </summary>
        public Boolean save_tag(RCFormTag f_tag, out string err_msg)
        {
            //сначала сохраним в таблицу
            //проверки - есть ли все что нужно?
            err_msg = "";
            Boolean flag_ok = false;
            try
            {
                if (db_conn == null || !is_db_blocked_now || forms == null)
                {
                    return flag_ok;
                }

                // The database is touched only after the cached tag is replaced. An empty add_info
                // is stored as NULL; cal_info is stored base64-encoded from the root XML when the
                // first entry exists, otherwise set to NULL.
                if (forms.replace_tag(f_tag, out err_msg))
                {
                    //сохранение формы в БД

                    //добавочная информация
                    if (f_tag.get_add_info() != "")
                    {
                        db_conn.do_command_query_par("UPDATE s_tags SET tag_name='" + sql_str(f_tag.get_name())
                             + "', okud='" + sql_str(f_tag.get_okud()) + "',  add_info = :param01  WHERE tag_id = " + f_tag.get_id(), new string[] { f_tag.get_add_info() },  true, true);
                    }
                    else
                    {
                        db_conn.do_command_query("UPDATE s_tags SET tag_name='" + sql_str(f_tag.get_name())
                            + "', okud='" + sql_str(f_tag.get_okud()) + "',  add_info = NULL  WHERE tag_id = " + f_tag.get_id(),  true, true);
                    }
                    //регуляторные данные
                    if (f_tag.get_cal_info(0) != null)
                    {
                        db_conn.do_command_query_par("UPDATE s_tags SET cal_info = :param01 WHERE tag_id = " + f_tag.get_id(), new string[] { sql_utils.SQLStrTob64(f_tag.get_root_cal_info_xml(),false) },  true, true);
                    }

                    else
                    {
                        db_conn.do_command_query("UPDATE s_tags SET cal_info=NULL WHERE tag_id = " + f_tag.get_id(),  true, true);
                    }

                    indexes_forms.inc();

                    //запоминаем последовательность    
                    db_conn.get_seq_and_incr("s_forms_state_seq",  true);
                    // The notifications sequence is bumped as well, since form tags are linked to
                    // notifications.
                    db_conn.get_seq_and_incr("s_notifications_state_seq",  true);
                    new REventTraceDisk("s_forms_state_seq");
                    flag_ok = true;
                }
            }
            catch (RexDbException)
            {
                flag_ok = false;
            }
            return flag_ok;
        }

        /// <summary>
        /// добавление формы, если успешно - то выставляет ID для новой формы
        /// </summary>
        public Boolean try_add_tag(RCFormTag new_tag, out string err_msg)
        {
            Boolean flag_ok = false;
            err_msg = "";

            try
            {
                //проверки - есть ли все что нужно?
                if (db_conn == null || !is_db_blocked_now || forms == null)
                {
                    return flag_ok;
                }

                // internal_add_tag returning false means a matching form already exists; on
                // success the INSERT uses new_tag.get_id() as the row id.
                if (forms.internal_add_tag(new_tag))
                {
                    //расширенное добавление в схему
                    if (new_tag.get_add_info() != "")
                    {
                        db_conn.do_command_query_par("INSERT INTO s_tags(tag_id, tag_name, okud, add_info) VALUES ("
                            + new_tag.get_id() + ", '" + sql_str(new_tag.get_name()) + "','" + sql_str(new_tag.get_okud()) + "', :param01)", new string[] { new_tag.get_add_info()},  true, true);
                    }
                    else
                    {
                        db_conn.do_command_query("INSERT INTO s_tags(tag_id, tag_name, okud) VALUES ("
                            + new_tag.get_id() + ", '" + sql_str(new_tag.get_name()) + "','" + sql_str(new_tag.get_okud()) + "')",  true, true);

                    }
                    //регуляторные данные
                    if (new_tag.get_cal_info(0) != null)
                    {
                        // Regulatory data is written by a separate UPDATE after the INSERT, only
                        // when the first cal_info entry exists.
                        db_conn.do_command_query_par("UPDATE s_tags SET cal_info = :param01 WHERE tag_id = " + new_tag.get_id(), new string[] { sql_utils.SQLStrTob64(new_tag.get_root_cal_info_xml(), false) },  true, true);                    
                    }

                    indexes_forms.inc();
                    db_conn.get_seq_val("s_forms_state_seq",  true);
                    db_conn.get_seq_and_incr("s_forms_state_seq",  true);
                    new REventTraceDisk("s_forms_state_seq");
                    flag_ok = true;
                }
                else
                {
                    err_msg = "Ошибка добавления!\r\nС данными реквизитами уже есть форма в системе!";
                }
            }
            catch (RexDbException)
            {
                flag_ok = false;
                err_msg = "Ошибка добавления!\r\nОшибка работы с базой данных!";
            }
            return flag_ok;
        }
        /// <summary>
        /// удалить пиф по ID (удаляются все правила)
        /// </summary>
        public Boolean delete_pif__by_id(string st_id)
        {
            Boolean flag_ok = false;

            try
            {
                //проверки - есть ли все что нужно?
                if (db_conn == null || !is_db_blocked_now || forms == null)
                {
                    return flag_ok;
                }
                
                // Nothing is deleted unless a PIF with this code is cached; the database row goes
                // first, then the cached entry.
                if (pifs.get_tag_by_str_id(st_id) == null)
                {
                    return flag_ok;
                }

                db_conn.do_command_query("DELETE FROM s_pif_tags WHERE pif_code = '" + sql_str(st_id)+"'",  true, true);
                pifs.internal_del_by_id(st_id);

                indexes_forms.inc();
                db_conn.get_seq_and_incr("s_forms_state_seq",  true);
                new REventTraceDisk("s_forms_state_seq");
                flag_ok = true;
            }
            catch (RexDbException)
            {
                flag_ok = false;
            }
            return flag_ok;
        }
        public Boolean delete_form_tag_by_id(Int32 id_tag)
        {
            Boolean flag_ok = false;

            try
            {
                //проверки - есть ли все что нужно?
                if (db_conn==null || !is_db_blocked_now || forms == null)
                {
                    return flag_ok;
                }
                //проверки - есть ли уже такая форма?
                if (forms.get_tag_by_id(id_tag) == null)
                {
                    return flag_ok;
                }

                db_conn.do_command_query("UPDATE s_files SET  tag_id= -1 WHERE tag_id = " + id_tag, true, true);
                db_conn.do_command_query("DELETE FROM s_tags WHERE tag_id = " + id_tag,  true, true);
                forms.internal_del_by_id(id_tag);

                //исключение из уведомлений
                if (notifications != null)
                {
                    for (int i = 0; i < notifications.Count; i++)
                    {
                        notifications[i].exclude_tag_id(id_tag);
                    }
                }

                indexes_forms.inc();
                db_conn.get_seq_and_incr("s_forms_state_seq",  true);
                db_conn.get_seq_and_incr("s_notifications_state_seq",  true);
                new REventTraceDisk("s_forms_state_seq");
                flag_ok = true;
            }catch(RexDbException)
            {
                flag_ok = false;
            }
            return flag_ok;
        }
        /// <summary>
        /// сохранить приоритеты - быстро без проверок!
        /// </summary>
        public void save_rule_priorityes(EnRuleType r_t)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            // Every rule's priority is saved, but only the last call receives the index object;
            // the earlier calls receive null.
            RCfData_Indexes i_rules = null;
            if (r_t == EnRuleType.RULE_TYPE_OUT)
            {
                for (int i = 0; i < rules_out_list.Length; i++)
                {
                    if (i == (rules_out_list.Length - 1)) i_rules = indexes_out_rules;
                    rules_out_list[i].save_to_db_pr_only(db_conn, i_rules);
                }
            }
            else
            {
                for (int i = 0; i < rules_in_list.Length; i++)
                {
                    if (i == (rules_in_list.Length - 1)) i_rules = indexes_in_rules;
                    rules_in_list[i].save_to_db_pr_only(db_conn, i_rules);
                }
            }
        }
        /// <summary>
        /// вставить/обновить правило
        /// </summary>
        public void save_rule(RCRule r1, Boolean save_inside = false)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;
            RCfData_Indexes i_rules = null;
            RCRule r_save_to = null;
            // With save_inside, the cached rule with the same id is found. If it is a different
            // object, it copies r1's content so the cache matches what is saved. r1 is then
            // written with the index of its type.
            if (r1.get_rule_type() == EnRuleType.RULE_TYPE_OUT)
            {
                if (save_inside) //когда это не просто сохранение - нужно вернуть на место
                {
                    for (int i = 0; i < rules_out_list.Length; i++)
                    {
                        if (rules_out_list[i].get_id() == r1.get_id())
                            r_save_to = rules_out_list[i];
                    }
                }
                i_rules = indexes_out_rules;
            }
            else
            {
                if (save_inside)
                {
                    for (int i = 0; i < rules_in_list.Length; i++)
                    {
                        if (rules_in_list[i].get_id() == r1.get_id())
                            r_save_to = rules_in_list[i];
                    }
                }                
                i_rules = indexes_in_rules;
            }
            if (r_save_to != null && r_save_to != r1)
                r_save_to.copy_from(r1);//значит мы редактируем не тот обьект
            r1.save_to_db(db_conn, i_rules);
        }
        /// <summary>
        /// сохранить приоритеты всех правил данного типа
        /// </summary>
        public void save_rule_pr_to_db(EnRuleType r_type)
        {
            if (db_conn == null || !is_db_blocked_now)
                return;

            // Writes each cached rule's current rule_pr with one UPDATE per rule, then bumps the
            // sequence for that direction; a type other than IN or OUT does nothing.
            if (r_type==EnRuleType.RULE_TYPE_IN)
            {
                for (int i = 0; i < rules_in_list.Length; i++)
                {
                    RCRule r1 = rules_in_list[i];
                    db_conn.do_command_query("UPDATE s_rules SET rule_pr =" + r1.get_rule_pr()
                    + " WHERE rule_id = " + r1.get_id()
                    + " AND rule_type = " + ((int)r_type).ToString(),  true, true);
                }                    
            }
            if (r_type==EnRuleType.RULE_TYPE_OUT)
            {
                for (int i = 0; i < rules_out_list.Length; i++)
                {
                    RCRule r1 = rules_out_list[i];
                    db_conn.do_command_query("UPDATE s_rules SET rule_pr =" + r1.get_rule_pr()
                    + " WHERE rule_id = " + r1.get_id()
                    + " AND rule_type = " + ((int)r_type).ToString(),  true, true);
                }
            }
            if (r_type == EnRuleType.RULE_TYPE_IN)
            {
                db_conn.get_seq_and_incr("s_in_rules_state_seq",  true);
                new REventTraceDisk("s_in_rules_state_seq повышен");
            }
            else
                if (r_type == EnRuleType.RULE_TYPE_OUT)
                {
                    db_conn.get_seq_and_incr("s_out_rules_state_seq",  true);
                    new REventTraceDisk("s_out_rules_state_seq повышен");
                }
        }
        /// <summary>
        /// получить список имен всех правил данного типа
        /// </summary>
        public void get_rule_name_list(List<string> names, EnRuleType r_type)
        {
            // The caller's list is emptied first; any type other than RULE_TYPE_IN yields the
            // outbound names.
            names.Clear();

            if (r_type == EnRuleType.RULE_TYPE_IN)
            {
                for (int i = 0; i < rules_in_list.Length; i++)
                {
                    names.Add(rules_in_list[i].get_name());
                }
                return;
            }

            for (int i = 0; i < rules_out_list.Length; i++)
            {
                names.Add(rules_out_list[i].get_name());
            }
        }
        /// <summary>
        /// сгенерировать новое имя правила
        /// </summary>
        public void generate_new_rule_name_and_id(out Int64 r_id, out Int32 r_pr, out string r_name,PsDb db_conn)
        {
            // Uses the passed connection, which hides the field of the same name. A null
            // connection leaves 0, 0 and "". Example: the sequence returns 41, so r_pr is 42 and
            // the name ends in 42.
            r_id = 0;
            r_pr = 0;
            r_name = "";

            if (db_conn == null)
                return;
            r_id = db_conn.get_seq_and_incr("s_rules_rule_id_seq",  true);
            r_pr = (Int32)(r_id + 1);
            r_name = "правило № " + (r_id + 1).ToString();
        }
        /// <summary>
        /// вернуть копии конфигураций Werba
        /// </summary>
        public Int32 get_wconfs_list(out RCWerbaConf[] _w_confs)
        {
            // The array is new, but its elements are the cached configuration objects themselves.
            _w_confs = new RCWerbaConf[w_confs.Length];
            for (int i = 0; i < _w_confs.Length; i++)
            {
                _w_confs[i] = w_confs[i];
            }
            return _w_confs.Length;
        }
        /// <summary>
        /// вернуть копии конфигураций Signa
        /// </summary>
        public Int32 get_sconfs_list(out RCSignaConf[] _s_confs)
        {
            _s_confs = new RCSignaConf[s_confs.Length];
            for (int i = 0; i < _s_confs.Length; i++)
            {
                _s_confs[i] = s_confs[i];
            }
            return _s_confs.Length;
        }
        /// <summary>
        /// вернуть копии конфигураций Crypto
        /// </summary>
        public Int32 get_crypto_confs_list(out RCCryptoConf[] _s_confs)
        {
            // The crypto list has one element when a configuration is loaded and is empty
            // otherwise.
            if (crypto_conf != null)
            {
                _s_confs = new RCCryptoConf[1];
                _s_confs[0] = crypto_conf;
                return 1;
            }
            else
            {
                _s_confs = new RCCryptoConf[0];
                return 0;
            }

        }
        public RCSignaConf get_primaty_signa_conf()
        {
            // Returns the Signa configuration only when exactly one exists; zero or several give
            // null.
            if (s_confs != null && s_confs.Length == 1)
                return s_confs[0];
            return null;
        }
        /// <summary>
        /// вернуть конфигурацию по ID
        /// </summary>
        public RCWerbaConf get_wconf_by_id(Int64 conf_id) //поиск по id
        {
            // Scans without breaking, so with duplicate ids the last match is returned.
            RCWerbaConf r_fnd = null;
            for (int i = 0; i < w_confs.Length; i++)
            {
                if (w_confs[i].get_id() == conf_id)
                {
                    r_fnd = w_confs[i];
                }
            }
            return r_fnd;
        }
        /// <summary>
        /// вернуть конфигурацию по ID
        /// </summary>
        public RCSignaConf get_sconf_by_id(Int64 conf_id) //поиск по id
        {
            RCSignaConf r_fnd = null;
            for (int i = 0; i < s_confs.Length; i++)
            {
                if (s_confs[i].get_id() == conf_id)
                {
                    r_fnd = s_confs[i];
                }
            }
            return r_fnd;
        }
        /// <summary>
        /// вернуть конфигурацию по ID
        /// </summary>
        public RCCryptoConf get_crypto_conf_by_id(Int64 conf_id) //поиск по id
        {
            if (crypto_conf != null && crypto_conf.get_id() == conf_id)
            {
                return crypto_conf;
            }
            else
                return null;
        }
        /// <summary>
        /// вернуть контакт по отпечатку
        /// </summary>
        public RCCryptoContact get_crypto_contact_by_thmb(string thmb_prt)
        {
            // An empty thumbprint never matches; otherwise the first contact with an equal
            // thumbprint is returned.
            if (thmb_prt == "")
                return null;
            for (int i = 0; i < crypto_contacts.Length; i++)
            {
                if (crypto_contacts[i].get_thumb_print() == thmb_prt)
                    return crypto_contacts[i];
            }
            return null;
        }
        /// <summary>
        /// вернуть контакт по имени
        /// </summary>
        public RCSignaContact get_scontact_by_name(string name, Int64 except_id = -1)
        {
            // except_id lets a caller check name uniqueness while editing, by skipping the
            // contact's own id; -1 disables the exclusion.
            for (int i = 0; i < s_contacts.Length; i++)
            {
                if (s_contacts[i].get_name() == name && s_contacts[i].get_id() != except_id)
                    return s_contacts[i];
            }
            return null;
        }
        /// <summary>
        /// вернуть контакт по имени
        /// </summary>
        public RCWerbaContact get_wcontact_by_name(string name, Int64 except_id = -1)
        {
            for (int i = 0; i < w_contacts.Length; i++)
            {
                if (w_contacts[i].get_name() == name && w_contacts[i].get_id() != except_id)
                    return w_contacts[i];
            }
            return null;
        }
        /// <summary>
        /// вернуть контакт подписи старого типа (из альяса)
        /// </summary>
        public RCSignaContact get_scontact_by_alias(string alias)
        {
            RCSignaContact r_fnd = null;

            string conf_name = "";
            string cont_name = "";
            // The alias is split into contact and configuration names; the contact is then looked
            // up only inside the last configuration with that name.
            RCSignaContact.parse_alias(alias, out cont_name, out conf_name);
            RCSignaConf target_conf = null;
            for (int i = 0; i < s_confs.Length; i++)
            {
                if (s_confs[i].get_name() == conf_name)
                {
                    target_conf = s_confs[i];
                }
            }
            if (target_conf != null)
            {
                r_fnd = target_conf.get_contact_by_name(cont_name);
            }
            return r_fnd;
        }
        /// <summary>
        /// вернуть контакт подписи старого типа (из альяса)
        /// </summary>
        public RCCryptoContact get_crypto_contact_by_alias(string alias)
        {
            RCCryptoContact r_fnd = null;

            string conf_name = "";
            string cont_name = "";
            // The alias's configuration name must equal the single crypto configuration's name;
            // otherwise the result is null.
            RCCryptoContact.parse_alias(alias, out cont_name, out conf_name);
            if (crypto_conf == null)
                return null;

            if (crypto_conf.get_name() == conf_name)
            {
                r_fnd = crypto_conf.get_contact_by_name(cont_name);
            }
            return r_fnd;
        }
        /// <summary>
        /// вернуть контакт подписи старого типа (из альяса)
        /// </summary>
        public RCWerbaContact get_wcontact_by_alias(string alias)
        {
            RCWerbaContact r_fnd = null;

            string conf_name = "";
            string cont_name = "";
            RCWerbaContact.parse_alias(alias, out cont_name, out conf_name);
            RCWerbaConf target_conf = null;
            for (int i = 0; i < w_confs.Length; i++)
            {
                if (w_confs[i].get_name() == conf_name)
                {
                    target_conf = w_confs[i];
                }
            }
            if (target_conf != null)
            {
                r_fnd = target_conf.get_contact_by_name(cont_name);
            }
            return r_fnd;
        }
        /// <summary>
        /// разбор строки вида 123#234
        /// </summary>
        public static void parse_crypt_ab_code(string stc, out int config_id, out int contact_id)
        {
            // Both outputs stay -1 unless '#' appears after the first character. Example:
            // "123#234" gives 123 and 234; "#5" gives -1 and -1; "abc#7" gives 0 and 7, since a
            // failed TryParse writes 0.
            config_id = -1;
            contact_id = -1;
            if (stc.IndexOf('#') > 0)
            {
                Int32 i1 = stc.IndexOf('#');
                string c_id = stc.Substring(0, i1);
                string s_id = stc.Substring(i1 + 1);
                int.TryParse(c_id, out config_id);
                int.TryParse(s_id, out contact_id);
            }
        }
        /// <summary>
        /// вернуть контакт подписи по коду в формате 123#234
        /// </summary>
        public RCCryptoContact get_crypto_contact_by_strcode(string stc)
        {
            // An empty code or a missing crypto configuration gives null; the configuration part
            // must equal that configuration's id before the contact is looked up by id.
            if (stc == "")
                return null; //контакт не указан
            if (crypto_conf == null)
                return null;

            if (stc.IndexOf('#') > 0)
            {
                Int32 i1 = stc.IndexOf('#');
                string c_id = stc.Substring(0, i1);
                string s_id = stc.Substring(i1 + 1);
                Int32 config_id = 0;
                Int32 contact_id = 0;
                int.TryParse(c_id, out config_id);
                int.TryParse(s_id, out contact_id);
                //ищем конфигурацию
                if (crypto_conf.get_id() == config_id) //нельзя первый уровень объектов эквив. по ID делать
                {
                    return crypto_conf.get_contact_by_id(contact_id);
                }
            }
            return null; //контакт не указан
        }
        /// <summary>
        /// вернуть контакт подписи по коду в формате 123#234
        /// </summary>
        public RCSignaContact get_scontact_by_strcode(string stc)
        {
            // Returns the contact from the first Signa configuration whose id matches the part
            // before '#'; a code without a '#' after the first character gives null.
            if (stc.IndexOf('#') > 0)
            {
                Int32 i1 = stc.IndexOf('#');
                string c_id = stc.Substring(0, i1);
                string s_id = stc.Substring(i1 + 1);
                Int32 config_id = 0;
                Int32 contact_id = 0;
                int.TryParse(c_id, out config_id);
                int.TryParse(s_id, out contact_id);
                //ищем конфигурацию
                for (int i = 0; i < s_confs.Length; i++)
                {
                    if (s_confs[i].get_id() == config_id) //нельзя первый уровень объектов эквив. по ID делать
                    {
                        return s_confs[i].get_contact_by_id(contact_id);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// вернуть контакт шифрования по коду в формате 123#234
        /// </summary>
        public RCWerbaContact get_wcontact_by_strcode(string stc)
        {
            // Werba counterpart of get_scontact_by_strcode, with the same parsing rules.
            if (stc.IndexOf('#') > 0)
            {
                Int32 i1 = stc.IndexOf('#');
                string c_id = stc.Substring(0, i1);
                string s_id = stc.Substring(i1 + 1);
                Int32 config_id = 0;
                Int32 contact_id = 0;
                int.TryParse(c_id, out config_id);
                int.TryParse(s_id, out contact_id);
                //ищем конфигурацию
                for (int i = 0; i < w_confs.Length; i++)
                {
                    if (w_confs[i].get_id() == config_id) //нельзя первый уровень объектов эквив. по ID делать
                    {
                        return w_confs[i].get_contact_by_id(contact_id);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// вернуть конфигурацию по имени
        /// </summary>
        public RCWerbaConf get_wconf_by_name(string name, Int64 except_id = -1) //поиск по имени
        {
            // First Werba configuration with the name, skipping except_id so an edited
            // configuration does not clash with itself.
            for (int i = 0; i < w_confs.Length; i++)
            {
                if (w_confs[i].get_name() == name && w_confs[i].get_id() != except_id)
                    return w_confs[i];
            }
            return null;
        }
        /// <summary>
        /// вернуть конфигурацию по имени
        /// </summary>
        public RCSignaConf get_sconf_by_name(string name) //поиск по имени
        {
            // Unlike the Werba version, there is no id exclusion here.
            for (int i = 0; i < s_confs.Length; i++)
            {
                if (s_confs[i].get_name() == name)
                    return s_confs[i];
            }
            return null;
        }
        /// <summary>
        /// вернуть конфигурацию по имени
        /// </summary>
        public RCCryptoConf get_crypto_conf_by_name(string name) //поиск по имени
        {
            if (crypto_conf != null && crypto_conf.get_name() == name)
                return crypto_conf;
            return null;
        }
        /// <summary>
        /// список исходящих правил для плагина РЭП
        /// идентификатор + имя правила
        /// </summary>
        public SortedList<string, string> get_rules_epvv_in_compatible_list_guids()
        {
            // Both inbound and outbound rules are scanned, keyed by guid; an outbound rule with
            // the same guid overwrites the inbound entry.
            SortedList<string, string> ret_val = new SortedList<string, string>();
            for (int i = 0; i < rules_in_list.Length; i++)
            {
                if (rules_in_list[i].is_epvv_in_compatible())
                    ret_val[rules_in_list[i].get_guid()] =rules_in_list[i].get_name();
            }
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                if (rules_out_list[i].is_epvv_in_compatible())
                    ret_val[rules_out_list[i].get_guid()] = rules_out_list[i].get_name();
            }
            return ret_val;
        }
        public string get_rule_name_by_guid(string guid_st)
        {
            // Returns the name of the first rule with the guid, inbound first, or an empty string.
            for (int i = 0; i < rules_in_list.Length; i++)
            {
                if (rules_in_list[i].get_guid() == guid_st)
                    return rules_in_list[i].get_name();
            }
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                if (rules_out_list[i].get_guid() == guid_st)
                    return rules_out_list[i].get_name();
            }
            return "";
        }
        /// <summary>
        /// вернуть правило по ID (для того,чтобы сразу получить вложенные op)
        /// </summary>
        public RCRule get_rule_by_id(Int64 except_id)
        {
            // Either array may still be null before loading; the first id match, inbound first, is
            // returned as the live object.
            if (rules_in_list != null)
            {
                for (int i = 0; i < rules_in_list.Length; i++)
                {
                    if (rules_in_list[i].get_id() == except_id)
                        return rules_in_list[i];
                }
            }
            if (rules_out_list != null)
            {
                for (int i = 0; i < rules_out_list.Length; i++)
                {
                    if (rules_out_list[i].get_id() == except_id)
                        return rules_out_list[i];
                }
            }
            return null;
        }
        /// <summary>
        /// вернуть правило по имени (для того,чтобы сразу получить вложенные op)
        /// </summary>
        public RCRule get_rule_by_name(string name, Int64 except_id = -1)
        {
            // The except_id exclusion lets a rename check ignore the rule being renamed.
            if (rules_in_list != null)
            {
                for (int i = 0; i < rules_in_list.Length; i++)
                {
                    if (rules_in_list[i].get_name() == name && rules_in_list[i].get_id() != except_id)
                        return rules_in_list[i];
                }
            }
            if (rules_out_list != null)
            {
                for (int i = 0; i < rules_out_list.Length; i++)
                {
                    if (rules_out_list[i].get_name() == name && rules_out_list[i].get_id() != except_id)
                        return rules_out_list[i];
                }
            }
            return null;
        }
        /// <summary>
        /// добавить новое правило - рекомендуется перед этим сохранить в БД
        /// </summary>
        public void add_new_rule(RCRule r1)
        {
            // The rule is appended at the end of its list regardless of its rule_pr; a type that
            // is neither IN nor OUT is ignored.
            RCRule[] tmp = null;
            if (r1.get_rule_type() == EnRuleType.RULE_TYPE_IN)
            {
                tmp = new RCRule[rules_in_list.Length + 1];
                for (int i = 0; i < rules_in_list.Length; i++)
                {
                    tmp[i] = rules_in_list[i];
                }
                tmp[rules_in_list.Length] = r1;
                rules_in_list = tmp;
            }
            if (r1.get_rule_type() == EnRuleType.RULE_TYPE_OUT)
            {
                tmp = new RCRule[rules_out_list.Length + 1];
                for (int i = 0; i < rules_out_list.Length; i++)
                {
                    tmp[i] = rules_out_list[i];
                }
                tmp[rules_out_list.Length] = r1;
                rules_out_list = tmp;
            }
        }
        /// <summary>
        /// передвинуть правило вверх или вниз
        /// </summary>
        public Boolean move_rule_pr(RCRule r1, Boolean dir)
        {
            EnRuleType rt = r1.get_rule_type();
            Int32 moved_pr = -1;
            Int32 moved_pos = -1;
            Int32 current_pr = -1;
            Int32 current_pos = -1;
            RCRule[] list = null;
            if (rt == EnRuleType.RULE_TYPE_IN)
                list = rules_in_list;
            if (rt == EnRuleType.RULE_TYPE_OUT)
                list = rules_out_list;
            if (list == null) return false;

            // Up finds the other rule with the highest priority below r1's; down finds the lowest
            // above it, starting from 999000, so priorities at or above that are never chosen.
            // Example: [10,20,30] moving 30 up picks 20, then priorities and positions swap.
            if (dir)//TRUE - вверх, FALSE - вниз
            {
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i] != r1)
                    {
                        if (list[i].get_rule_pr() < r1.get_rule_pr())
                            if (list[i].get_rule_pr() > moved_pr)
                            {
                                moved_pr = list[i].get_rule_pr();
                                moved_pos = i;
                            }
                    }
                    else
                    {
                        current_pos = i;
                        current_pr = r1.get_rule_pr();
                    }
                }
            }
            else
            {
                moved_pr = 999000;
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i] != r1)
                    {
                        if (list[i].get_rule_pr() > r1.get_rule_pr())
                            if (list[i].get_rule_pr() < moved_pr)
                            {
                                moved_pr = list[i].get_rule_pr();
                                moved_pos = i;
                            }
                    }
                    else
                    {
                        current_pos = i;
                        current_pr = r1.get_rule_pr();
                    }
                }
            }
            // Nothing changes when r1 is not in the list or has no neighbour in that direction.
            // The swap is only in memory; save_rule_pr_to_db writes it.
            if ((current_pos >= 0) && (moved_pos >= 0) && (current_pos != moved_pos))
            {
                list[moved_pos].set_rule_pr(current_pr);
                list[current_pos].set_rule_pr(moved_pr);

                RCRule rr = list[current_pos];
                list[current_pos] = list[moved_pos];
                list[moved_pos] = rr;

                return true;
            }
            else
                return false;

        }
        /// <summary>
        /// удалить правило по имени
        /// </summary>
        public Boolean delete_rule_by_name(string name, Int64 id = -1) //поиск по имени
        {
            // A given id takes precedence over the name. The database row is deleted before the
            // cached array shrinks, matched by reference, and then the type's index and sequence
            // are raised.
            if (db_conn == null || !is_db_blocked_now)
                return false;
            RCRule fnd_r = null;
            if (id != -1)
                fnd_r = get_rule_by_id(id);
            else
                fnd_r = get_rule_by_name(name, -1);
            if (fnd_r == null)
                return false;

            fnd_r.del_from_db(db_conn);
            RCfData_Indexes tmp_ind = null;
            if (fnd_r.get_rule_type() == EnRuleType.RULE_TYPE_IN)
            {
                if (rules_in_list.Length != 0)
                {
                    RCRule[] tmp_r_array = new RCRule[rules_in_list.Length - 1];
                    Int32 j = 0;
                    for (int i = 0; i < rules_in_list.Length; i++)
                    {
                        if (rules_in_list[i] != fnd_r)
                        {
                            tmp_r_array[j] = rules_in_list[i];
                            j++;
                        }
                    }
                    rules_in_list = tmp_r_array;
                }
                tmp_ind = indexes_in_rules;
            }
            if (fnd_r.get_rule_type() == EnRuleType.RULE_TYPE_OUT)
            {
                if (rules_out_list.Length != 0)
                {
                    RCRule[] tmp_r_array = new RCRule[rules_out_list.Length - 1];
                    Int32 j = 0;
                    for (int i = 0; i < rules_out_list.Length; i++)
                    {
                        if (rules_out_list[i] != fnd_r)
                        {
                            tmp_r_array[j] = rules_out_list[i];
                            j++;
                        }
                    }
                    rules_out_list = tmp_r_array;
                }
                tmp_ind = indexes_out_rules;
            }
            if (tmp_ind != null)
            {
                tmp_ind.inc();
            }

            if (fnd_r.get_rule_type() == EnRuleType.RULE_TYPE_IN)
            {
                db_conn.get_seq_and_incr("s_in_rules_state_seq", true);
                new REventTraceDisk("s_in_rules_state_seq повышен");
            }
            else
                if (fnd_r.get_rule_type() == EnRuleType.RULE_TYPE_OUT)
                {
                    db_conn.get_seq_and_incr("s_out_rules_state_seq", true);
                    new REventTraceDisk("s_out_rules_state_seq повышен");
                }
            return true;
        }
        /// <summary>
        /// загрузить список входящих правил
        /// (копия)
        /// </summary>
        public Int32 load_in_rules_list(out RCRule[] in_list)
        {
            // The array is new, but its elements are the live rule objects; null and 0 before
            // rules are loaded.
            in_list = null;
            if (rules_in_list == null)
                return 0;
            in_list = new RCRule[rules_in_list.Length];
            for (int i = 0; i < rules_in_list.Length; i++)
            {
                in_list[i] = (rules_in_list[i]);
            }
            return rules_in_list.Length;
        }
        /// <summary>
        /// загрузить список исходящих правил
        /// (копия)
        /// </summary>
        public int load_out_rules_list(out RCRule[] out_list)
        {
            // Outbound counterpart of load_in_rules_list.
            out_list = null;
            if (rules_out_list == null)
                return 0;
            out_list = new RCRule[rules_out_list.Length];
            for (int i = 0; i < rules_out_list.Length; i++)
            {
                out_list[i] = (rules_out_list[i]);
            }
            return rules_out_list.Length;
        }

        /// <summary>
        /// экранирование строкового значения для вставки в SQL-литерал
        /// </summary>
        protected static string sql_str(string s)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal; null
            // stays null.
            return s == null ? null : s.Replace("'", "''");
        }

        /// <summary>
        /// Static, so the lock in begin_db_work and end_db_work is shared by every RCfData instance
        /// in the process.
        /// </summary>
        protected static RLocker fdata_db_locker = new RLocker("fdata_db_locker");
    }
}
