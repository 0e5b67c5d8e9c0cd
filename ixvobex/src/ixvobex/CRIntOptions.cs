/*
 * Holds the main window's per-user view settings: one filter object per message tab, the event and
 * rule filters, the chosen tab of each section and the two rule-subsystem flags. They are backed
 * by a client config or, on a server, by a server config. The client constructor parses the
 * config's tree-filter XML and then moves the messages tab away from any section the current user
 * cannot see. Getters return new filter objects built under _lock, and setters copy values into
 * the stored filters. flush_config_on_disk writes the filters and the messages tab back in the XML
 * shape load_tree_filters_from_xml reads.
 */
using System;
using System.IO;
using System.Xml;

namespace ixvobex
{
    /// <summary>
    /// Most members read and change the stored filters and tabs under _lock. The visibility checks,
    /// post_load_config and the tab-to-filter mapping in get_actual_msg_list_filter and
    /// set_messages_filter_new_state read fields without it. Filters for a section the user has no
    /// right to are still held in memory; they are only left out when the config is written.
    /// </summary>
    class CRIntOptions
    {
        //---------------------------------------------------------------
        //  Всякие ф-ры, которыми пользователь хочет фильтровать события
        //---------------------------------------------------------------
        //  03_07_2020
        protected RCFilter evt_main_filter = null;
        // 04 07 2020
        protected RCFilter evt_custom_filter = null;
        //
        protected RCMFilter msg_out_filter = null;
        /// <summary>
        /// Filled from an RCMFilter element whose base type is MSG_FILTER_IN, or from the default
        /// when the saved XML is empty. Unlike the per-law filters below, it gets no fallback when
        /// non-empty XML lacks such an element.
        /// </summary>
        protected RCMFilter msg_in_filter = null;
        //--------
        protected RCFnsFilter fns_440_in_filter = null;
        /// <summary>
        /// With fns_440_in_filter, this forms the pair for the two 440 tabs. Both are dropped from
        /// the saved XML when the user has no 440 right, so the next load recreates their defaults.
        /// </summary>
        protected RCFnsFilter fns_440_out_filter = null;
        /// <summary>
        /// The 311 pair follows the same rule as the 440 pair, keyed by the 311 right and by the
        /// MSG_FILTER_311_IN and MSG_FILTER_311_OUT base types.
        /// </summary>
        protected RCFnsFilter fns_311_in_filter = null;
        protected RCFnsFilter fns_311_out_filter = null;
        //
        protected RC4512Filter f_4512_presend_filter = null; //  на «подготовку к отправке»
        /// <summary>
        /// Each of the four 4512 filters matches one TAB_MODE_4512_* value. On load it is picked by
        /// get_filter_base_type, not by the order of the elements.
        /// </summary>
        protected RC4512Filter f_4512_sending_filter = null; //  на «отправка»
        protected RC4512Filter f_4512_inwork_filter = null; //  на «в работе»
        protected RC4512Filter f_4512_archive_filter = null; //  на «архив»
        //
        protected RC1459Filter f_1459_inbox_filter = null; // Входящие #1459
        protected RC1459Filter f_1459_absout_filter = null; // АБС-Исходящие #1459
        protected RC1459Filter f_1459_trout_filter = null;  // ТР-Исходящие #1459
        protected RC1459Filter f_1459_archive_filter = null; // архив #1459
        //
        protected RCKycFilter f_kyc_in_filter = null; // фильтр для входящих Пакетов по Делу
        /// <summary>
        /// Both kyc filters are built with their MSG_FILTER_KYC_* base type when absent, and
        /// set_new_kyc_filter routes incoming filters by that same type.
        /// </summary>
        protected RCKycFilter f_kyc_out_filter = null; //фильтр для исходящих Пакетов по Делу
        //
        protected RC5930Filter f_5930_in_filter = null; // фильтр для входящих 5930-ФЗ
        /// <summary>
        /// The 5930 pair is built with MSG_FILTER_5930_IN and _OUT as its base type, which decides
        /// where set_new_5930_filter and set_messages_filter_new_state store a change.
        /// </summary>
        protected RC5930Filter f_5930_out_filter = null; // фильтр для исходящих 5930-ФЗ
        //
        protected RCPifFilter pif_out_filter = null;
        //
        //--------
        protected RCMFilter msg_in_cb4_filter = null;
        //
        protected RCRFilter rule_filter = null; // общий фильтр для списка задач/правил выполнения
        //  => rule_s_filter
        protected RCRFilter rule_s_filter = null; // доп фильтр на выборку из таблицы ЗАДАЧИ
        //--------------------------------
        protected RCLocalConfig local_config = null; //  Локальный конфиг клиента
        /// <summary>
        /// The constructors set exactly one of local_config and local_srv_config. Members that
        /// serve both modes, such as get_arj_app_path and get_current_db_config, test which one is
        /// non-null.
        /// </summary>
        protected RCLocalServConfig local_srv_config = null; //  Или только сервер

        //--------------------------------
        protected RLocker _lock = new RLocker("CRIntOptions");

        //---------------------------------------------------------
        //   Режим правил
        //---------------------------------------------------------
        private EnMainTabMode tab_mod_rules = EnMainTabMode.TAB_MODE_RULES_SEARCH;

        //  tab_mod_messages может быть TAB_MODE_MESSAGES_IN, TAB_MODE_MESSAGES_OUT, 

        private EnMainTabMode tab_mod_messages = EnMainTabMode.TAB_MODE_MESSAGES_OUT;
        //
        //  Раздел выбранный по умолчанию
        //
        private EnMainTabSection tab_mod_main = EnMainTabSection.TAB_SECTION_EVENTS;


        //--------------------------
        private bool inrules_active = false; // состояние подсистемы входящих правил 
        /// <summary>
        /// Both flags are copied from local_config.InRulesActive and OutRulesActive in
        /// full_reload_config and written back at the start of flush_config_on_disk. No member here
        /// changes them otherwise.
        /// </summary>
        private bool outrules_active = false; // состояние подсистемы исходящих правил 

        //--------------------------
        public CRIntOptions(RCLocalServConfig lcs)
        {
            // Server mode keeps local_config null, so no filter is parsed and post_load_config
            // does not run. flush_config_on_disk returns at once, get_panel_split_width reports 0,
            // and set_panel_split_width does nothing. A new RCLocalServConfig is built from lcs.
            local_config = null;

            //  работаем с базой...
            local_srv_config = new RCLocalServConfig(lcs);
        }
        //
        //   Конструктор по умолчанию + загрузка конфига с локального...
        //
        public CRIntOptions(RCLocalConfig lc)
        {
            // The order matters. full_reload_config sets tab_mod_messages from the saved XML, and
            // post_load_config then checks that value against the user's rights. Swapping the
            // calls would check the field's initial TAB_MODE_MESSAGES_OUT instead of the saved
            // tab.
            full_reload_config(lc);
            post_load_config(); // делаем то, что надо после основной загрузки конфига
        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_mpso_visible()
        {

            // Each visibility check asks TrGlobal's current user data on every call and caches
            // nothing, so a change in rights shows up at the next call. post_load_config combines
            // these eight checks.
            return TrGlobal.get_user_data().is_mpso_avail();
        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_311_visible()
        {
            return TrGlobal.get_user_data().is_311_avail();

        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_440_visible()
        {
            return TrGlobal.get_user_data().is_440_avail();
        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_pif5_visible()
        {
            return TrGlobal.get_user_data().is_pif_avail();
        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_4512_visible()
        {
            return TrGlobal.get_user_data().is_4512gui_avail();
        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_1459_visible()
        {
            return TrGlobal.get_user_data().is_1459_avail();
        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_kyc_visible()
        {
            return TrGlobal.get_user_data().is_kyc_avail();
        }
        //
        //   Видно ли это окно вообще
        //
        public bool is_5930_visible()
        {
            return TrGlobal.get_user_data().is_5930_avail();
        }
        //
        //   Что делаем после загрузки конфига
        //
        protected void post_load_config()
        {
            // fl_need_move is set only when the current messages tab belongs to a section whose
            // visibility check fails. A tab outside every group tested below, such as
            // TAB_MODE_MESSAGES_IN_CB4, never causes a move.
            bool fl_need_move = false;

            //
            //  1. Если сейчас режим просмотра, которого не должно быть - то переходим
            //     в другой...
            //
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_MESSAGES_IN ||
                tab_mod_messages == EnMainTabMode.TAB_MODE_MESSAGES_OUT)
            {
                // Both plain message tabs, 1 and 10, depend on the mpso right.
                if (!is_mpso_visible())
                {
                    fl_need_move = true;
                }
            }
            else
            {
                // The groups are tested in a chain of else branches, so only the group that holds
                // the current tab is checked, and only against its own right.
                if (tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_311_OUT ||
                    tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_311_IN)
                {
                    if (!is_311_visible())
                    {
                        fl_need_move = true;
                    }
                }
                else
                {
                    if (tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_440_OUT ||
                        tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_440_IN)
                    {
                        if (!is_440_visible())
                        {
                            fl_need_move = true;
                        }
                    }
                    else
                    {
                        if (tab_mod_messages == EnMainTabMode.TAB_MODE_PIF5_OUT)
                        {
                            if (!is_pif5_visible())
                            {
                                fl_need_move = true;
                            }
                        }
                        else
                        {
                            // All four 4512 tabs share the single 4512 right, so losing it moves
                            // the tab even if it sat on the archive.
                            if (tab_mod_messages == EnMainTabMode.TAB_MODE_4512_ARCHIVE ||
                                tab_mod_messages == EnMainTabMode.TAB_MODE_4512_INWORK ||
                                tab_mod_messages == EnMainTabMode.TAB_MODE_4512_PRESEND ||
                                tab_mod_messages == EnMainTabMode.TAB_MODE_4512_SENDING)
                            {
                                if (!is_4512_visible())
                                {
                                    fl_need_move = true;
                                }
                            }
                            else
                            {
                                //
                                //  1459
                                //
                                if (tab_mod_messages == EnMainTabMode.TAB_MODE_1459_INBOX ||
                                    tab_mod_messages == EnMainTabMode.TAB_MODE_1459_ABS_OUT ||
                                    tab_mod_messages == EnMainTabMode.TAB_MODE_1459_TR_OUT ||
                                    tab_mod_messages == EnMainTabMode.TAB_MODE_1459_ARCHIVE)
                                {
                                    if (!is_1459_visible())
                                    {
                                        fl_need_move = true;
                                    }
                                }
                                else
                                {
                                    //  Пакет по Делу (KYC)
                                    if (tab_mod_messages == EnMainTabMode.TAB_MODE_KYC_IN ||
                                        tab_mod_messages == EnMainTabMode.TAB_MODE_KYC_OUT)
                                    {
                                        if (!is_kyc_visible())
                                        {
                                            fl_need_move = true;
                                        }
                                    }
                                    else
                                    {
                                        //  5930-ФЗ
                                        if (tab_mod_messages == EnMainTabMode.TAB_MODE_5930_IN ||
                                            tab_mod_messages == EnMainTabMode.TAB_MODE_5930_OUT)
                                        {
                                            if (!is_5930_visible())
                                            {
                                                fl_need_move = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                }
            }
            //
            //   Надо двигаться!!! => ищем что видно
            //
            if (fl_need_move)
            {

                // The fallback order is mpso, 440, 311, pif5, 4512, 1459, kyc, 5930, which differs
                // from the order of the checks above, and the first visible section wins. Example:
                // a saved tab of 201 (311 out), with no 311 and no mpso right but with the 440
                // right, ends on 211 (440 out). If no section is visible, the tab is left
                // unchanged.
                if (is_mpso_visible())
                {
                    // Each fallback lands on one fixed tab of its section: out for messages, 440,
                    // 311, pif5 and 5930, presend for 4512, inbox for 1459 and in for kyc.
                    tab_mod_messages = EnMainTabMode.TAB_MODE_MESSAGES_OUT;
                    return;
                }

                if (is_440_visible())
                {
                    tab_mod_messages = EnMainTabMode.TAB_MODE_FNS_440_OUT;
                    return;
                }

                if (is_311_visible())
                {
                    tab_mod_messages = EnMainTabMode.TAB_MODE_FNS_311_OUT;
                    return;
                }

                if (is_pif5_visible())
                {
                    tab_mod_messages = EnMainTabMode.TAB_MODE_PIF5_OUT;
                    return;
                }

                if (is_4512_visible())
                {
                    tab_mod_messages = EnMainTabMode.TAB_MODE_4512_PRESEND;
                    return;
                }

                if (is_1459_visible())
                {
                    tab_mod_messages = EnMainTabMode.TAB_MODE_1459_INBOX;
                    return;
                }

                if (is_kyc_visible())
                {
                    tab_mod_messages = EnMainTabMode.TAB_MODE_KYC_IN;
                    return;
                }

                if (is_5930_visible())
                {

                    tab_mod_messages = EnMainTabMode.TAB_MODE_5930_OUT;
                    return;
                }
            }

        }
        //
        //
        //
        private void load_tree_filters_from_xml(String xml_str)
        {

            //-------------------------------------------
            //  дефолтные значения....
            //
            fns_440_in_filter = null;
            // Only the per-law filters are nulled before parsing. The message, cb4, event and pif
            // filters keep their previous objects unless the XML or the empty-string branch
            // replaces them, which matters when full_reload_config runs a second time.
            fns_440_out_filter = null;
            //
            fns_311_in_filter = null;
            fns_311_out_filter = null;
            //
            f_4512_archive_filter = null;
            f_4512_inwork_filter = null;
            f_4512_presend_filter = null;
            f_4512_sending_filter = null;
            //
            f_1459_inbox_filter = null;
            f_1459_trout_filter = null;
            f_1459_archive_filter = null;
            f_1459_absout_filter = null;
            //
            f_kyc_in_filter = null;
            f_kyc_out_filter = null;
            //
            f_5930_in_filter = null;
            f_5930_out_filter = null;

            // An empty string means nothing was saved. Every tree filter gets its default, and the
            // method returns before any XML is parsed, so the fallback block at the end is not
            // reached and tab_mod_messages is left as it was.
            if (xml_str == "")
            {

                msg_in_filter = new RCMFilter(RCMFilter.get_default_msg_in_filter());
                msg_out_filter = new RCMFilter(RCMFilter.get_default_msg_out_filter());
                msg_in_cb4_filter = new RCMFilter(RCMFilter.get_default_msg_in_cb4_filter());
                //---
                evt_main_filter = new RCFilter(RCFilter.get_default_evt_filter());
                //---
                fns_440_in_filter = new RCFnsFilter(RCFnsFilter.get_default_440_in_filter());
                fns_440_out_filter = new RCFnsFilter(RCFnsFilter.get_default_440_out_filter());
                //
                fns_311_in_filter = new RCFnsFilter(RCFnsFilter.get_default_311_in_filter());
                fns_311_out_filter = new RCFnsFilter(RCFnsFilter.get_default_311_out_filter());
                //
                pif_out_filter = new RCPifFilter(RCPifFilter.get_default_pif_out_filter());
                //
                f_4512_archive_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_ARCHIVE);
                // The 4512, 1459, kyc and 5930 filters are built from their base type alone. That
                // type later routes them in load, save, set_new_* and
                // set_messages_filter_new_state.
                f_4512_inwork_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_INWORK);
                f_4512_presend_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_PRESEND);
                f_4512_sending_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_SENDING);
                //
                //   Инициализируем состояния фильтров
                //
                f_1459_inbox_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_INBOX);
                f_1459_absout_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_ABS_OUT);
                f_1459_trout_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_TR_OUT);
                f_1459_archive_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_ARCHIVE);
                //
                //   Инициализируем состояния фильтров
                //  добавили 09 01 23 =>
                f_kyc_in_filter = new RCKycFilter(EFilterBaseType.MSG_FILTER_KYC_IN);
                f_kyc_out_filter = new RCKycFilter(EFilterBaseType.MSG_FILTER_KYC_OUT);
                //
                //   Инициализируем состояния фильтров
                //  добавили 09 01 23 =>
                f_5930_in_filter = new RC5930Filter(EFilterBaseType.MSG_FILTER_5930_IN);
                f_5930_out_filter = new RC5930Filter(EFilterBaseType.MSG_FILTER_5930_OUT);

                return;
            }

            // XmlDocument.Load reads from a StringReader over the string. Malformed XML throws
            // XmlException out of this method and, through full_reload_config, out of the client
            // constructor. The lock statement still releases _lock.
            XmlDocument x_doc = new XmlDocument();
            StringReader sr = new StringReader(xml_str);
            x_doc.Load(sr);

            // Only the first TreeFilters element is read. If there is none, the indexer yields
            // null and the method returns here, before the fallback block, so the fields reset
            // above keep their null values.
            XmlNode node_lst = x_doc.GetElementsByTagName("TreeFilters")[0];

            if (node_lst == null)
            {
                return;
            }

            XmlElement el = null;

            // Children are handled in document order, and each is matched by its name prefix. When
            // two elements resolve to the same field, the later one wins.
            for (Int32 i = 0; i < node_lst.ChildNodes.Count; i++)
            {
                // The cast expects element children only. The line breaks flush_config_on_disk
                // writes are insignificant whitespace that XmlDocument drops by default, but a
                // comment node inside TreeFilters would make the cast throw InvalidCastException.
                el = (XmlElement)node_lst.ChildNodes[i];

                //-- Входящий фильтр
                if (el.Name.StartsWith("RCMFilter"))
                {
                    // One RCMFilter element name covers three fields, and the parsed base type
                    // chooses msg_in_filter, msg_out_filter or msg_in_cb4_filter. Any other base
                    // type is parsed and then discarded.
                    RCMFilter fc1 = new RCMFilter((el).OuterXml);


                    if (fc1.get_base_type() == EFilterBaseType.MSG_FILTER_IN)
                    {
                        msg_in_filter = fc1;
                    }
                    //  Исходящий фильтр
                    if (fc1.get_base_type() == EFilterBaseType.MSG_FILTER_OUT)
                    {
                        msg_out_filter = fc1;
                    }
                    //  входящий по инцидентам фильтр
                    if (fc1.get_base_type() == EFilterBaseType.MSG_FILTER_CB4_IN)
                    {
                        msg_in_cb4_filter = fc1;
                    }
                }

                // The four FNS filters are routed by get_base_type, while the 4512 and later
                // families below use get_filter_base_type. An FNS element with an unlisted type is
                // dropped.
                if (el.Name.StartsWith("RCFnsFilter"))
                {
                    RCFnsFilter fc = new RCFnsFilter((el).OuterXml);
                    if (fc.get_base_type() == EFilterBaseType.MSG_FILTER_311_IN)
                    {
                        fns_311_in_filter = fc;
                    }
                    if (fc.get_base_type() == EFilterBaseType.MSG_FILTER_311_OUT)
                    {
                        fns_311_out_filter = fc;
                    }
                    if (fc.get_base_type() == EFilterBaseType.MSG_FILTER_440_IN)
                    {
                        fns_440_in_filter = fc;
                    }
                    if (fc.get_base_type() == EFilterBaseType.MSG_FILTER_440_OUT)
                    {
                        fns_440_out_filter = fc;
                    }
                }
                //---
                //   Новый фильтр 4512-ФЗ
                //
                if (el.Name.StartsWith("RC4512Filter"))
                {
                    // Each 4512 element is parsed from its full OuterXml, so the filter's
                    // constructor sees its own tag and attributes, not just the inner content.
                    RC4512Filter fc = new RC4512Filter((el).OuterXml);
                    //
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
                    {
                        f_4512_archive_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_INWORK)
                    {
                        f_4512_inwork_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_PRESEND)
                    {
                        f_4512_presend_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_4512_SENDING)
                    {
                        f_4512_sending_filter = fc;
                    }
                }

                //---
                //   Новый фильтр 1459-ФЗ
                //
                if (el.Name.StartsWith("RC1459Filter"))
                {
                    RC1459Filter fc = new RC1459Filter((el).OuterXml);
                    //
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_INBOX)
                    {
                        f_1459_inbox_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
                    {
                        f_1459_absout_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
                    {
                        f_1459_trout_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
                    {
                        f_1459_archive_filter = fc;
                    }
                }

                //add 10 01 23 =>
                //---
                //   Новый фильтр Пакет по Делу (KYC)
                //
                if (el.Name.StartsWith("RCKycFilter"))
                {
                    RCKycFilter fc = new RCKycFilter((el).OuterXml);
                    //
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_KYC_IN)
                    {
                        f_kyc_in_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_KYC_OUT)
                    {
                        f_kyc_out_filter = fc;
                    }
                }

                //
                //   Новый фильтр 5930-ФЗ
                //
                if (el.Name.StartsWith("RC5930Filter"))
                {
                    RC5930Filter fc = new RC5930Filter((el).OuterXml);
                    //
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_5930_IN)
                    {
                        f_5930_in_filter = fc;
                    }
                    if (fc.get_filter_base_type() == EFilterBaseType.MSG_FILTER_5930_OUT)
                    {
                        f_5930_out_filter = fc;
                    }
                }

                //
                //  фильтр ПИФ5 - для использования в срезах
                //
                if (el.Name.StartsWith("RCPifFilter"))
                {
                    // The pif filter is not routed by type: any element whose name starts with
                    // RCPifFilter replaces pif_out_filter.
                    String fc_xml = (el).OuterXml;
                    pif_out_filter = new RCPifFilter(fc_xml);
                }

                //-- режим вкладки сообщений
                if (el.Name.StartsWith("TabModMessages"))
                {
                    // The tab is stored as its integer enum value. Int32.Parse throws
                    // FormatException on non-numeric text, and the cast accepts any integer, even
                    // one no EnMainTabMode member has.
                    tab_mod_messages = (EnMainTabMode)Int32.Parse(el.InnerText.Trim());

                    // Values 2, 3 and 4 belong to the events and rules sections, not to the
                    // messages section, so they become 10 (TAB_MODE_MESSAGES_OUT).
                    // post_load_config later checks that the result is visible.
                    if (tab_mod_messages == EnMainTabMode.TAB_MODE_EVENTS ||
                        tab_mod_messages == EnMainTabMode.TAB_MODE_RULES_EDT ||
                        tab_mod_messages == EnMainTabMode.TAB_MODE_RULES_SEARCH)
                    {
                        tab_mod_messages = EnMainTabMode.TAB_MODE_MESSAGES_OUT;
                    }
                }

                // This prefix does not catch RCFnsFilter or RCMFilter, whose third or fourth
                // letters differ, so only event filter elements reach here. The last one becomes
                // evt_main_filter.
                if (el.Name.StartsWith("RCFilter"))
                {
                    String fc_xml = (el).OuterXml;

                    evt_main_filter = new RCFilter(fc_xml);


                }
            }
            //--
            //  даже если не определялся фильтр в основе - иснтанцируем здесь
            //
            if (evt_main_filter == null)
            {
                // From here on, any field the XML did not supply gets its default. After a
                // successful parse, every filter this method handles gets an object, except
                // msg_in_filter and msg_out_filter.
                evt_main_filter = new RCFilter(RCFilter.get_default_evt_filter());
            }

            if (msg_in_cb4_filter == null)
            {
                msg_in_cb4_filter = new RCMFilter(RCMFilter.get_default_msg_in_cb4_filter());
            }
            //
            //-----------------------
            if (fns_311_in_filter == null)
            {
                // The FNS and pif fallbacks take the static default getter's result as it is,
                // while the other families call a constructor with their base type.
                fns_311_in_filter = RCFnsFilter.get_default_311_in_filter();
            }
            if (fns_311_out_filter == null)
            {
                fns_311_out_filter = RCFnsFilter.get_default_311_out_filter();
            }
            if (fns_440_in_filter == null)
            {
                fns_440_in_filter = RCFnsFilter.get_default_440_in_filter();
            }
            if (fns_440_out_filter == null)
            {
                fns_440_out_filter = RCFnsFilter.get_default_440_out_filter();
            }
            //
            //   фильтры для 4512
            //

            if (f_4512_archive_filter == null)
            {
                f_4512_archive_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_ARCHIVE);

            }
            if (f_4512_inwork_filter == null)
            {
                f_4512_inwork_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_INWORK);

            }
            if (f_4512_presend_filter == null)
            {
                f_4512_presend_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_PRESEND);

            }
            if (f_4512_sending_filter == null)
            {
                f_4512_sending_filter = new RC4512Filter(EFilterBaseType.MSG_FILTER_4512_SENDING);

            }
            ///
            //   Фильтры для 1459
            //
            if (f_1459_inbox_filter == null)
            {
                f_1459_inbox_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_INBOX);

            }
            //
            if (f_1459_absout_filter == null)
            {
                f_1459_absout_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_ABS_OUT);
            }
            //
            if (f_1459_trout_filter == null)
            {
                f_1459_trout_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_TR_OUT);
            }
            //
            //
            if (f_1459_archive_filter == null)
            {
                f_1459_archive_filter = new RC1459Filter(EFilterBaseType.MSG_FILTER_1459_ARCHIVE);
            }
            //
            //
            //  Фильтры для kyc
            //

            if (f_kyc_in_filter == null)
            {
                f_kyc_in_filter = new RCKycFilter(EFilterBaseType.MSG_FILTER_KYC_IN);
            }
            //
            if (f_kyc_out_filter == null)
            {
                f_kyc_out_filter = new RCKycFilter(EFilterBaseType.MSG_FILTER_KYC_OUT);
            }

            //  Фильтры для 5930
            //

            if (f_5930_in_filter == null)
            {

                f_5930_in_filter = new RC5930Filter(EFilterBaseType.MSG_FILTER_5930_IN);
            }
            //
            if (f_5930_out_filter == null)
            {
                f_5930_out_filter = new RC5930Filter(EFilterBaseType.MSG_FILTER_5930_OUT);
            }
            //
            //
            //
            if (pif_out_filter == null)
            {

                pif_out_filter = RCPifFilter.get_default_pif_out_filter();
            }

        }
        //
        //   загружаем конфиг с локального хранилища!!! - причем полностью 
        //
        protected void full_reload_config(RCLocalConfig rc1)
        {

            // _lock covers replacing local_config and reparsing the filters, so getters, which
            // take the same lock, never see a half-loaded set. The two rule flags are read after
            // the lock is released.
            lock (_lock)
            {
                //
                //  присваеваем значения которые есть на Клиенте
                //
                if (local_config == null)
                {
                    // The first load builds local_config from rc1. Later reloads keep the same
                    // object and copy rc1 into it.
                    local_config = new RCLocalConfig(rc1);
                }
                else
                {
                    local_config.copy_from(rc1);
                }

                //
                //  Инициализация состояний фильтров для дерева 
                //  и tab_mode для основных страниц на клиенте!!!
                //
                load_tree_filters_from_xml(local_config.get_tree_filter_xml());
            }


            inrules_active = local_config.InRulesActive;
            outrules_active = local_config.OutRulesActive;

        }
        //
        //  flush # All # : 1) Filters 2)Rules-active 3)Data_base_conf
        //
        public void flush_config_on_disk(String post_fix = "")
        {
            //  у сервера свой конфиг и это не надо
            if (local_config == null)
                return;

            // The whole save runs under _lock, from copying the rule flags back to save_config, so
            // setters cannot change a filter while it is being serialised. A server instance
            // returns before this, since it has no local_config.
            lock (_lock)
            {

                local_config.InRulesActive = inrules_active;
                local_config.OutRulesActive = outrules_active;

                //---------------------------------
                //
                //    Все Фильтры в один xml сваливаем
                //
                //-----------------------

                String config_str = "<TreeFilters>\r\n";


                // The two message filters, the cb4 filter and the event filter are packed without
                // a null check, so they must hold objects when a client instance saves. The load
                // path gives them objects when the XML is empty or contains them.
                config_str += msg_in_filter.pack_to_xml();
                config_str += msg_out_filter.pack_to_xml();
                config_str += msg_in_cb4_filter.pack_to_xml();
                //---
                config_str += evt_main_filter.pack_to_xml();

                //---  311
                if (TrGlobal.get_user_data().is_311_avail())
                {
                    // A per-law filter is written only when the current user has that right. A
                    // filter left out here is missing from the file, and the next load replaces it
                    // with its default, so settings for a hidden section do not survive a save.
                    if (fns_311_in_filter != null)
                    {
                        config_str += fns_311_in_filter.pack_to_xml();
                    }

                    if (fns_311_out_filter != null)
                    {
                        config_str += fns_311_out_filter.pack_to_xml();
                    }
                }
                //  440
                if (TrGlobal.get_user_data().is_440_avail())
                {
                    if (fns_440_in_filter != null)
                    {
                        config_str += fns_440_in_filter.pack_to_xml();
                    }

                    if (fns_440_out_filter != null)
                    {
                        config_str += fns_440_out_filter.pack_to_xml();
                    }
                }

                // The pif filter is written whenever it exists, with no rights check, unlike the
                // per-law filters.
                if (pif_out_filter != null)
                {
                    config_str += pif_out_filter.pack_to_xml();
                }

                //  для 4512
                if (TrGlobal.get_user_data().is_4512gui_avail())
                {

                    // The four 4512 filters are written in the order archive, presend, inwork,
                    // sending. Load routes them by base type, so this order does not affect the
                    // result.
                    if (f_4512_archive_filter != null)
                    {
                        config_str += f_4512_archive_filter.pack_to_xml();
                    }

                    if (f_4512_presend_filter != null)
                    {
                        config_str += f_4512_presend_filter.pack_to_xml();
                    }

                    if (f_4512_inwork_filter != null)
                    {
                        config_str += f_4512_inwork_filter.pack_to_xml();
                    }
                    if (f_4512_sending_filter != null)
                    {
                        config_str += f_4512_sending_filter.pack_to_xml();
                    }
                }
                // 1459

                if (TrGlobal.get_user_data().is_1459_avail())
                {
                    //
                    //   контактные блоки
                    //
                    if (f_1459_inbox_filter != null)
                    {
                        config_str += f_1459_inbox_filter.pack_to_xml();
                    }
                    if (f_1459_absout_filter != null)
                    {
                        config_str += f_1459_absout_filter.pack_to_xml();
                    }
                    if (f_1459_trout_filter != null)
                    {
                        config_str += f_1459_trout_filter.pack_to_xml();
                    }
                    if (f_1459_archive_filter != null)
                    {
                        config_str += f_1459_archive_filter.pack_to_xml();
                    }
                }

                //  Запись КЫЦ
                if (TrGlobal.get_user_data().is_kyc_avail())
                {
                    // The kyc pair is saved only with the kyc right, and the 5930 pair below only
                    // with the 5930 right.
                    if (f_kyc_in_filter != null)
                    {
                        config_str += f_kyc_in_filter.pack_to_xml();
                    }

                    if (f_kyc_out_filter != null)
                    {
                        config_str += f_kyc_out_filter.pack_to_xml();
                    }
                }

                //  5930-ФЗ
                if (TrGlobal.get_user_data().is_5930_avail())
                {
                    if (f_5930_in_filter != null)
                    {
                        config_str += f_5930_in_filter.pack_to_xml();
                    }

                    if (f_5930_out_filter != null)
                    {
                        config_str += f_5930_out_filter.pack_to_xml();
                    }
                }
                //---- Tabs
                config_str += "<TabModMessages>";
                // The messages tab is stored as its integer value, for example 211 for
                // TAB_MODE_FNS_440_OUT, matching the Int32.Parse read on load. The rules tab, the
                // main section, evt_custom_filter and both rule filters are not written.
                config_str += ((int)tab_mod_messages).ToString();
                config_str += "</TabModMessages>\r\n";

                config_str += "</TreeFilters>\r\n";

                //------------------------------
                //   Готовим записываем ...."
                //-----------------------------

                local_config.set_tree_filters_xml(config_str);
                // post_fix is passed to save_config unchanged. clear_auth_and_note_conf supplies a
                // timestamp, and the default is an empty string.
                local_config.save_config(post_fix);

            }

        }
        //
        //   Этот метод попадает в  Конфигурацию на клиенте => ArjConf 
        //
        public String get_arj_app_path()
        {
            // Returns the empty string when neither config is set. The client config takes
            // precedence, and the server config is consulted only when there is no client config.
            String rc = "";

            lock (_lock)
            {
                if (local_config != null)
                {
                    rc = local_config.get_arj_app_path();
                }
                else
                {
                    if (local_srv_config != null)
                    {
                        rc = local_srv_config.get_arj_app_path();
                    }

                }
            }

            return rc;

        }
        //
        //   Чтобы в экспорте этот фильтр не дублировать лишний раз
        //
        public RCMFilterBase get_actual_msg_list_filter()
        {

            //
            //  Получаем фильтр на вкладке списка сообщений
            //

            if (tab_mod_messages == EnMainTabMode.TAB_MODE_4512_ARCHIVE)
            {

                // Each branch goes through the public getter, so the result is a new object built
                // under _lock, not the stored field. Only the choice of branch reads
                // tab_mod_messages without the lock.
                return get_f_4512_archive_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_4512_INWORK)
            {
                return get_f_4512_inwork_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_4512_PRESEND)
            {
                return get_f_4512_presend_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_4512_SENDING)
            {
                return get_f_4512_sending_filter();
            }

            //  1459 - 5
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_1459_INBOX)
            {
                return get_f_1459_inbox_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_1459_ABS_OUT)
            {
                return get_f_1459_absout_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_1459_TR_OUT)
            {
                return get_f_1459_trout_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_1459_ARCHIVE)
            {
                return get_f_1459_archive_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_311_IN)
            {
                return get_fns_311_in_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_311_OUT)
            {
                return get_fns_311_out_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_440_IN)
            {
                return get_fns_440_in_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_FNS_440_OUT)
            {
                return get_fns_440_out_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_MESSAGES_IN)
            {
                return get_msg_in_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_MESSAGES_OUT)
            {
                return get_msg_out_filter();
            }
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_PIF5_OUT)
            {
                return get_pif_out_filter();
            }
            //
            //  KYC - пакет по делам(делу)
            //
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_KYC_IN)
            {
                return get_f_kyc_in_filter();
            }
            //
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_KYC_OUT)
            {
                return get_f_kyc_out_filter();
            }
            //  5930-ФЗ
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_5930_IN)
            {
                return get_5930_in_filter();
            }
            //
            if (tab_mod_messages == EnMainTabMode.TAB_MODE_5930_OUT)
            {
                return get_5930_out_filter();
            }
            // TAB_MODE_MESSAGES_IN_CB4 and the events and rules modes have no branch here, so a
            // caller gets null for them.
            return null;
        }

        //-------------------------------------------------
        //  быстрый доступ к состоянию фильтра на вкладках...
        //-------------------------------------------------

        public RCMFilter get_msg_out_filter()
        {
            // Each getter in this group follows one pattern: under _lock it builds a new filter
            // from the stored one with the copy constructor and returns it. Callers work on their
            // own object and push changes back through a set_new_* or set_*_new_state method.
            RCMFilter rc = null;

            lock (_lock)
            {
                rc = new RCMFilter(msg_out_filter);
            }

            return rc;

        }

        /// <summary>
        /// get_actual_msg_list_filter never returns the cb4 filter, because no tab is mapped to it
        /// there. It is reached only through this getter.
        /// </summary>
        public RCMFilter get_msg_in_cb4_filter()
        {
            RCMFilter rc = null;

            lock (_lock)
            {
                rc = new RCMFilter(msg_in_cb4_filter);
            }

            return rc;
        }
        //
        public RCMFilter get_msg_in_filter()
        {
            RCMFilter rc = null;

            lock (_lock)
            {
                rc = new RCMFilter(msg_in_filter);
            }

            return rc;
        }
        /// <summary>
        /// set_tab_mode resets this stored object's confirmed flag and search text each time its
        /// tab is opened, so a new object taken after the switch starts unconfirmed.
        /// </summary>
        public RCFnsFilter get_fns_311_in_filter()
        {
            RCFnsFilter rc = null;

            lock (_lock)
            {
                rc = new RCFnsFilter(fns_311_in_filter);
            }

            return rc;
        }
        public RCFnsFilter get_fns_311_out_filter()
        {
            RCFnsFilter rc = null;

            lock (_lock)
            {
                rc = new RCFnsFilter(fns_311_out_filter);
            }
            return rc;
        }
        /// <summary>
        /// The 440 in filter is handed out only through this method and get_actual_msg_list_filter
        /// when the messages tab is 210.
        /// </summary>
        public RCFnsFilter get_fns_440_in_filter()
        {
            RCFnsFilter rc = null;

            lock (_lock)
            {
                rc = new RCFnsFilter(fns_440_in_filter);
            }
            return rc;
        }
        //
        public RC5930Filter get_5930_out_filter()
        {
            // The 5930 getters serve TAB_MODE_5930_IN and _OUT in get_actual_msg_list_filter, in
            // the same way as the other per-law getters.
            RC5930Filter rc = null;

            lock (_lock)
            {
                rc = new RC5930Filter(f_5930_out_filter);
            }

            return rc;
        }

        public RC5930Filter get_5930_in_filter()
        {
            RC5930Filter rc = null;

            lock (_lock)
            {
                rc = new RC5930Filter(f_5930_in_filter);
            }

            return rc;
        }
        //
        public RCFnsFilter get_fns_440_out_filter()
        {
            RCFnsFilter rc = null;

            lock (_lock)
            {
                rc = new RCFnsFilter(fns_440_out_filter);
            }

            return rc;
        }
        //
        public RCKycFilter get_f_kyc_in_filter()
        {
            // The kyc getters return objects for 600 and 601 tabs. Their stored filters are
            // changed only by set_new_kyc_filter, set_messages_filter_new_state, set_tab_mode and
            // a config reload.
            RCKycFilter rc = null;

            lock (_lock)
            {
                rc = new RCKycFilter(f_kyc_in_filter);
            }

            return rc;
        }

        public RCKycFilter get_f_kyc_out_filter()
        {
            RCKycFilter rc = null;

            lock (_lock)
            {
                rc = new RCKycFilter(f_kyc_out_filter);
            }

            return rc;
        }


        /// <summary>
        /// The four 1459 getters mirror the four 1459 tabs. The stored objects change only through
        /// set_new_1459_filter, set_messages_filter_new_state, set_tab_mode and a config reload.
        /// </summary>
        public RC1459Filter get_f_1459_inbox_filter()
        {
            RC1459Filter rc = null;

            lock (_lock)
            {
                rc = new RC1459Filter(f_1459_inbox_filter);
            }
            return rc;
        }

        public RC1459Filter get_f_1459_absout_filter()
        {
            RC1459Filter rc = null;

            lock (_lock)
            {
                rc = new RC1459Filter(f_1459_absout_filter);
            }
            return rc;
        }

        public RC1459Filter get_f_1459_trout_filter()
        {
            RC1459Filter rc = null;

            lock (_lock)
            {
                rc = new RC1459Filter(f_1459_trout_filter);
            }
            return rc;
        }

        public RC1459Filter get_f_1459_archive_filter()
        {
            RC1459Filter rc = null;

            lock (_lock)
            {
                rc = new RC1459Filter(f_1459_archive_filter);
            }
            return rc;
        }
        //
        //  4512 - tabs 
        //
        public RC4512Filter get_f_4512_presend_filter()
        {
            // The 4512 getters map to tabs 400 to 403. Presend is also the tab post_load_config
            // picks when 4512 is the first visible section.
            RC4512Filter rc = null;

            lock (_lock)
            {
                rc = new RC4512Filter(f_4512_presend_filter);
            }

            return rc;
        }
        public RC4512Filter get_f_4512_sending_filter()
        {
            RC4512Filter rc = null;

            lock (_lock)
            {
                rc = new RC4512Filter(f_4512_sending_filter);
            }

            return rc;
        }
        public RC4512Filter get_f_4512_inwork_filter()
        {
            RC4512Filter rc = null;

            lock (_lock)
            {
                rc = new RC4512Filter(f_4512_inwork_filter);
            }

            return rc;
        }
        public RC4512Filter get_f_4512_archive_filter()
        {
            RC4512Filter rc = null;

            lock (_lock)
            {
                rc = new RC4512Filter(f_4512_archive_filter);
            }

            return rc;
        }
        //
        //   08 12 2021 -  PIf-5
        //
        public RCPifFilter get_pif_out_filter()
        {
            // The pif filter is the single filter behind TAB_MODE_PIF5_OUT (300), and it is saved
            // without a rights check.
            RCPifFilter rc = null;

            lock (_lock)
            {
                rc = new RCPifFilter(pif_out_filter);
            }

            return rc;

        }

        /// <summary>
        /// evt_main_filter is loaded from and saved to the tree-filter XML, and after a client load
        /// it always holds an object.
        /// </summary>
        public RCFilter get_evt_filter1()
        {

            RCFilter rc = null;

            lock (_lock)
            {
                rc = new RCFilter(evt_main_filter);
            }


            return rc;

        }

        /// <summary>
        /// evt_custom_filter is filled by no load path. It holds an object only after
        /// set_new_evt_filter2 has run, and flush_config_on_disk never writes it.
        /// </summary>
        public RCFilter get_evt_filter2()
        {

            RCFilter rc = null;

            lock (_lock)
            {
                rc = new RCFilter(evt_custom_filter);
            }


            return rc;

        }
        //
        public RCRFilter get_rule_filter()
        {
            // rule_filter and rule_s_filter are likewise set only through their set_new_* methods
            // and are not part of the saved XML.
            RCRFilter rc = null;

            lock (_lock)
            {

                rc = new RCRFilter(rule_filter);
            }

            return rc;

        }
        //---
        public RCRFilter get_rule_s_filter()
        {
            RCRFilter rc = null;

            lock (_lock)
            {

                rc = new RCRFilter(rule_s_filter);
            }

            return rc;

        }

        //
        //
        public void set_new_evt_filter1(RCFilter rf)
        {
            lock (_lock)
            {
                // When the field is empty, a new filter is built from rf and copy_from then runs
                // on it as well. When the field exists, copy_from updates that same object in
                // place.
                if (evt_main_filter == null)
                {
                    evt_main_filter = new RCFilter(rf);
                }

                evt_main_filter.copy_from(rf);
            }

        }
        //
        public void set_new_msg_out_filter(RCMFilter mf)
        {

            // This setter and the other single-field setters below keep the stored object and copy
            // into it, building a new one only while the field is still null.
            lock (_lock)
            {
                if (msg_out_filter == null)
                {
                    msg_out_filter = new RCMFilter(mf);
                }
                else
                {
                    msg_out_filter.copy_from(mf);
                }
            }
        }
        /// <summary>
        /// Unlike set_new_evt_filter1, the copy runs only in the else branch, so a freshly built
        /// filter is not copied twice.
        /// </summary>
        public void set_new_msg_in_filter(RCMFilter mf)
        {

            lock (_lock)
            {
                if (msg_in_filter == null)
                {
                    msg_in_filter = new RCMFilter(mf);
                }
                else
                {
                    msg_in_filter.copy_from(mf);
                }
            }
        }
        //
        public void set_new_pif_filter(RCPifFilter pf)
        {

            // The pif setter takes a filter of any base type and stores it as pif_out_filter
            // without checking that type.
            lock (_lock)
            {
                if (pif_out_filter == null)
                {
                    pif_out_filter = new RCPifFilter(pf);
                }
                else
                {
                    pif_out_filter.copy_from(pf);
                }
            }
        }
        //
        public void set_new_fns_filter(RCFnsFilter mf)
        {
            // The base type is read before the lock and decides the target field. A filter whose
            // type is none of the four FNS types is ignored without error.
            EFilterBaseType bt = mf.get_base_type();

            lock (_lock)
            {

                // Each type test is a separate if rather than an else chain. Since a filter has
                // one base type, at most one field changes.
                if (bt == EFilterBaseType.MSG_FILTER_311_IN)
                {
                    if (fns_311_in_filter == null)
                    {
                        fns_311_in_filter = new RCFnsFilter(mf);
                    }
                    else
                    {
                        fns_311_in_filter.copy_from(mf);
                    }
                }

                if (bt == EFilterBaseType.MSG_FILTER_311_OUT)
                {
                    if (fns_311_out_filter == null)
                    {
                        fns_311_out_filter = new RCFnsFilter(mf);
                    }
                    else
                    {
                        fns_311_out_filter.copy_from(mf);
                    }
                }

                if (bt == EFilterBaseType.MSG_FILTER_440_OUT)
                {
                    if (fns_440_out_filter == null)
                    {
                        fns_440_out_filter = new RCFnsFilter(mf);
                    }
                    else
                    {
                        fns_440_out_filter.copy_from(mf);
                    }
                }
                if (bt == EFilterBaseType.MSG_FILTER_440_IN)
                {
                    if (fns_440_in_filter == null)
                    {
                        fns_440_in_filter = new RCFnsFilter(mf);
                    }
                    else
                    {
                        fns_440_in_filter.copy_from(mf);
                    }
                }
            }


        }
        //
        //   Копируем kyc
        //
        public void set_new_kyc_filter(RCKycFilter kf)
        {
            // Only MSG_FILTER_KYC_IN and MSG_FILTER_KYC_OUT are stored. Any other type leaves both
            // kyc fields unchanged.
            EFilterBaseType bt = kf.get_filter_base_type();

            lock (_lock)
            {

                if (bt == EFilterBaseType.MSG_FILTER_KYC_IN)
                {
                    if (f_kyc_in_filter == null)
                    {
                        f_kyc_in_filter = new RCKycFilter(kf);
                    }
                    else
                    {
                        f_kyc_in_filter.copy_from(kf);
                    }
                }

                if (bt == EFilterBaseType.MSG_FILTER_KYC_OUT)
                {
                    if (f_kyc_out_filter == null)
                    {
                        f_kyc_out_filter = new RCKycFilter(kf);
                    }
                    else
                    {
                        f_kyc_out_filter.copy_from(kf);
                    }
                }
            }


        }

        //  5930-ФЗ
        public void set_new_5930_filter(RC5930Filter mf)
        {
            // The 5930 setter routes by get_filter_base_type, not get_base_type, and ignores types
            // other than MSG_FILTER_5930_IN and _OUT.
            EFilterBaseType bt = mf.get_filter_base_type();

            lock (_lock)
            {

                if (bt == EFilterBaseType.MSG_FILTER_5930_IN)
                {
                    if (f_5930_in_filter == null)
                    {
                        f_5930_in_filter = new RC5930Filter(mf);
                    }
                    else
                    {
                        f_5930_in_filter.copy_from(mf);
                    }
                }

                if (bt == EFilterBaseType.MSG_FILTER_5930_OUT)
                {
                    if (f_5930_out_filter == null)
                    {
                        f_5930_out_filter = new RC5930Filter(mf);
                    }
                    else
                    {
                        f_5930_out_filter.copy_from(mf);
                    }
                }
            }


        }

        //
        //    Запоминаем тут фильтры для 1459-ФЗ
        //
        public void set_new_1459_filter(RC1459Filter mf)
        {
            // Each of the four 1459 types updates its own field. An unlisted type changes nothing.
            EFilterBaseType bt = mf.get_filter_base_type();

            lock (_lock)
            {

                if (bt == EFilterBaseType.MSG_FILTER_1459_INBOX)
                {
                    if (f_1459_inbox_filter == null)
                    {
                        f_1459_inbox_filter = new RC1459Filter(mf);
                    }
                    else
                    {
                        f_1459_inbox_filter.copy_from(mf);
                    }
                }

                if (bt == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
                {
                    if (f_1459_absout_filter == null)
                    {
                        f_1459_absout_filter = new RC1459Filter(mf);
                    }
                    else
                    {
                        f_1459_absout_filter.copy_from(mf);
                    }
                }
                if (bt == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
                {
                    if (f_1459_trout_filter == null)
                    {
                        f_1459_trout_filter = new RC1459Filter(mf);
                    }
                    else
                    {
                        f_1459_trout_filter.copy_from(mf);
                    }
                }
                if (bt == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
                {
                    if (f_1459_archive_filter == null)
                    {
                        f_1459_archive_filter = new RC1459Filter(mf);
                    }
                    else
                    {
                        f_1459_archive_filter.copy_from(mf);
                    }
                }
            }


        }
        //
        //    Запоминаем тут фильтры для 4512-ФЗ
        //
        public void set_new_4512_filter(RC4512Filter mf)
        {
            // Each of the four 4512 types updates its own field, created from mf when it is still
            // null.
            EFilterBaseType bt = mf.get_filter_base_type();

            lock (_lock)
            {

                if (bt == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
                {
                    if (f_4512_archive_filter == null)
                    {
                        f_4512_archive_filter = new RC4512Filter(mf);
                    }
                    else
                    {
                        f_4512_archive_filter.copy_from(mf);
                    }
                }

                if (bt == EFilterBaseType.MSG_FILTER_4512_INWORK)
                {
                    if (f_4512_inwork_filter == null)
                    {
                        f_4512_inwork_filter = new RC4512Filter(mf);
                    }
                    else
                    {
                        f_4512_inwork_filter.copy_from(mf);
                    }
                }
                if (bt == EFilterBaseType.MSG_FILTER_4512_PRESEND)
                {
                    if (f_4512_presend_filter == null)
                    {
                        f_4512_presend_filter = new RC4512Filter(mf);
                    }
                    else
                    {
                        f_4512_presend_filter.copy_from(mf);
                    }
                }
                if (bt == EFilterBaseType.MSG_FILTER_4512_SENDING)
                {
                    if (f_4512_sending_filter == null)
                    {
                        f_4512_sending_filter = new RC4512Filter(mf);
                    }
                    else
                    {
                        f_4512_sending_filter.copy_from(mf);
                    }
                }
            }


        }

        //
        //
        //
        public void set_new_msg_in_cb4_filter(RCMFilter new_filter)
        {

            // The cb4 filter gets no type check: whatever new_filter is, it becomes or updates
            // msg_in_cb4_filter.
            lock (_lock)
            {
                if (msg_in_cb4_filter == null)
                {
                    msg_in_cb4_filter = new RCMFilter(new_filter);
                }
                else
                {
                    msg_in_cb4_filter.copy_from(new_filter);
                }
            }

        }

        public void set_new_evt_filter2(RCFilter rf)
        {

            lock (_lock)
            {
                if (evt_custom_filter == null)
                {
                    // This is the only place evt_custom_filter gets an object, and
                    // set_evt_filter2_new_state and get_evt_filter2 depend on it.
                    evt_custom_filter = new RCFilter(rf);
                }

                evt_custom_filter.copy_from(rf);
            }

        }
        //
        public void set_new_rule_filter(RCRFilter rf)
        {

            lock (_lock)
            {
                if (rule_filter == null)
                {

                    // rule_filter is created empty with the parameterless constructor and then
                    // filled by copy_from, while the message setters build from the argument
                    // directly.
                    rule_filter = new RCRFilter();
                }


                rule_filter.copy_from(rf);
            }

        }
        //
        public void set_new_rule_s_filter(RCRFilter rf)
        {

            lock (_lock)
            {
                if (rule_s_filter == null)
                {

                    // rule_s_filter follows the same path. set_tab_mode's switch to
                    // TAB_MODE_RULES_SEARCH resets its confirmed flag, so it should be set before
                    // that switch.
                    rule_s_filter = new RCRFilter();
                }

                rule_s_filter.copy_from(rf);
            }

        }
        //
        public void set_panel_split_width(Int32 _new_val)
        {

            // This works in client mode only. On a server instance the new width is dropped, and
            // get_panel_split_width then returns 0.
            lock (_lock)
            {
                if (local_config != null)
                {
                    local_config.panel_split_width = _new_val;
                }
            }

        }
        //
        //  Статус меняем 
        //
        public void set_messages_filter_new_state(RCMFilterBase new_filter)
        {

            // The stored filter whose base type matches the incoming one is picked by reading the
            // fields outside the lock. MSG_FILTER_CB4_IN and any unlisted type leave q_fc null,
            // and the call returns without change.
            EFilterBaseType new_fc_type = new_filter.get_filter_base_type();

            //
            //
            //
            RCMFilterBase q_fc = null;

            //  5930-ФЗ
            if (new_fc_type == EFilterBaseType.MSG_FILTER_5930_IN)
            {
                q_fc = f_5930_in_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_5930_OUT)
            {
                q_fc = f_5930_out_filter;
            }

            if (new_fc_type == EFilterBaseType.MSG_FILTER_IN)
            {
                q_fc = msg_in_filter;
            }

            if (new_fc_type == EFilterBaseType.MSG_FILTER_OUT)
            {
                q_fc = msg_out_filter;
            }
            //  1459
            if (new_fc_type == EFilterBaseType.MSG_FILTER_1459_INBOX)
            {
                q_fc = f_1459_inbox_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_1459_ABS_OUT)
            {
                q_fc = f_1459_absout_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_1459_TR_OUT)
            {
                q_fc = f_1459_trout_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_1459_ARCHIVE)
            {
                q_fc = f_1459_archive_filter;
            }
            //
            //  KYC - Пакет по Делу
            //
            if (new_fc_type == EFilterBaseType.MSG_FILTER_KYC_IN)
            {
                q_fc = f_kyc_in_filter;
            }

            //
            if (new_fc_type == EFilterBaseType.MSG_FILTER_KYC_OUT)
            {
                q_fc = f_kyc_out_filter;
            }

            //

            //  4512
            if (new_fc_type == EFilterBaseType.MSG_FILTER_4512_ARCHIVE)
            {
                q_fc = f_4512_archive_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_4512_INWORK)
            {
                q_fc = f_4512_inwork_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_4512_PRESEND)
            {
                q_fc = f_4512_presend_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_4512_SENDING)
            {
                q_fc = f_4512_sending_filter;
            }
            //311
            if (new_fc_type == EFilterBaseType.MSG_FILTER_311_IN)
            {
                q_fc = fns_311_in_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_311_OUT)
            {
                q_fc = fns_311_out_filter;
            }
            //  440
            if (new_fc_type == EFilterBaseType.MSG_FILTER_440_IN)
            {
                q_fc = fns_440_in_filter;
            }
            if (new_fc_type == EFilterBaseType.MSG_FILTER_440_OUT)
            {
                q_fc = fns_440_out_filter;
            }

            if (new_fc_type == EFilterBaseType.MSG_FILTER_PIF_OUT)
            {
                q_fc = pif_out_filter;
            }


            // A null q_fc also covers a matching field that has not been filled yet, such as
            // msg_in_filter after a load from XML that lacked it.
            if (q_fc == null)
                return;

            //
            lock (_lock)
            {
                //
                //  String index
                //
                if (q_fc.get_state_index() == new_filter.get_state_index())
                {
                    //  Это или дополнительно
                    if (new_filter.is_confirmed())
                    {
                        // Only the confirmed flag is copied, and only when both filters carry the
                        // same state index. A filter with a different index changes nothing. The
                        // two tests are opposites, so exactly one of set_confirmed and
                        // reset_confirmed runs.
                        q_fc.set_confirmed();
                    }
                    if (!new_filter.is_confirmed())
                    {
                        q_fc.reset_confirmed();
                    }
                }
            }

        }
        //
        //
        //
        public void set_evt_filter1_new_state(RCFilter new_filter)
        {

            lock (_lock)
            {
                // The same index-match rule is applied to evt_main_filter, which the client load
                // path always fills.
                if (evt_main_filter.get_state_index() == new_filter.get_state_index())
                {

                    if (new_filter.is_confirmed())
                    {
                        evt_main_filter.set_confirmed();
                    }

                    if (!new_filter.is_confirmed())
                    {
                        evt_main_filter.reset_confirmed();
                    }
                }
            }
        }

        public void set_evt_filter2_new_state(RCFilter new_filter)
        {
            lock (_lock)
            {
                // The same rule is applied to evt_custom_filter, which exists only after
                // set_new_evt_filter2 has run.
                if (evt_custom_filter.get_state_index() == new_filter.get_state_index())
                {

                    if (new_filter.is_confirmed())
                    {
                        evt_custom_filter.set_confirmed();
                    }

                    if (!new_filter.is_confirmed())
                    {
                        evt_custom_filter.reset_confirmed();
                    }
                }
            }
        }
        //
        //
        //
        public void set_rule_filter_new_state(RCRFilter new_filter)
        {

            lock (_lock)
            {
                // The same rule is applied to rule_filter, which set_new_rule_filter must have
                // created first. set_rule_s_filter_new_state below does the same for
                // rule_s_filter.
                if (rule_filter.get_state_index() == new_filter.get_state_index())
                {

                    if (new_filter.is_confirmed())
                    {
                        rule_filter.set_confirmed();
                    }

                    if (!new_filter.is_confirmed())
                    {
                        rule_filter.reset_confirmed();
                    }
                }
            }

        }
        //
        //
        //
        public void set_rule_s_filter_new_state(RCRFilter new_filter)
        {

            lock (_lock)
            {
                if (rule_s_filter.get_state_index() == new_filter.get_state_index())
                {

                    if (new_filter.is_confirmed())
                    {
                        rule_s_filter.set_confirmed();
                    }

                    if (!new_filter.is_confirmed())
                    {
                        rule_s_filter.reset_confirmed();
                    }
                }
            }
        }

        //----
        //
        //   По типу раздела
        //
        public EnMainTabMode get_tab_mode(EnMainTabSection tab_section)
        {

            // Returning inside the lock releases it. TAB_SECTION_EVENTS and any other section fall
            // through to TAB_MODE_EVENTS (2).
            lock (_lock)
            {
                //
                //   По разделу правил - EnMainTabMode.TAB_SECTION_RULES
                //
                if (tab_section == EnMainTabSection.TAB_SECTION_RULES)
                {
                    return tab_mod_rules;
                }

                //
                //   По разделу сообщения - EnMainTabMode.TAB_SECTION_MESSAGES
                //
                if (tab_section == EnMainTabSection.TAB_SECTION_MESSAGES)
                {
                    return tab_mod_messages;
                }
            }
            //
            //   Если пропущу что-то - вернем События
            //
            return EnMainTabMode.TAB_MODE_EVENTS;
        }
        //
        //
        //
        public void set_tab_main_section(EnMainTabSection t_sect)
        {

            lock (_lock)
            {
                // tab_mod_main starts as TAB_SECTION_EVENTS and is neither loaded nor saved with
                // the tree filters, so each new instance begins on that section.
                tab_mod_main = t_sect;
            }
        }
        //
        //
        //
        public EnMainTabSection get_tab_main_section()
        {
            lock (_lock)
            {
                return tab_mod_main;
            }
        }
        //
        //   Если это правила - режим пишем туда. Если это сообщения - то туда
        //
        public void set_tab_mode(EnMainTabMode tm)
        {
            // fl_tab_changing records whether a messages-section tab was chosen. The form's search
            // text is cleared only in that case, after the lock is released.
            bool fl_tab_changing = false;

            lock (_lock)
            {
                // Rule modes update only tab_mod_rules. Switching to search also resets
                // rule_s_filter's confirmed flag. Rule tabs do not clear the form's search text.
                if (tm == EnMainTabMode.TAB_MODE_RULES_EDT ||
                    tm == EnMainTabMode.TAB_MODE_RULES_SEARCH)
                {

                    tab_mod_rules = tm;

                    if (tm == EnMainTabMode.TAB_MODE_RULES_SEARCH)
                    {
                        rule_s_filter.reset_confirmed();
                    }
                }
                //----
                if (tm == EnMainTabMode.TAB_MODE_MESSAGES_IN ||
                    tm == EnMainTabMode.TAB_MODE_MESSAGES_OUT ||
                    tm == EnMainTabMode.TAB_MODE_MESSAGES_IN_CB4)
                {
                    // Every messages-section tab follows the same steps: store tm in
                    // tab_mod_messages, reset the matching filter's confirmed flag and clear its
                    // search text, so the tab opens unconfirmed with an empty search.
                    // TAB_MODE_EVENTS matches no group below and changes nothing.
                    fl_tab_changing = true;

                    tab_mod_messages = tm;


                    if (tm == EnMainTabMode.TAB_MODE_MESSAGES_IN)
                    {
                        msg_in_filter.reset_confirmed();
                        //  сброс текста по умолчанию
                        msg_in_filter.text_search_set_curr_val("");
                    }

                    if (tm == EnMainTabMode.TAB_MODE_MESSAGES_OUT)
                    {
                        msg_out_filter.reset_confirmed();
                        //  сброс текста по умолчанию
                        msg_out_filter.text_search_set_curr_val("");
                    }


                    if (tm == EnMainTabMode.TAB_MODE_MESSAGES_IN_CB4)
                    {
                        msg_in_cb4_filter.reset_confirmed();
                        //  сброс текста по умолчанию
                        msg_in_cb4_filter.text_search_set_curr_val("");
                    }

                }

                //
                //   для ФНС
                //
                if (tm == EnMainTabMode.TAB_MODE_FNS_311_IN ||
                    tm == EnMainTabMode.TAB_MODE_FNS_311_OUT ||
                    tm == EnMainTabMode.TAB_MODE_FNS_440_IN ||
                    tm == EnMainTabMode.TAB_MODE_FNS_440_OUT)
                {
                    // Each FNS mode resets only the filter of its own tab. The other three keep
                    // their confirmed state and search text.
                    tab_mod_messages = tm;
                    fl_tab_changing = true;

                    //   311_in
                    if (tm == EnMainTabMode.TAB_MODE_FNS_311_IN)
                    {
                        fns_311_in_filter.reset_confirmed();
                        fns_311_in_filter.text_search_set_curr_val("");
                    }
                    //   311_out
                    if (tm == EnMainTabMode.TAB_MODE_FNS_311_OUT)
                    {
                        fns_311_out_filter.reset_confirmed();
                        fns_311_out_filter.text_search_set_curr_val("");
                    }
                    //
                    if (tm == EnMainTabMode.TAB_MODE_FNS_440_IN)
                    {
                        fns_440_in_filter.reset_confirmed();
                        fns_440_in_filter.text_search_set_curr_val("");
                    }
                    //
                    if (tm == EnMainTabMode.TAB_MODE_FNS_440_OUT)
                    {
                        fns_440_out_filter.reset_confirmed();
                        fns_440_out_filter.text_search_set_curr_val("");
                    }

                }

                //  НАСТРОЙКИ ДЛЯ 4512
                if (tm == EnMainTabMode.TAB_MODE_4512_ARCHIVE ||
                    tm == EnMainTabMode.TAB_MODE_4512_INWORK ||
                    tm == EnMainTabMode.TAB_MODE_4512_PRESEND ||
                    tm == EnMainTabMode.TAB_MODE_4512_SENDING)
                {
                    // The four 4512 tabs each have their own filter, and only the chosen one is
                    // reset.
                    tab_mod_messages = tm;
                    fl_tab_changing = true;

                    //
                    if (tm == EnMainTabMode.TAB_MODE_4512_ARCHIVE)
                    {
                        f_4512_archive_filter.reset_confirmed();
                        f_4512_archive_filter.text_search_set_curr_val("");
                    }

                    //
                    if (tm == EnMainTabMode.TAB_MODE_4512_INWORK)
                    {
                        f_4512_inwork_filter.reset_confirmed();
                        f_4512_inwork_filter.text_search_set_curr_val("");
                    }

                    //
                    if (tm == EnMainTabMode.TAB_MODE_4512_PRESEND)
                    {
                        f_4512_presend_filter.reset_confirmed();
                        f_4512_presend_filter.text_search_set_curr_val("");
                    }

                    //
                    if (tm == EnMainTabMode.TAB_MODE_4512_SENDING)
                    {
                        f_4512_sending_filter.reset_confirmed();
                        f_4512_sending_filter.text_search_set_curr_val("");
                    }


                }

                //  1459 - ФЗ - 5 - таблица
                if (tm == EnMainTabMode.TAB_MODE_1459_INBOX ||
                    tm == EnMainTabMode.TAB_MODE_1459_ABS_OUT ||
                    tm == EnMainTabMode.TAB_MODE_1459_TR_OUT ||
                    tm == EnMainTabMode.TAB_MODE_1459_ARCHIVE)
                {
                    // The ABS and TR outgoing 1459 tabs have separate filters, so switching
                    // between them resets only the target tab's filter and search text.
                    tab_mod_messages = tm;
                    fl_tab_changing = true;

                    //  входящие
                    if (tm == EnMainTabMode.TAB_MODE_1459_INBOX)
                    {
                        f_1459_inbox_filter.reset_confirmed();
                        f_1459_inbox_filter.text_search_set_curr_val("");
                    }
                    //  Исход сообщения -от АБС пользователя
                    if (tm == EnMainTabMode.TAB_MODE_1459_ABS_OUT)
                    {
                        f_1459_absout_filter.reset_confirmed();
                        f_1459_absout_filter.text_search_set_curr_val("");
                    }
                    if (tm == EnMainTabMode.TAB_MODE_1459_TR_OUT)
                    {
                        f_1459_trout_filter.reset_confirmed();
                        f_1459_trout_filter.text_search_set_curr_val("");
                    }
                    if (tm == EnMainTabMode.TAB_MODE_1459_ARCHIVE)
                    {
                        f_1459_archive_filter.reset_confirmed();
                        f_1459_archive_filter.text_search_set_curr_val("");
                    }
                }
                //------
                //  KYC - Пакету делу
                //
                if (tm == EnMainTabMode.TAB_MODE_KYC_IN ||
                    tm == EnMainTabMode.TAB_MODE_KYC_OUT)
                {
                    // The kyc in and out tabs are reset one filter at a time, in the same way as
                    // the other sections.
                    tab_mod_messages = tm;
                    fl_tab_changing = true;

                    //
                    if (tm == EnMainTabMode.TAB_MODE_KYC_IN)
                    {
                        f_kyc_in_filter.reset_confirmed();
                        f_kyc_in_filter.text_search_set_curr_val("");
                    }

                    //  исходящие
                    if (tm == EnMainTabMode.TAB_MODE_KYC_OUT)
                    {
                        f_kyc_out_filter.reset_confirmed();
                        f_kyc_out_filter.text_search_set_curr_val("");
                    }

                }

                //
                //  5930-ФЗ
                //
                if (tm == EnMainTabMode.TAB_MODE_5930_OUT ||
                    tm == EnMainTabMode.TAB_MODE_5930_IN)
                {
                    // The 5930 tabs follow the same pattern, with in at 700 and out at 701.
                    tab_mod_messages = tm;
                    fl_tab_changing = true;

                    //
                    if (tm == EnMainTabMode.TAB_MODE_5930_IN)
                    {
                        f_5930_in_filter.reset_confirmed();
                        f_5930_in_filter.text_search_set_curr_val("");
                    }

                    //  исходящие
                    if (tm == EnMainTabMode.TAB_MODE_5930_OUT)
                    {
                        f_5930_out_filter.reset_confirmed();
                        f_5930_out_filter.text_search_set_curr_val("");
                    }

                }
                //
                //
                //
                if (tm == EnMainTabMode.TAB_MODE_PIF5_OUT)
                {
                    // pif5 has a single tab, so no inner test is needed.
                    fl_tab_changing = true;
                    tab_mod_messages = tm;
                    pif_out_filter.reset_confirmed();
                    pif_out_filter.text_search_set_curr_val("");
                }
            }


            // This runs outside _lock and goes through the static pFormIxvoBex form instance,
            // which must exist whenever a messages tab is switched.
            if (fl_tab_changing)
            {
                //  сброс..
                CFormIxvoBex.pFormIxvoBex.clear_msg_list_text_search();
                //  отрабатываем только переключение вкладок
                //  надо сбросить строку поиска
            }

        }

        //
        //
        //
        public bool get_db_active_status()
        {

            // Always reports active; no config is consulted.
            return true;
        }
        //
        //
        //
        public Int32 get_panel_split_width()
        {

            // Starts at 0, which is the result on a server instance, where local_config is null.
            Int32 rc = 0;

            lock (_lock)
            {
                if (local_config != null)
                {
                    rc = local_config.panel_split_width;
                }
            }

            return rc;
        }
        //
        //   Конфиг DBопера, который открывается
        //
        public RPsDbConfig get_current_db_config()
        {
            // Server mode returns a new RPsDbConfig built from the server config. Client mode
            // returns whatever local_config.get_db_xml_config gives. Returning inside the lock
            // releases it.
            RPsDbConfig rc = null;

            lock (_lock)
            {
                if (local_srv_config != null)
                {
                    rc = new RPsDbConfig(local_srv_config.get_db_config());
                    return rc;
                }
                rc = local_config.get_db_xml_config();
            }

            return rc;
        }
        //
        //   Меняем конфиг БД
        //
        public void set_new_db_config(RPsDbConfig new_config)
        {

            lock (_lock)
            {
                // Stores the XML string form of new_config in local_config. This method calls no
                // save itself; flush_config_on_disk is the member here that calls save_config.
                local_config.set_db_xml_config(new_config.get_xml_str());
            }
        }
        //
        //
        public void set_new_printer_config(RCPrinterConfig p_conf)
        {

            lock (_lock)
            {
                // The printer setting is stored in the same way, as the XML string of p_conf, and
                // it needs local_config, so it is client only.
                local_config.set_printer_xml_config(p_conf.get_xml());
            }
        }
        //
        //
        //
        public RCPrinterConfig get_current_printer_config()
        {

            RCPrinterConfig rc = null;

            lock (_lock)
            {
                // Returns local_config's printer config directly, unlike the filter getters, which
                // build a new object here.
                rc = local_config.get_printer_config();
            }

            return rc;

        }
        //
        //   Очистка настроек авторизации - после первого запуска они не нужны + записываем
        //
        public void clear_auth_and_note_conf(Boolean clear_auth, Boolean clear_noter)
        {

            lock (_lock)
            {

                // Clears the auth and noter parts chosen by the two flags inside local_config
                // while holding _lock.
                local_config.clear_auth_and_note_conf(clear_auth, clear_noter);
            }

            // This save runs after the lock is released. Its post_fix is the current local time in
            // dd_MM_yyyy_HH_mm_ss form, which is passed on to save_config.
            flush_config_on_disk(DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss"));
        }
        //
        //
        //
        public RCAuthConfig get_current_auth_config_for_db_opt_update(out Boolean was_new)
        {
            // was_new is given a value first because an out parameter must be assigned;
            // local_config's call then sets the value the caller sees.
            was_new = false;
            RCAuthConfig rc = null;

            lock (_lock)
            {
                rc = local_config.get_auth_config_for_db_opt_update(out was_new);
            }

            return rc;
        }
        //
        //
        //
        public RCSmtpNoterConfig get_current_smtp_noter_config_for_db_opt_update(out Boolean was_new)
        {

            was_new = false;
            RCSmtpNoterConfig rc = null;

            lock (_lock)
            {
                // The noter config follows the same pattern as the auth config: local_config
                // decides both the returned object and was_new.
                rc = local_config.get_smtpnoter_config_for_db_opt_update(out was_new);
            }

            return rc;


        }



        //
        //---------------------------------
        //
        //   Типы вкладок главного окна
        //---------------
        public enum EnMainTabMode : int
        {
            /// <summary>
            /// The numeric values are saved in the TabModMessages element, so changing one makes
            /// saved configs open a different or unknown tab. Values are grouped by section: 1 and
            /// 10 plain messages, 100 cb4, 2xx FNS, 300 pif5, 4xx 4512, 5xx 1459, 6xx kyc, 7xx
            /// 5930.
            /// </summary>
            TAB_MODE_MESSAGES_IN = 1, //   Вкладка Сообщения - входящие
            TAB_MODE_MESSAGES_OUT = 10, //   Вкладка Сообщения - исходящие
            /// <summary>
            /// Values 2, 3 and 4 are not messages-section tabs. When found in saved XML,
            /// load_tree_filters_from_xml turns them into 10.
            /// </summary>
            TAB_MODE_EVENTS = 2, //   Вкладка (TAB EVENTS)

            TAB_MODE_RULES_EDT = 3, //   Вкладка Правила (TAB RULES)
            TAB_MODE_RULES_SEARCH = 4, //   Вкладка Правила (TAB RULES)

            TAB_MODE_MESSAGES_IN_CB4 = 100, //   Вкладка Сообщения - входящие КБ4

            //-----
            //
            //   Вкладка ФНС действительно  существуют 311,440
            //
            TAB_MODE_FNS_311_IN = 200, //   входящие  сообщения для ФНС 311
            /// <summary>
            /// Within each FNS law, in takes the even value and out takes the next one, as in
            /// 200/201 for 311 and 210/211 for 440.
            /// </summary>
            TAB_MODE_FNS_311_OUT = 201,  //   исходящие сообщения для ФНС 311
            //
            //
            //   Вкладка ФНС действительно  существуют 311,440
            //
            TAB_MODE_FNS_440_IN = 210, //   входящие  сообщения для ФНС 440
            TAB_MODE_FNS_440_OUT = 211, //   исходящие сообщения для ФНС 440           
                                        //
                                        //   Вкладка ФНС действительно  существуют 34
                                        //
            TAB_MODE_PIF5_OUT = 300, //   исходящие  сообщения для ФНС 34
                                     //---
                                     //

            TAB_MODE_4512_PRESEND = 400, //   Вкладка "подготовка к отправке" #4512
            /// <summary>
            /// The four 4512 values run 400 to 403 in the order presend, sending, inwork, archive.
            /// </summary>
            TAB_MODE_4512_SENDING = 401, //   Вкладка "отправка" #4512
            TAB_MODE_4512_INWORK = 402, //   Вкладка "в работе" #4512
            TAB_MODE_4512_ARCHIVE = 403, //   Вкладка "Архив" #4512
            //---

            TAB_MODE_1459_INBOX = 500,   //  входящие (#1459)
            /// <summary>
            /// The 1459 values run 500 to 503: inbox, ABS outgoing, TR outgoing and archive.
            /// </summary>
            TAB_MODE_1459_ABS_OUT = 501, //   исходящие - клиент-банк - (#1459)
            TAB_MODE_1459_TR_OUT = 502, // исходящие - операционист - (#1459)
            TAB_MODE_1459_ARCHIVE = 503, // архив  - (#1459)
                                         //---

            TAB_MODE_KYC_IN = 600,   //  входящие  Пакет по Делу
            TAB_MODE_KYC_OUT = 601, //   исходящие - Пакет по Делу
                                    //---
                                    //---
            TAB_MODE_5930_IN = 700, //   входящие  5930-ФЗ
            TAB_MODE_5930_OUT = 701, //   исходящие - 5930-ФЗ
                                     //---
                                     //---


        }
        /// <summary>
        /// Section values run 1, 2, 3 from TAB_SECTION_MESSAGES. get_tab_mode maps messages and
        /// rules to their stored tabs and any other section to TAB_MODE_EVENTS.
        /// </summary>
        public enum EnMainTabSection : int
        {
            TAB_SECTION_MESSAGES = 1,
            TAB_SECTION_RULES,
            TAB_SECTION_EVENTS
        }


    }

}
