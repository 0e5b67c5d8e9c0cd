/*
 * Defines the abstract base for notification rules: a rule has a type, id, name, active and
 * temporary flags, a list of linked tag ids and optional recipient and subject overrides, while
 * each subclass keeps its own settings as an XML string through unpack_from_xml and get_xml_val.
 * Static factories map an RCNotifyType value to its concrete subclass for a new rule (create), a
 * copy (create_by_copy) or a database row (create_from_db), and enum_all_types builds the list of
 * types offered under license bits and user data. Loading sets the base fields first and calls the
 * subclass's unpack_from_xml last, both from a database row and from an XML node. Saving writes
 * the s_notifications row, brings s_notifications_tags in line with tags_ids and then advances
 * s_notifications_state_seq. try_send_basic_notify sends a plain email over SMTP, and when sending
 * fails it puts the message in a global retry queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Npgsql;    // Работа с БД

namespace ixvobex
{
    /// <summary>
    /// Базовый класс правил обработки событий
    /// </summary>
    public abstract class RCNotify
    {
        /// <summary>
        /// Конструктор базового класса обработки событий
        /// </summary>
        /// <param name="_type"></param>
        /// <param name="_is_may_have_okud"></param>
        /// <param name="_new_id"></param>
        /// <param name="new_name"></param>
        protected RCNotify(RCNotifyType _type, bool _is_may_have_okud, int _new_id, string new_name = "")
        {
            // The type is stored before the name is built because the default name below is taken
            // from the type's caption.
            this.n_type = _type;
            this.is_may_have_okud_form = _is_may_have_okud;
            id = _new_id;
            this.name = new_name;
            // New instances start temporary and inactive. read_from_db and read_from_node clear
            // is_temporary, and the copy constructor takes the source's value instead.
            is_temporary = true;
            is_active = false;
            // A default name is built only when no name was suggested. A non-empty suggested name
            // is kept exactly as given, slashes included.
            if (name == "")
            {
                // The number in the name is the id plus one. For NOTIFY_TYPE_ZBR_BRARIRIO with id
                // 4 this gives "Поток ZBR(шифр./дешифр./md5) 5", and the next line turns it into
                // "Поток ZBR(шифр._дешифр._md5) 5". For a type with no caption the name is a space
                // followed by the number.
                name = get_not_caption_by_type(n_type) + " " + (_new_id + 1).ToString();
                name = name.Replace("/", "_");
            }
        }

        /// <summary>
        /// Получить заголовок типа уведомления
        /// </summary>
        /// <param name="nt"></param>
        /// <returns></returns>
        public static string get_not_caption_by_type(RCNotifyType nt)
        {
            // Each type is tested in turn and returns a fixed display caption. The same text is
            // used as the default subject (get_default_subject) and as the prefix of generated
            // rule names.
            if (nt == RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR)
                return "Системная ошибка выполнения правила";
            if (nt == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                return "Результат обр. ИЭС1";
            if (nt == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                return "Результат обр. ИЭС2";
            if (nt == RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS)
                return "Не отправленная за период отчетность";
            if (nt == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
                return "Напоминание об отправке отчетности";
            if (nt == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
                return "Новый статус обработки ПИФ";
            if (nt == RCNotifyType.NOTIFY_TYPE_FNS_440)
                return "Обработка 440-П";
            if (nt == RCNotifyType.NOTIFY_TYPE_FNS_311)
                return "Обработка 311-П";
            if (nt == RCNotifyType.NOTIFY_TYPE_FNS_4512)
                return "Обработка по 4512-у";
            if (nt == RCNotifyType.NOTIFY_TYPE_CB_550)
                return "Обработка по 550-П";
            if (nt == RCNotifyType.NOTIFY_TYPE_FTS_1459)
                return "Обработка по 1459";
            if (nt == RCNotifyType.NOTIFY_TYPE_KYC)
                return "Обработка по ПЗСК";
            if (nt == RCNotifyType.NOTIFY_TYPE_4936)
                return "Обработка по 4936";
            if (nt == RCNotifyType.NOTIFY_TYPE_DELTA)
                return "Обработка отчетности Дельта";
            if (nt == RCNotifyType.NOTIFY_TYPE_5930)
                return "Активы КО (5930)";
            if (nt == RCNotifyType.NOTIFY_TYPE_AZV)
                return "ЦБ-запросы выписок (АЗВ)";
            if (nt == RCNotifyType.NOTIFY_TYPE_RFOIV)
                return "РФОИВ";
            if (nt == RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO)
                return "Поток ZBR(шифр./дешифр./md5)";
            if (nt == RCNotifyType.NOTIFY_TYPE_NBKI)
                return "Поток НБКИ";
            if (nt == RCNotifyType.NOTIFY_TYPE_SFR_2207)
                return "СФР 2207 (СМЭВ)";
            if (nt == RCNotifyType.NOTIFY_TYPE_FNS_211)
                return "ФНС ЕД-1-14/68@ (СМЭВ)";
            if (nt == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
                return "Процедуры EPVV_IN/OUT";
            if (nt == RCNotifyType.NOTIFY_TYPE_CB_VBK181)
                return "ВБК 181-И (ПС ВБК, ZVBK, UKVBK)";
            if (nt == RCNotifyType.NOTIFY_TYPE_NOTAR_234)
                return "Нотариат 234-ФЗ (СМЭВ)";

            // A type not matched above gets an empty caption. The constructor then builds a name
            // that is a single space followed by the number.
            return "";
        }

        /// <summary>
        /// Получить все типы уведомлений
        /// </summary>
        /// <param name="type_list"></param>
        public static List<RCNotifyType> enum_all_types(bool exclude_by_user_data, byte key_func1, byte key_func2, byte key_func3, string lic_org_name)
        {
            // Builds the list of types offered for selection in three steps: a fixed base set in a
            // fixed order, then additions that depend on the license, then optional removals that
            // depend on the current user's data.
            List<RCNotifyType> type_list = new List<RCNotifyType>();

            // These 21 types are added on every call. The order of the adds is the order of the
            // returned list.
            type_list.Add(RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_ERR_IES1);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_ERR_IES2);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_FNS_440);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_FNS_311);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_FNS_4512);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_CB_VBK181);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_CB_550);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_FTS_1459);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_4936);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_KYC);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_DELTA);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_5930);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_AZV);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_SFR_2207);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_FNS_211);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_RFOIV);
            type_list.Add(RCNotifyType.NOTIFY_TYPE_EPVV_BASE);

            // lic_org_name must not be null, because ToLower is called on it. The test is a
            // lower-cased substring match, so the case of letters in the license name does not
            // matter.
            if (lic_org_name.ToLower().Contains("райф"))
                type_list.Add(RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO);

            // The bit with value 16 in key_func2 enables NOTIFY_TYPE_NBKI. With key_func2 = 19
            // (binary 10011), 19 & 16 = 16, so the type is added. With 15, 15 & 16 = 0, so it is
            // not.
            if ((key_func2 & 16) > 0)
                type_list.Add(RCNotifyType.NOTIFY_TYPE_NBKI);

            // Only the lowest bit of key_func3 is tested. A value of 1 or 3 adds
            // NOTIFY_TYPE_NOTAR_234, and a value of 2 does not.
            if ((key_func3 & 1) > 0)
                type_list.Add(RCNotifyType.NOTIFY_TYPE_NOTAR_234);

            // When filtering is requested, NOTIFY_TYPE_ERR_PERIOD_MISS is always dropped. Each of
            // the other types named in this block is dropped when its availability check on
            // TrGlobal.get_user_data() returns false. Types not named here stay in the list
            // whatever the user data says, including the three conditional types added above.
            if (exclude_by_user_data)
            {
                type_list.Remove(RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS);

                if (!TrGlobal.get_user_data().is_pif_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS);

                if (!TrGlobal.get_user_data().is_440_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_FNS_440);

                if (!TrGlobal.get_user_data().is_311_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_FNS_311);

                if (!TrGlobal.get_user_data().is_4512base_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_FNS_4512);

                if (!TrGlobal.get_user_data().is_1459_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_FTS_1459);

                if (!TrGlobal.get_user_data().is_kyc_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_KYC);

                if (!TrGlobal.get_user_data().is_4936_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_4936);

                if (!TrGlobal.get_user_data().is_5930_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_5930);

                if (!TrGlobal.get_user_data().is_550_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_CB_550);

                if (!TrGlobal.get_user_data().is_delta_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_DELTA);

                if (!TrGlobal.get_user_data().is_azv_avail())
                    type_list.Remove(RCNotifyType.NOTIFY_TYPE_AZV);
            }

            // A new list is built on every call, so callers may change it freely.
            return type_list;
        }

        /// <summary>
        /// Данные вместо xml: unpack_from_xml оставляет значения по умолчанию, не разбирая xml.
        /// </summary>
        public const string NONEED_REGET_XML_DATA = "aaaaaaaaa";

        /// <summary>
        /// Получить: На какой индекс вкладки редактора правил перейти при запросе по тегу
        /// </summary>
        /// <returns></returns>
        public virtual int get_tab_panel_index()
        {
            // The base rule always opens the first tab of the rule editor. Subclasses override
            // this to open a different one.
            return 0;
        }

        /// <summary>
        /// Получить текст темы по умолчанию
        /// </summary>
        /// <returns></returns>
        public virtual string get_default_subject()
        {
            // The default subject is the type caption, which is an empty string for a type without
            // a caption.
            return get_not_caption_by_type(this.n_type);
        }

        /// <summary>
        /// Создать экземпляр пустого правила
        /// </summary>
        /// <param name="_n_type"></param>
        /// <param name="db_conn"></param>
        /// <param name="ex_data"></param>
        /// <param name="suggested_name"></param>
        /// <returns></returns>
        public static RCNotify create(RCNotifyType _n_type, PsDb db_conn, object ex_data, string suggested_name = "")
        {
            int n;

            // With a connection, the id is the next value of the s_tags_tag_id_seq sequence, which
            // is advanced on every such call. Without a connection the rule gets id 0.
            n = 0;
            if (db_conn != null)
                n = (int)db_conn.get_seq_and_incr("s_tags_tag_id_seq");      // получить ID правила

            // ret stays null when the type matches none of the branches below, so callers must
            // handle a null result. If a connection was given, the sequence has still been
            // advanced.
            RCNotify ret = null;
            // Types without a sub-type ignore ex_data: runtime error, IES1, IES2, period miss,
            // MPSO reminder, 550-P and ZBR.
            if (_n_type == RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR)
                ret = new RCNotifyRuntimeError(suggested_name, n);

            if (_n_type == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                ret = new RCNotifyErrIES1(suggested_name, n);

            if (_n_type == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                ret = new RCNotifyErrIES2(suggested_name, n);

            if (_n_type == RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS)
                ret = new RCNotifyErrPeriodMiss(suggested_name, n);

            if (_n_type == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
                ret = new RCNotifyMpsoBefore(suggested_name, n);

            // For types with a sub-type, ex_data may carry the boxed sub-type enum value, and null
            // selects the default written in that branch. A boxed value of another kind, such as a
            // string, makes the unboxing cast throw InvalidCastException.
            if (_n_type == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
            {
                RCNotifyPifSubType pif_sub = RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS;
                if (ex_data != null)
                    pif_sub = (RCNotifyPifSubType)ex_data;
                ret = new RCNotifyPifNewStatus(suggested_name, n, pif_sub);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_FNS_440)
            {
                RCNotifyFnsType fns440 = RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR;
                if (ex_data != null)
                    fns440 = (RCNotifyFnsType)ex_data;
                ret = new RCNotifyFns440(suggested_name, n, fns440);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_FNS_311)
            {
                RCNotifyFnsType fns311 = RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR;
                if (ex_data != null)
                    fns311 = (RCNotifyFnsType)ex_data;
                ret = new RCNotifyFns311(suggested_name, n, fns311);
            }

            // The defaults in this method apply to freshly created rules. create_from_db starts
            // some types from a different sub-type, for example NOTIFY_FNS_4512_OUT_ERR there
            // against NOTIFY_FNS_4512_KVIT_ERR here.
            if (_n_type == RCNotifyType.NOTIFY_TYPE_FNS_4512)
            {
                RCNotify4512Type fns4512 = RCNotify4512Type.NOTIFY_FNS_4512_KVIT_ERR;
                if (ex_data != null)
                    fns4512 = (RCNotify4512Type)ex_data;
                ret = new RCNotifyFns4512(suggested_name, n, fns4512);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_FTS_1459)
            {
                RCNotify1459Type FTS1459 = RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR;
                if (ex_data != null)
                    FTS1459 = (RCNotify1459Type)ex_data;
                ret = new RCNotifyFts1459(suggested_name, n, FTS1459);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_CB_550)
                ret = new RCNotifyCb550(suggested_name, n);

            if (_n_type == RCNotifyType.NOTIFY_TYPE_KYC)
            {
                RCNotifyKycType kyctype = RCNotifyKycType.NOTIFY_KYC_IN_REPORT;
                if (ex_data != null)
                    kyctype = (RCNotifyKycType)ex_data;
                ret = new RCNotifyKyc(suggested_name, n, kyctype);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_4936)
            {
                RCNotify4936Type nt4936 = RCNotify4936Type.NOTIFY_KYC_OUT_CHECK_ERROR;
                if (ex_data != null)
                    nt4936 = (RCNotify4936Type)ex_data;
                ret = new RCNotify4936(suggested_name, n, nt4936);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_DELTA)
            {
                RCNotifyDeltaType rcdtype = RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT;
                if (ex_data != null)
                    rcdtype = (RCNotifyDeltaType)ex_data;
                ret = new RCNotifyDelta(suggested_name, n, rcdtype);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_5930)
            {
                RCNotify5930Type nt5930 = RCNotify5930Type.NOTIFY_5930_IN_CB_NEW;
                if (ex_data != null)
                    nt5930 = (RCNotify5930Type)ex_data;
                ret = new RCNotify5930(suggested_name, n, nt5930);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_AZV)
            {
                RCNotifyAZVType azvtype = RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW;
                if (ex_data != null)
                    azvtype = (RCNotifyAZVType)ex_data;
                ret = new RCNotifyAZV(suggested_name, n, azvtype);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_RFOIV)
            {
                RCNotifyRFoivType rvfoiv = RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT;
                if (ex_data != null)
                    rvfoiv = (RCNotifyRFoivType)ex_data;
                ret = new RCNotifyRFoiv(suggested_name, n, rvfoiv);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
            {
                // EPVV, NBKI and notary rules come from their own namespaces, but they are built
                // in the same way: the sub-type comes from ex_data or from the default.
                epvv_workflow.RCNotifyEpvvType ntepvv = epvv_workflow.RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW;
                if (ex_data != null)
                    ntepvv = (epvv_workflow.RCNotifyEpvvType)ex_data;
                ret = new epvv_workflow.RCNotifyEpvv(suggested_name, n, ntepvv);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_SFR_2207)
            {
                RCNotifySfr2207Type nt2207 = RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR;
                if (ex_data != null)
                    nt2207 = (RCNotifySfr2207Type)ex_data;
                ret = new RCNotifySfr2207(suggested_name, n, nt2207);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_CB_VBK181)
            {
                RCNotifyVbk181Type nt181 = RCNotifyVbk181Type.NOTIFY_VBK181_IN_INFO;
                if (ex_data != null)
                    nt181 = (RCNotifyVbk181Type)ex_data;
                ret = new RCNotifyVbk181(suggested_name, n, nt181);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_FNS_211)
            {
                RCNotifyFns211Type nt211 = RCNotifyFns211Type.NOTIFY_FNS_211_IN_ERR;
                if (ex_data != null)
                    nt211 = (RCNotifyFns211Type)ex_data;
                ret = new RCNotifyFns211(suggested_name, n, nt211);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_NBKI)
            {
                nbki_workflow.RCNotifyNbkiType ntnbki = nbki_workflow.RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO;
                if (ex_data != null)
                    ntnbki = (nbki_workflow.RCNotifyNbkiType)ex_data;
                ret = new nbki_workflow.RCNotifyNbki(suggested_name, n, ntnbki);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_NOTAR_234)
            {
                notar_workflow.RCNotifyNotar234Type ntnotar = notar_workflow.RCNotifyNotar234Type.NOTIFY_NOTAR_234_IN_INFO;
                if (ex_data != null)
                    ntnotar = (notar_workflow.RCNotifyNotar234Type)ex_data;
                ret = new notar_workflow.RCNotifyNotar234(suggested_name, n, ntnotar);
            }

            if (_n_type == RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO)
                ret = new RCNotifyZBRBraririo(suggested_name, n);

            // Returns the new rule with is_temporary true and is_active false. It is not yet saved
            // to the database.
            return ret;
        }

        /// <summary>
        /// Создать экземпляр по другому объекту копированием
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public static RCNotify create_by_copy(RCNotify other)
        {
            // Dispatch uses other.n_type, and each branch casts other to the matching subclass. If
            // n_type and the runtime class disagree, the cast throws InvalidCastException. other
            // must not be null.
            RCNotify ret = null;

            // The copy keeps other's id. Calling save_to_db on it therefore finds the existing row
            // and updates it rather than inserting a new one.
            if (other.n_type == RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR)
                ret = new RCNotifyRuntimeError((RCNotifyRuntimeError)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
                ret = new RCNotifyErrIES1((RCNotifyErrIES1)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
                ret = new RCNotifyErrIES2((RCNotifyErrIES2)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS)
                ret = new RCNotifyErrPeriodMiss((RCNotifyErrPeriodMiss)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
                ret = new RCNotifyMpsoBefore((RCNotifyMpsoBefore)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
                ret = new RCNotifyPifNewStatus((RCNotifyPifNewStatus)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_FNS_440)
                ret = new RCNotifyFns440((RCNotifyFns440)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_FNS_311)
                ret = new RCNotifyFns311((RCNotifyFns311)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_FNS_4512)
                ret = new RCNotifyFns4512((RCNotifyFns4512)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_CB_550)
                ret = new RCNotifyCb550((RCNotifyCb550)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_FTS_1459)
                ret = new RCNotifyFts1459((RCNotifyFts1459)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_DELTA)
                ret = new RCNotifyDelta((RCNotifyDelta)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_RFOIV)
                ret = new RCNotifyRFoiv((RCNotifyRFoiv)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_KYC)
                ret = new RCNotifyKyc((RCNotifyKyc)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_4936)
                ret = new RCNotify4936((RCNotify4936)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_5930)
                ret = new RCNotify5930((RCNotify5930)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_AZV)
                ret = new RCNotifyAZV((RCNotifyAZV)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
                ret = new epvv_workflow.RCNotifyEpvv((epvv_workflow.RCNotifyEpvv)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_NBKI)
                ret = new nbki_workflow.RCNotifyNbki((nbki_workflow.RCNotifyNbki)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO)
                ret = new RCNotifyZBRBraririo((RCNotifyZBRBraririo)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_SFR_2207)
                ret = new RCNotifySfr2207((RCNotifySfr2207)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_FNS_211)
                ret = new RCNotifyFns211((RCNotifyFns211)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_CB_VBK181)
                ret = new RCNotifyVbk181((RCNotifyVbk181)other);

            if (other.n_type == RCNotifyType.NOTIFY_TYPE_NOTAR_234)
                ret = new notar_workflow.RCNotifyNotar234((notar_workflow.RCNotifyNotar234)other);

            // Returns null when no branch matched the source's type.
            return ret;
        }

        // Создать экземпляр по результату запроса SQL
        public static RCNotify create_from_db(NpgsqlDataReader reader)
        {
            RCNotify r = null;
            // The raw column value is unboxed to RCNotifyType, so not_type must come back as a
            // boxed int. A NULL or a value of another width throws InvalidCastException.
            RCNotifyType t = (RCNotifyType)reader["not_type"];

            if (t == RCNotifyType.NOTIFY_TYPE_RUNTIME_ERROR)
            {
                // The empty name and id 10 given to each constructor do not survive. read_from_db
                // overwrites id, type, name, is_temporary and is_active from the row, then passes
                // not_data to the subclass.
                r = new RCNotifyRuntimeError("", 10);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_ERR_IES1)
            {
                r = new RCNotifyErrIES1("", 10);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_ERR_IES2)
            {
                r = new RCNotifyErrIES2("", 10);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_ERR_PERIOD_MISS)
            {
                r = new RCNotifyErrPeriodMiss("", 10);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_MPSO_BEFORE)
            {
                r = new RCNotifyMpsoBefore("", 10);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_PIF_NEW_STATUS)
            {
                // The sub-type given to constructors in this method is only the starting value of
                // the instance before read_from_db applies the row.
                r = new RCNotifyPifNewStatus("", 10, RCNotifyPifSubType.NOTIFY_PIF_SUBT_STATUS);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_FNS_440)
            {
                r = new RCNotifyFns440("", 10, RCNotifyFnsType.NOTIFY_FNS_440_OUT_ERR);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_FNS_311)
            {
                r = new RCNotifyFns311("", 10, RCNotifyFnsType.NOTIFY_FNS_311_OUT_ERR);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_FNS_4512)
            {
                r = new RCNotifyFns4512("", 10, RCNotify4512Type.NOTIFY_FNS_4512_OUT_ERR);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_CB_550)
            {
                r = new RCNotifyCb550("", 10);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_DELTA)
            {
                r = new RCNotifyDelta("", 10, RCNotifyDeltaType.NOTIFY_DELTA_OUT_REPORT);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_5930)
            {
                r = new RCNotify5930("", 10, RCNotify5930Type.NOTIFY_5930_IN_CB_NEW);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_NBKI)
            {
                r = new nbki_workflow.RCNotifyNbki("", 10, nbki_workflow.RCNotifyNbkiType.NOTIFY_NBKI_OUT_INFO);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_NOTAR_234)
            {
                r = new notar_workflow.RCNotifyNotar234("", 10, notar_workflow.RCNotifyNotar234Type.NOTIFY_NOTAR_234_OUT_INFO);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_FTS_1459)
            {
                r = new RCNotifyFts1459("", 10, RCNotify1459Type.NOTIFY_FTS_1459_IN_ERR);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_RFOIV)
            {
                r = new RCNotifyRFoiv("", 10, RCNotifyRFoivType.NOTIFY_RVOIV_OUT_REPORT);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_KYC)
            {
                r = new RCNotifyKyc("", 10, RCNotifyKycType.NOTIFY_KYC_IN_REPORT);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_4936)
            {
                r = new RCNotify4936("", 10, RCNotify4936Type.NOTIFY_KYC_OUT_CHECK_ERROR);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_AZV)
            {
                r = new RCNotifyAZV("", 10, RCNotifyAZVType.NOTIFY_AZV_IN_CB_NEW);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_EPVV_BASE)
            {
                r = new epvv_workflow.RCNotifyEpvv("", 10, epvv_workflow.RCNotifyEpvvType.NOTIFY_EPVV_IN_NEW);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_CB_VBK181)
            {
                r = new RCNotifyVbk181("", 10, RCNotifyVbk181Type.NOTIFY_VBK181_IN_ERR);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_FNS_211)
            {
                r = new RCNotifyFns211("", 10, RCNotifyFns211Type.NOTIFY_FNS_211_IN_INFO);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_SFR_2207)
            {
                r = new RCNotifySfr2207("", 10, RCNotifySfr2207Type.NOTIFY_SFR_2207_IN_ERR);
                r.read_from_db(reader);
            }

            if (t == RCNotifyType.NOTIFY_TYPE_ZBR_BRARIRIO)
            {
                r = new RCNotifyZBRBraririo("", 10);
                r.read_from_db(reader);
            }

            // Returns null for a not_type value that no branch handles.
            return r;
        }

        /// <summary>
        /// Попытка отправить "простого" уведомления
        /// </summary>
        /// <param name="smtpc"></param>
        /// <param name="_body_text"></param>
        public void try_send_basic_notify(RCSmtpNoterConfig smtpc, string _body_text)
        {
            bool is_mail_send;

            // is_mail_send becomes true only after SmtpServer.Send returns. Anything that fails
            // before or during Send leaves it false, which leads to the queueing step below.
            is_mail_send = false;
            // When notifications are switched off in the SMTP config, nothing is sent, logged or
            // queued.
            if (smtpc.noter_on)
            {
                RCSendMail failedMail = null;
                string to_addr_str = "";
                try
                {
                    System.Net.Mail.MailMessage mail_smtp = new System.Net.Mail.MailMessage();
                    System.Net.Mail.SmtpClient SmtpServer = new System.Net.Mail.SmtpClient();
                    SmtpServer.Port = smtpc.smtp_port;
                    SmtpServer.EnableSsl = smtpc.enable_ssl;
                    SmtpServer.Host = smtpc.smtp_host;
                    SmtpServer.Timeout = smtpc.time_out_ms;
                    SmtpServer.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;           // доставка по сети
                    // A login that is blank after trimming means the default credentials of the
                    // running process are used. Otherwise the configured login and password are
                    // sent.
                    if (smtpc.user_name_login.Trim() != "")
                    {
                        SmtpServer.UseDefaultCredentials = false;
                        SmtpServer.Credentials = new System.Net.NetworkCredential(smtpc.user_name_login, smtpc.user_name_pwd);
                    }
                    else
                    {
                        SmtpServer.UseDefaultCredentials = true;
                    }

                    // A non-blank to_addr on the rule replaces the configured recipient entirely;
                    // it is not added to it.
                    to_addr_str = smtpc.user_to;
                    if (to_addr.Trim() != "")
                        to_addr_str = to_addr;

                    mail_smtp.From = new System.Net.Mail.MailAddress(smtpc.user_from);
                    // base_utils.extract_to_list splits the address string into a list, and each
                    // entry becomes a separate recipient. A malformed address makes MailAddress
                    // throw FormatException, which is handled by the first catch block.
                    List<string> to_list; base_utils.extract_to_list(to_addr_str, out to_list);
                    for (int i = 0; i < to_list.Count; i++)
                        mail_smtp.To.Add(new System.Net.Mail.MailAddress(to_list[i]));

                    // The subject falls back to a fixed text unless the rule has its own non-blank
                    // to_subj.
                    mail_smtp.Subject = "SVK_Client_notification";
                    if (to_subj.Trim() != "")
                        mail_smtp.Subject = to_subj;
                    mail_smtp.Body = _body_text;
                    // The local creation time is appended after a blank line, in the current
                    // culture's default date format.
                    mail_smtp.Body += "\r\n\r\nДата формирования уведомления: " + System.DateTime.Now.ToString();
                    mail_smtp.BodyEncoding = System.Text.Encoding.UTF8;
                    mail_smtp.SubjectEncoding = System.Text.Encoding.UTF8;

                    // The retry object is built from the final body before Send. On a failed Send
                    // it therefore holds the same text, recipients and SMTP config as the attempt.
                    failedMail = new RCSendMail(mail_smtp.Body, to_subj, to_addr_str, "", this.name, smtpc);

                    SmtpServer.Send(mail_smtp);
                    is_mail_send = true;            // прошло значит - ок

                    SmtpServer.Dispose();
                    // A successful send is logged as a user-level info event that names the
                    // recipients and the rule.
                    string rr = "На адрес(а) " + to_addr_str + " направлено уведомление \"" + this.name + "\"";
                    new REvent(ELogLevel.UA_LOG_INFO, ELogType.UA_LOGT_USER, rr).log();
                }
                catch (System.SystemException ex)
                {
                    // Exceptions that derive from SystemException, such as FormatException, are
                    // passed whole to RexBaseException. Other exceptions, including SmtpException,
                    // which derives directly from Exception, go to the second handler with only
                    // their message. In both cases the object is created but not thrown, so
                    // execution continues to the failure handling below.
                    new RexBaseException(ex);
                }
                catch (Exception ex)
                {
                    new RexBaseException(ex.Message, ex.Message, true);
                }

                if (!is_mail_send)
                {
                    // A failed mail is handed to RCSendMail.add_global_queue, and a system-level
                    // warning is logged. The caller gets no return value or exception that signals
                    // the failure.
                    RCSendMail.add_global_queue(failedMail);               // в очередь!
                    string ktoa = "Ошибка отправки email уведомления '" + this.name + "' пользователю " + to_addr_str;
                    new REvent(ELogLevel.UA_LOG_WARN, ELogType.UA_LOGT_SYSTEM, ktoa).log();
                }
            }
        }

        /// <summary>
        /// Исключить ID правила из привязки к отчетности
        /// </summary>
        /// <param name="_t_id"></param>
        public void exclude_tag_id(int _t_id)
        {
            // Only the first matching entry is removed. add_tag_id never creates duplicates, but
            // add_tag_info appends without checking, so a duplicate id can remain after this call.
            for (int i = 0; i < tags_ids.Count; i++)
            {
                if (tags_ids[i] == _t_id)
                {
                    tags_ids.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Прочитать уведомление из БД
        /// </summary>
        /// <param name="reader"></param>
        public void read_from_db(NpgsqlDataReader reader)
        {
            // These columns are cast directly, so a NULL in not_id or is_active throws
            // InvalidCastException. not_name and not_data use as string, which gives null for
            // NULL, so name can end up null.
            this.id = (int)reader["not_id"];
            this.n_type = (RCNotifyType)reader["not_type"];
            // A rule read from storage is no longer temporary.
            this.is_temporary = false;
            this.is_active = (bool)reader["is_active"];
            this.name = reader["not_name"] as string;
            // The whole settings string is loaded with the row. It is parsed by the subclass only
            // after every base field has been set.
            string opt_data = reader["not_data"] as string;
            // расход памяти - вполне, но с точки зрения уменьшения запросов в постоянном коннекте к БД (порт) - оправдано
            unpack_from_xml(opt_data);
        }

        /// <summary>
        /// Прочитать из XML (внутренний класс)
        /// </summary>
        /// <param name="node_in"></param>
        public void read_from_node(XmlNode node_in)
        {
            // Every attribute must be present and well formed. A missing attribute makes
            // Attributes[...] return null, so .Value throws, and int.Parse or bool.Parse throw on
            // bad text. bool.Parse accepts the "True"/"False" that export_out writes.
            this.id = int.Parse(node_in.Attributes["not_id"].Value);
            this.name = node_in.Attributes["not_name"].Value;
            this.is_active = bool.Parse(node_in.Attributes["is_active"].Value);
            // The type is read as its integer value, matching how export_out writes it.
            this.n_type = (RCNotifyType)int.Parse(node_in.Attributes["not_type"].Value);
            this.is_temporary = false;
            // Tags are not read here; tags_ids keeps whatever it held before. The element's inner
            // XML goes back to the subclass in the same form that get_xml_val produced during
            // export.
            unpack_from_xml(node_in.InnerXml);
        }

        /// <summary>
        /// Экспорт формы для передачи ее файлом между клиентами РЭКС-Клиент
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        public XmlElement export_out(XmlDocument doc)
        {
            // The id, the type as an integer, the name and the active flag go into attributes, and
            // the subclass settings go into the element body. Linked tags and the to_addr/to_subj
            // fields are not written by this method.
            XmlElement node = doc.CreateElement(RCNotify.xml_class_name);
            node.SetAttribute("not_id", this.id.ToString());
            node.SetAttribute("not_type", ((int)this.n_type).ToString());
            node.SetAttribute("not_name", this.name);
            // bool.ToString writes "True" or "False", which bool.Parse in read_from_node reads
            // back.
            node.SetAttribute("is_active", this.is_active.ToString());
            // Setting InnerXml parses get_xml_val() as an XML fragment. The subclass must return
            // well-formed XML, otherwise this throws XmlException.
            node.InnerXml = get_xml_val();
            return node;
        }

        // код класса XML в файле формы
        public static string xml_class_name = "RCNotify";

        /// <summary>
        /// Прочитать из строки
        /// </summary>
        /// <param name="_xml_data"></param>
        public abstract void unpack_from_xml(string _xml_data);

        /// <summary>
        /// Получить строку с настройками объекта многоуровневки
        /// </summary>
        /// <returns></returns>
        public abstract string get_xml_val();

        /// <summary>
        /// Проверить: Тег уже в списке привязанных?
        /// </summary>
        /// <param name="ft"></param>
        /// <returns></returns>
        public bool check_tag_exist(RCFormTag ft)
        {
            // The check compares each stored id with ft.get_id(). The null guard matters only if
            // tags_ids is replaced, because the field is created at declaration.
            if (tags_ids != null)
            {
                for (int i = 0; i < tags_ids.Count; i++)
                {
                    if (tags_ids[i] == ft.get_id())
                        return true;// уже есть в списке
                }
            }

            return false;
        }

        /// <summary>
        /// Holds the ids of linked tags. add_tag_id keeps the list free of duplicates and sorted,
        /// save_to_db mirrors it into s_notifications_tags, and the XML settings do not include it.
        /// </summary>
        private List<int> tags_ids = new List<int>();  // определение к каким отчетностям будет применяться уведомление

        /// <summary>
        /// Recipient override. When non-blank it replaces smtpc.user_to in try_send_basic_notify.
        /// </summary>
        public string to_addr = "";
        /// <summary>
        /// Subject override. When non-blank it replaces the fixed subject of the email.
        /// </summary>
        public string to_subj = "";

        // Копирующий метод
        protected RCNotify(RCNotify _other)
        {
            // Copies every base field except db_temp_values, which stays null on the copy until
            // reload_db_temp_values is called.
            this.n_type = _other.n_type;
            this.id = _other.id;
            this.name = _other.name;
            this.to_addr = _other.to_addr;
            this.to_subj = _other.to_subj;
            this.is_may_have_okud_form = _other.is_may_have_okud_form;
            this.is_temporary = _other.is_temporary;
            this.is_active = _other.is_active;
            // tags_ids is rebuilt element by element, so the copy owns its own list and changes to
            // one rule's tags do not affect the other.
            this.tags_ids.Clear();
            for (int i = 0; i < _other.tags_ids.Count; i++)
                this.tags_ids.Add(_other.tags_ids[i]);
        }

        /// <summary>
        /// Перезагрузить значения работы с БД
        /// </summary>
        /// <param name="db_conn"></param>
        public void reload_db_temp_values(PsDb db_conn)
        {
            // Replaces any previous RCSer with a new one keyed by this rule's id. The id is read
            // at this moment, so call this after the id is final.
            this.db_temp_values = new RCSer(db_conn, (long)id);
        }

        /// <summary>
        /// Сохранить внутренние параметры в БД
        /// </summary>
        /// <param name="db_conn"></param>
        public void save_db_temp_values(PsDb db_conn)
        {
            // Before reload_db_temp_values has run, db_temp_values is null and this method does
            // nothing.
            if (this.db_temp_values != null)
                this.db_temp_values.write_to_db(db_conn);
        }

        /// <summary>
        /// Удалить объект из БД
        /// </summary>
        /// <param name="db_conn"></param>
        public void delete_from_db(PsDb db_conn)
        {
            // Only the s_notifications row is deleted here. This method issues no statement for
            // s_notifications_tags.
            db_conn.do_command_query("DELETE FROM s_notifications WHERE not_id = " + id.ToString());
            // The state sequence is advanced after the delete. Its value is not used; only the
            // increment itself takes place.
            var seq2 = db_conn.get_seq_and_incr("s_notifications_state_seq");      // получить ID объекта с инкрементом
        }

        /// <summary>
        /// Запись в БД в качестве импорта без триггеров
        /// </summary>
        /// <param name="db_conn"></param>
        public void save_to_db_import(PsDb db_conn)
        {
            // Single quotes are doubled so the name can sit inside the SQL literal, and a null
            // name is written as an empty string. The XML settings are passed as parameter
            // :param01.
            string sql_name = (name ?? "").Replace("'", "''");
            // Unlike save_to_db, this runs a plain INSERT with no existence check. It writes no
            // tag links and does not advance the state sequence.
            db_conn.do_command_query_par("INSERT INTO s_notifications( not_id, not_type, not_name, not_data, is_active)VALUES (" + id.ToString() + ", " + ((int)n_type).ToString() + ", '" + sql_name + "', :param01, " + sql_utils.Bool_ToSql(is_active) + ")", new string[] { get_xml_val() });
        }

        /// <summary>
        /// Записать объект в БД
        /// </summary>
        /// <param name="db_conn"></param>
        public void save_to_db(PsDb db_conn)
        {
            // The row is updated when a row with this id already exists and inserted otherwise.
            // Numbers are formatted into the SQL, the name goes in as an escaped literal and the
            // XML settings go in as :param01.
            string sql_name = (name ?? "").Replace("'", "''");
            // UPDATE или INSERT в s_notifications
            if (db_conn.do_scalar_query("SELECT COUNT(*) FROM s_notifications WHERE not_id = " + id.ToString()) > 0)
                db_conn.do_command_query_par("UPDATE s_notifications SET not_type=" + ((int)n_type).ToString() + ", not_name='" + sql_name + "', not_data= :param01, is_active=" + sql_utils.Bool_ToSql(is_active) + " WHERE not_id =" + id.ToString(), new string[] { get_xml_val() });
            else
                db_conn.do_command_query_par("INSERT INTO s_notifications( not_id, not_type, not_name, not_data, is_active)VALUES (" + id.ToString() + ", " + ((int)n_type).ToString() + ", '" + sql_name + "', :param01, " + sql_utils.Bool_ToSql(is_active) + ")", new string[] { get_xml_val() });

            // проверить UPDATE или DELETE multy s_notifications_tags
            NpgsqlDataReader reader = null;
            // Tag links are then brought in line with tags_ids: stored ids that are no longer in
            // memory are deleted, and ids that are missing in storage are inserted. For example,
            // tags_ids = [3, 5] with stored links [5, 7] deletes link 7, keeps 5 and inserts 3 if
            // tag 3 exists in s_tags.
            List<int> tags_ids_in_db = new List<int>();
            db_conn.do_exec_query("SELECT tag_id FROM s_notifications_tags WHERE not_id = " + id.ToString(), out reader);
            while (reader.Read())
                tags_ids_in_db.Add((int)reader["tag_id"]);
            // Npgsql allows one open reader per connection by default, so the reader is closed
            // before the delete and insert commands below run on the same connection.
            reader.Close();
            for (int i = 0; i < tags_ids_in_db.Count(); i++)
            {
                int one_db_id = tags_ids_in_db[i];
                if (!base_utils.find_list_int(tags_ids, one_db_id))
                    db_conn.do_command_query("DELETE FROM  s_notifications_tags WHERE not_id = " + id.ToString() + " AND tag_id = " + one_db_id.ToString());
            }
            // проверить INSERT multy s_notifications_tags
            for (int i = 0; i < tags_ids.Count; i++)
            {
                if (!base_utils.find_list_int(tags_ids_in_db, tags_ids[i]))
                {
                    // A tag id missing from s_tags is skipped without notice but stays in
                    // tags_ids, so every later save checks it again.
                    if (0 < db_conn.do_scalar_query("SELECT COUNT(*) FROM s_tags WHERE tag_id = " + tags_ids[i].ToString()))         // что-бы не было ошибок FOREIGNT KEY к несуществующему!
                        db_conn.do_command_query("INSERT INTO s_notifications_tags(not_id, tag_id) VALUES (" + id.ToString() + "," + tags_ids[i].ToString() + ")");
                }
            }

            // The state sequence is advanced after each save, as in delete_from_db. Its value is
            // unused.
            var seq2 = db_conn.get_seq_and_incr("s_notifications_state_seq");  
        }

        /// <summary>
        /// Получить связанные с уведомлением ID тегов
        /// </summary>
        /// <param name="_tags"></param>
        public void get_tag_ids(out List<int> _tags)
        {
            // Returns a copy, so callers can change the list without altering the rule. Changes to
            // the rule go through add_tag_id and remove_tag_id.
            _tags = new List<int>();
            for (int i = 0; i < tags_ids.Count; i++)
                _tags.Add(tags_ids[i]);
        }

        /// <summary>
        /// Добавить ID тега
        /// </summary>
        /// <param name="_new_tag"></param>
        /// <returns></returns>
        public bool add_tag_id(int _new_tag)
        {
            // проверка на дубликат
            for (int i = 0; i < tags_ids.Count; i++)
            {
                // A duplicate id returns false and leaves the list unchanged.
                if (tags_ids[i] == _new_tag)
                    return false;
            }

            this.tags_ids.Add(_new_tag);
            // The list is sorted again after each add, so it stays in ascending order when filled
            // only through this method. For example, adding 4 to [2, 7] gives [2, 4, 7].
            this.tags_ids.Sort();
            return true;
        }

        /// <summary>
        /// Удалить связь с тегом
        /// </summary>
        /// <param name="_new_tag"></param>
        /// <returns></returns>
        public bool remove_tag_id(int _new_tag)
        {
            for (int i = 0; i < tags_ids.Count; i++)
            {
                if (tags_ids[i] == _new_tag)
                {
                    // The scan only decides the return value. List.Remove then deletes the first
                    // occurrence of the id.
                    tags_ids.Remove(_new_tag);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Добавить информацию по связанным тегам
        /// </summary>
        /// <param name="ids"></param>
        public void add_tag_info(List<KeyValuePair<int, int>> ids)
        {
            // Takes (notification id, tag id) pairs and keeps only those whose key equals this.id.
            // Values are appended with no duplicate check and no sorting, unlike add_tag_id.
            for (int i = 0; i < ids.Count; i++)
            {
                if (ids[i].Key == this.id)
                    tags_ids.Add(ids[i].Value);
            }
        }

        public RCNotifyType get_n_type()
        {
            return this.n_type;
        }

        /// <summary>
        /// The rule type drives factory dispatch, the caption and the default subject. It is stored
        /// as an integer in not_type and in the exported not_type attribute.
        /// </summary>
        protected RCNotifyType n_type;

        public bool get_is_may_have_okud_form()
        {
            return this.is_may_have_okud_form;
        }

        /// <summary>
        /// Set by the constructor and copied by the copy constructor. The base save and export
        /// methods do not write it.
        /// </summary>
        protected bool is_may_have_okud_form = false;

        /// <summary>
        /// Same caption as get_not_caption_by_type for this rule's type, or an empty string when
        /// the type has no caption.
        /// </summary>
        public string get_not_caption()
        {
            return get_not_caption_by_type(this.n_type);
        }

        /// <summary>
        /// Получить флаг того - может ли уведомление иметь связку с правилом проверки?
        /// </summary>
        /// <returns></returns>
        public virtual bool is_may_have_related_rules()
        {
            // Base rules have no linked check rules. The hooks in this group return false, or an
            // empty list, until a subclass overrides them.
            return false;
        }

        /// <summary>
        /// Добавить/обновить guid правила проверки. Если такого guid нет то просто добавляется, если есть заменяется на новый
        /// </summary>
        /// <param name="new_rule_guid"></param>
        /// <returns></returns>
        public virtual bool add_related_guid_st(string new_rule_guid)
        {
            return false;
        }
        /// <summary>
        /// Удалить guid правила проверки
        /// </summary>
        /// <param name="del_rule_guid"></param>
        /// <returns></returns>
        public virtual bool delete_related_guid_st(string del_rule_guid)
        {
            return false;
        }

        /// <summary>
        /// Получить ссылки на правила проверки
        /// </summary>
        /// <param name="_rc_guids"></param>
        public virtual void get_rules_guids(out List<string> _rc_guids)
        {
            // The out list is always a new, non-null, empty list in the base class.
            _rc_guids = new List<string>();
        }

        /// <summary>
        /// Получить: Уведомление может иметь подформы?
        /// </summary>
        /// <returns></returns>
        public virtual bool is_may_have_sub_forms()
        {
            // Sub-form support is also off in the base class. The hooks below report false, empty
            // lists and an empty caption.
            return false;
        }

        /// <summary>
        /// Получить выбранную подформу?
        /// </summary>
        /// <returns></returns>
        public virtual void get_active_sub_forms(out List<string> sub_forms)
        {
            // The out list is always a new, non-null, empty list in the base class.
            sub_forms = new List<string>();
        }

        /// <summary>
        /// Попробовать назначить новую подформу. Если не получится то вернется "нет"
        /// </summary>
        /// <returns></returns>
        public virtual bool try_add_sub_form(string new_sub_form_name)
        {
            return false;
        }

        /// <summary>
        ///  Попробовать удалить невыбранную подформу
        /// </summary>
        /// <param name="del_sub_form"></param>
        /// <returns></returns>
        public virtual bool try_del_sub_form(string del_sub_form)
        {
            return false;
        }
        /// <summary>
        /// Получить все назначенные подформы
        /// </summary>
        /// <returns></returns>
        public virtual List<string> get_all_sub_forms()
        {
            return new List<string>();
        }
        /// <summary>
        /// Получить заголовок блока всех подформ
        /// </summary>
        /// <returns></returns>
        public virtual string get_sub_form_sel_caption()
        {
            return "";
        }

        /// <summary>
        /// The id comes from s_tags_tag_id_seq in create or from not_id on load, and the copy
        /// constructor copies it. It is the key in all SQL here and in the RCSer built by
        /// reload_db_temp_values.
        /// </summary>
        public int id;                              // ID правила
        /// <summary>
        /// The name can be null after read_from_db when not_name is NULL. The save methods write
        /// null as an empty string.
        /// </summary>
        public string name;                         // наименование правила
        /// <summary>
        /// True for rules built by create and not yet loaded. Cleared by read_from_db and
        /// read_from_node.
        /// </summary>
        public bool is_temporary;                   // под-форма временная
        /// <summary>
        /// Starts false in new rules. It is stored in the is_active column and in the exported
        /// attribute.
        /// </summary>
        public bool is_active;                      // Активно ли правило для данного пользователя
        /// <summary>
        /// Stays null until reload_db_temp_values runs. The copy constructor does not copy it.
        /// </summary>
        protected RCSer db_temp_values = null;      // хендлер для хранения особых значений для состояния правил
    }
}
