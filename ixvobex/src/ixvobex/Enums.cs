using EsodHttpClient;

namespace ixvobex
{
    /// <summary>
    /// Zero is SYSTEM, so an unset ELogType field (default 0) reads as a system entry rather than a
    /// user one.
    /// </summary>
    public enum ELogType
    {
        UA_LOGT_SYSTEM = 0,
        UA_LOGT_USER = 1
    };
    /// <summary>
    /// Lower numbers are more severe, so a numeric test such as level &lt;= UA_LOG_INFO selects
    /// ERROR, WARN and INFO (1..3). There is no zero member, so default(ELogLevel) is not a named
    /// level.
    /// </summary>
    public enum ELogLevel
    {
        UA_LOG_ERROR = 1,
        UA_LOG_WARN = 2,
        UA_LOG_INFO = 3,
        UA_LOG_DEBUG = 4,
        UA_LOG_TRACE = 5
    };

    /// <summary>
    /// Zero is READY_TO_START, so a freshly defaulted state field reads as not yet started.
    /// </summary>
    public enum EThreadState
    {
        THREAD_READY_TO_START = 0,
        THREAD_RUNNING = 1,
        THREAD_PAUSED = 2,
        THREAD_ENDED = 3
    }

    /// <summary>
    /// Values start at 1, so default(EnIntRedrawSection) is 0 and matches no section.
    /// </summary>
    public enum EnIntRedrawSection
    {
        INT_REDRAW_ALL = 1,
        INT_REDRAW_RULES_IN = 2,
        INT_REDRAW_RULES_OUT = 3,
        INT_REDRAW_FORMS = 4,
    }

    public enum ERcServiceState
    {
        RC_SERVICE_STOPPED = 0x0,
        RC_SERVICE_ACTIVE = 0x1,
        /// <summary>
        /// UNKNOWN is set apart at 100 so that a future state with a small number cannot collide
        /// with it.
        /// </summary>
        RC_SERVICE_UNKNOWN = 100,
    }

    /// <summary>
    /// There is no zero member, so an unassigned volume is the unnamed value 0.
    /// </summary>
    public enum EFnsVolumeType{
        FNS_VOLUME_440 = 1,
        FNS_VOLUME_311 = 2,
        CB_VOLUME_550 = 3
    }

    /// <summary>
    /// Codes are grouped by hundreds: 1-2 are generic, the 100s are KLICO report and IES kinds, 201
    /// is the XML report and 301 is a receipt.
    /// </summary>
    public enum EDocType
    {
        DOC_TYPE_NOT_SET = 0,
        DOC_TYPE_BASE_REPORT = 1,
        DOC_TYPE_TRANSP_FILE = 2,
        /// <summary>
        /// The numbers 101 and 102 also appear in EDocKeyType for the daily K and G reports. Keep
        /// the two enums in step if either changes.
        /// </summary>
        DOC_TYPE_KLICO_K_REP = 101,
        DOC_TYPE_KLICO_G_REP = 102,
        DOC_TYPE_KLICO_IES1 = 110,
        DOC_TYPE_KLICO_IES2 = 111,
        DOC_TYPE_KLICO_XML_REP = 201,
        DOC_TYPE_TK_KVIT = 301
    }

    /// <summary>
    /// Codes below 100 belong to 440 and codes from 100 up belong to 311. In each block, 1 and 2
    /// (or 100 and 101) are the transport-file directions.
    /// </summary>
    public enum EDocFoivType
    {
        DOC_TYPE_NOT_SET = 0,
        DOC_TYPE_440_TRANSP_FILE_FROM_KO = 1,    // Здесь и далее - внутренние типы (для доков включаемых в
        DOC_TYPE_440_TRANSP_FILE_TO_KO = 2,    // транспортные файлы ЕСОД и прочих служебных/нестандартных нужд)
        DOC_TYPE_440_DOC = 13,
        DOC_TYPE_440_PAPER_DOC = 14,
        DOC_TYPE_440_KVIT_PB = 15,
        DOC_TYPE_440_BZ1 = 16,
        DOC_TYPE_440_KVIT_IZVTUB = 17,
        DOC_TYPE_440_KVIT_FNS = 18,
        DOC_TYPE_440_NOTIFICATION = 19,
        DOC_TYPE_440_KVIT_SPEC = 20,
        DOC_TYPE_311_TRANSP_FILE_FROM_KO = 100,
        DOC_TYPE_311_TRANSP_FILE_TO_KO = 101,
        DOC_TYPE_311_DOC = 112,
        DOC_TYPE_311_KVIT_UV = 113,
        DOC_TYPE_311_KVIT_FOIV = 114
    }

    public enum EDoc4512InternalType
    {
        DOC_TYPE_4512_NOT_SET = 0,
        DOC_TYPE_4512_TRANSP_FILE_FROM_KO = 1,    //. Здесь и далее - внутренние типы (для доков включаемых в
        DOC_TYPE_4512_TRANSP_FILE_TO_KO = 2,    //. транспортные файлы ЕСОД и прочих служебных/нестандартных нужд)
        DOC_TYPE_4512_OUT_DOC = 10,
        DOC_TYPE_4512_UV_CB_TRAN = 11,   //. Уведомление о зачислении/списании средств на детский счет
        DOC_TYPE_4512_UV_FNS_TRAN = 12,
        DOC_TYPE_4512_UV_FTS_TRAN = 13,
        DOC_TYPE_4512_KVIT_FNS_FE = 21,   //. Документ ФО в квитанции от ФНС
        DOC_TYPE_4512_KVIT_FTS_FE = 22,   //. Документ ФО в квитанции от ФТС
        DOC_TYPE_4512_KVIT_FNS_N = 23,   //. Документ в квитанции от ФНС
        DOC_TYPE_4512_OUT_UKEP = 100,   //. Подпись ФО
    }

    /// <summary>
    /// Each _SF member is its base member plus 100. For example, IN_DOC 10 becomes 110 and KVIT_FE
    /// 21 becomes 121. Preserve that offset when adding a pair.
    /// </summary>
    public enum EDoc1459InternalType
    {
        DOC_TYPE_1459_NOT_SET = 0,
        DOC_TYPE_1459_TRANSP_FILE_FROM_KO = 1,    //. Здесь и далее - внутренние типы (для доков включаемых в
        DOC_TYPE_1459_TRANSP_FILE_TO_KO = 2,    //. транспортные файлы ЕСОД и прочих служебных/нестандартных нужд)
        DOC_TYPE_1459_IN_DOC = 10,
        DOC_TYPE_1459_IN_ARJ_LIST = 11,   //. список из архива
        DOC_TYPE_1459_IN_DOC_CONFIRM = 12,   //. подтверждение входящего ЭС
        DOC_TYPE_1459_UV_CB_TRAN = 13,   //. Уведомление о зачислении/списании средств на детский счет
        DOC_TYPE_1459_KVIT_FE = 21,   //. Документ ФО в квитанции
        DOC_TYPE_1459_IN_DOC_SF = 110,
        DOC_TYPE_1459_IN_ARJ_LIST_SF = 111,   //. список из архива
        DOC_TYPE_1459_IN_DOC_SF_CONFIRM = 112,   //. подтверждение входящего ЭС
        DOC_TYPE_1459_UV_CB_TRAN_SF = 113,   //. Уведомление о зачислении/списании средств на детский счет
        DOC_TYPE_1459_KVIT_FE_SF = 121,   //. Документ ФО в квитанции
    }

    /// <summary>
    /// Zero is DOC_OUT, so a defaulted direction counts as outgoing.
    /// </summary>
    public enum EDocIOType
    {
        DOC_OUT = 0,
        DOC_IN = 1
    }

    /// <summary>
    /// These values equal EDocType DOC_TYPE_KLICO_K_REP (101) and DOC_TYPE_KLICO_G_REP (102).
    /// Declaration order does not matter; only the numbers do.
    /// </summary>
    public enum EDocKeyType
    {
        KEY_DOC_KLIKO_G_REP_DAILY = 102,
        KEY_DOC_KLIKO_K_REP_DAILY = 101,
    }

    /// <summary>
    /// 0 and 1 are the generic out and in filters. The other filters use one hundred-block per
    /// exchange, such as 200s for 440 and 400s for 4512. In the 440, 311, KYC and 5930 blocks the
    /// low digit is 0 for outgoing and 1 for incoming. The 4512 and 1459 blocks instead number
    /// their stages 0..3.
    /// </summary>
    public enum EFilterBaseType
    {
        msgFilterNone = -1,             // фильтр не выбран
        MSG_FILTER_OUT = 0,
        MSG_FILTER_IN = 1,
        MSG_FILTER_CB4_IN = 100,    
        MSG_FILTER_440_OUT = 200,    
        MSG_FILTER_440_IN = 201,    
        MSG_FILTER_311_OUT = 210,    
        MSG_FILTER_311_IN = 211,    
        MSG_FILTER_PIF_OUT = 300,    
        MSG_FILTER_4512_PRESEND = 400,
        MSG_FILTER_4512_SENDING = 401,
        MSG_FILTER_4512_INWORK = 402,
        MSG_FILTER_4512_ARCHIVE = 403,
        MSG_FILTER_1459_INBOX = 500,
        MSG_FILTER_1459_ABS_OUT = 501,
        MSG_FILTER_1459_TR_OUT = 502,
        MSG_FILTER_1459_ARCHIVE = 503,
        MSG_FILTER_KYC_IN = 600,
        MSG_FILTER_KYC_OUT = 601,
        MSG_FILTER_5930_IN = 700,
        MSG_FILTER_5930_OUT = 701,
    }

    // Типы документов транспортные //
    public enum EFnsTagDocType
    {
        /// <summary>
        /// Codes run 1000-1299 for 440, 2000-2199 for 311 and 3000s for SFR. The 440 members are
        /// not declared in numeric order, so check a new code against the whole list for
        /// duplicates.
        /// </summary>
        FNS_TAG_NOT_SET = 0,
        FNS_TAG_440_DOC__RPO = 1000,
        FNS_TAG_440_DOC__ZSN = 1001,
        FNS_TAG_440_DOC__ZSO = 1002,
        FNS_TAG_440_DOC__ZSV = 1003,
        FNS_TAG_440_DOC__ZSD = 1103,
        FNS_TAG_440_DOC__ROO = 1004,
        FNS_TAG_440_DOC__PNO = 1005,
        FNS_TAG_440_DOC__PPD = 1006,
        FNS_TAG_440_DOC__PKO = 1007,
        FNS_TAG_440_DOC__APN = 1008,
        FNS_TAG_440_DOC__APO = 1009,
        FNS_TAG_440_DOC__APZ = 1010,
        FNS_TAG_440_DOC__TRB = 1011,
        FNS_TAG_440_DOC__TRG = 1012,
        FNS_TAG_440_DOC__PPM = 1020,
        FNS_TAG_440_DOC__PPV = 1021,
        FNS_TAG_440_DOC__UPO = 1100,
        FNS_TAG_440_DOC__UNO = 1105,
        FNS_TAG_440_DOC__UPD = 1106,
        FNS_TAG_440_DOC__UKO = 1107,
        FNS_TAG_440_DOC__UPM = 1120,
        FNS_TAG_440_DOC__UPV = 1121,
        FNS_TAG_440_DOC__UPN = 1108,
        FNS_TAG_440_DOC__UDO = 1109,
        FNS_TAG_440_DOC__UVNPDUS = 1110,
        FNS_TAG_440_DOC__RPS     = 1111,
        FNS_TAG_440_DOC__IN_PAPER = 1099,
        FNS_TAG_440_DOC__BNS = 1013,
        FNS_TAG_440_DOC__BOS = 1014,
        FNS_TAG_440_DOC__BVS_BVD = 1015,
        FNS_TAG_440_DOC__BNP = 1016,
        FNS_TAG_440_DOC__BDS_BDD = 1017,
        FNS_TAG_440_NOT__DSB = 1200,
        FNS_TAG_440_NOT__BUV = 1201,
        FNS_TAG_440_NOT__BUB = 1290,
        FNS_TAG_440_NOT__UBP = 1291,
        FNS_TAG_440_IZVTUB = 1202,
        FNS_TAG_440_KWTFCB = 1203,
        FNS_TAG_440_PB1 = 1204,
        FNS_TAG_440_PB2 = 1205,
        FNS_TAG_440_BZ1 = 1206,
        FNS_TAG_311_DOC_JUR = 2001,
        FNS_TAG_311_DOC_PHIZ = 2002,
        FNS_TAG_311_DOC_ESP = 2003,
        FNS_TAG_311_DOC_KESP = 2004,
        FNS_TAG_311_UV = 2010,
        FNS_TAG_311_FNS_OK = 2100,
        FNS_TAG_311_FNS_WARN = 2101,
        FNS_TAG_311_FNS_ERROR = 2102,
        FNS_TAG_311_PFR_RECV = 2110,
        FNS_TAG_311_FSS_RECV = 2111,
        FNS_TAG_311_PFR_CORR = 2120,
        FNS_TAG_311_FSS_CORR = 2121,
        SFR_TAG_311_DOC_SMEV = 3000,
        SFR_TAG_311_KVIT_SMEV = 3100,
    }

    /// <summary>
    /// Zero is WERBA, so a defaulted crypto-provider setting selects it.
    /// </summary>
    public enum EN_SKZI_TYPE
    {
        SKZI_TYPE_WERBA = 0,
        SKZI_TYPE_SIGNA = 1,
        SKZI_TYPE_CPRO = 2
    }

    // NOTIFY //
    public enum RCNotifyType
    {
        /// <summary>
        /// Members are not declared in numeric order (PIF_NEW_STATUS 300 follows 500).
        /// Enum.GetValues still returns them sorted by value.
        /// </summary>
        NOTIFY_TYPE_NO_VALUE = 0,
        NOTIFY_TYPE_RUNTIME_ERROR = 10,
        NOTIFY_TYPE_ERR_IES1 = 101,
        NOTIFY_TYPE_ERR_IES2 = 102,
        NOTIFY_TYPE_ERR_PERIOD_MISS = 201,
        NOTIFY_TYPE_MPSO_BEFORE = 202,
        NOTIFY_TYPE_FNS_440 = 400,
        NOTIFY_TYPE_FNS_311 = 410,
        NOTIFY_TYPE_FNS_4512 = 500,
        NOTIFY_TYPE_CB_VBK181 = 520,
        NOTIFY_TYPE_PIF_NEW_STATUS = 300,
        NOTIFY_TYPE_CB_550 = 550,
        NOTIFY_TYPE_FTS_1459 = 600,
        NOTIFY_TYPE_KYC = 700,
        NOTIFY_TYPE_4936 = 800,
        NOTIFY_TYPE_DELTA = 900,
        NOTIFY_TYPE_5930 = 1000,
        NOTIFY_TYPE_AZV = 1100,
        NOTIFY_TYPE_ZBR_BRARIRIO = 1200,
        NOTIFY_TYPE_SFR_2207 = 1220,
        NOTIFY_TYPE_FNS_211 = 1230,
        NOTIFY_TYPE_RFOIV = 1300,
        NOTIFY_TYPE_NBKI = 1400,
        NOTIFY_TYPE_NOTAR_234 = 1500,
        NOTIFY_TYPE_EPVV_BASE = 2000
    }

    /// <summary>
    /// 440 codes sit in the 1-4 range and 311 codes in 11-14, so 311 code = 440 code + 10. The
    /// daily 440 summary is kept apart at 20.
    /// </summary>
    public enum RCNotifyFnsType
    {
        NOTIFY_FNS_440_OUT_ERR = 1,
        NOTIFY_FNS_440_IN_ERR = 2,
        NOTIFY_FNS_440_IN_SUMMARY = 3,
        NOTIFY_FNS_440_OUT_SUMMARY = 4,
        NOTIFY_FNS_311_OUT_ERR = 11,
        NOTIFY_FNS_311_IN_ERR = 12,
        NOTIFY_FNS_311_IN_SUMMARY = 13,
        NOTIFY_FNS_311_OUT_SUMMARY = 14,
        NOTIFY_FNS_440_IN_DAYLLY = 20,
    }

    public enum RCNotify4512Type
    {
        NOTIFY_FNS_4512_OUT_ERR = 1,
        NOTIFY_FNS_4512_KVIT_ERR = 2,
        NOTIFY_FNS_4512_IN_ERR = 10,
        NOTIFY_FNS_4512_IN_SUMMARY = 20,
        NOTIFY_FNS_4512_OUT_AUTOGEN_REPORT = 30,
    }

    public enum RCNotify1459Type
    {
        NOTIFY_FTS_1459_IN_KVIT_INFO = 1,
        NOTIFY_FTS_1459_IN_DT_INFO = 2,
        NOTIFY_FTS_1459_IN_ERR = 10,
    }

    public enum RCNotifySfr2207Type
    {
        NOTIFY_SFR_2207_IN_INFO  = 1,
        NOTIFY_SFR_2207_OUT_INFO = 2,
        NOTIFY_SFR_2207_IN_ERR = 10,
        NOTIFY_SFR_2207_OUT_ERR = 12,
    }

    public enum RCNotifyVbk181Type
    {
        NOTIFY_VBK181_IN_INFO = 1,
        NOTIFY_VBK181_OUT_INFO = 2,
        NOTIFY_VBK181_IN_ERR = 10,
        NOTIFY_VBK181_OUT_ERR = 12,
    }

    public enum RCNotifyFns211Type
    {
        NOTIFY_FNS_211_IN_INFO = 1,
        NOTIFY_FNS_211_OUT_INFO = 2,
        NOTIFY_FNS_211_IN_ERR = 10,
        NOTIFY_FNS_211_OUT_ERR = 12,
    }

    public enum RCNotifyPifSubType
    {
        NOTIFY_PIF_SUBT_STATUS = 1,
        NOTIFY_PIF_PRECHECK_ERR = 2
    }

    public enum MpsoWarnType
    {
        MPSO_WARN_BEFORE_ERROR = 0,
        MPSO_WARN_BEFORE_CALL = 1,
        MPSO_WARN_BEFORE_NORMAL = 2,
        MPSO_WARN_BEFORE_POSSIBLE_ERROR = 3,
        MPSO_WARN_BEFORE_POSSIBLE_CALL = 4,
    }

    public enum RCNotifyKycType
    {
        NOTIFY_KYC_IN_CHECK_ERROR = 1,
        NOTIFY_KYC_OUT_CHECK_ERROR = 2,
        NOTIFY_KYC_IN_REPORT = 10,
        NOTIFY_KYC_OUT_REPORT = 20,
    }

    /// <summary>
    /// The member names repeat those of RCNotifyKycType with different numbers. OUT_CHECK_ERROR is
    /// 1 here but 2 there, so converting between the two enums by number changes the meaning.
    /// </summary>
    public enum RCNotify4936Type
    {
        NOTIFY_KYC_OUT_CHECK_ERROR = 1,
        NOTIFY_KYC_OUT_REPORT = 2,
    }

    public enum RCNotify5930Type
    {
        NOTIFY_5930_OUT_BASIC_ERROR = 1,
        NOTIFY_5930_OUT_LOGIC_ERROR = 2,
        NOTIFY_5930_OUT_REPORT = 10,
        NOTIFY_5930_IN_CB_NEW = 20,
        NOTIFY_5930_IN_REVERSE_NEW = 30,
        NOTIFY_5930_IN_ERROR = 40,
    }

    public enum RCNotifyAZVType
    {
        NOTIFY_AZV_OUT_BASIC_ERROR = 1,
        NOTIFY_AZV_OUT_REPORT = 10,
        NOTIFY_AZV_IN_CB_NEW = 20,
        NOTIFY_AZV_IN_ERROR = 40,
    }

    public enum RCNotifyDeltaType
    {
        NOTIFY_DELTA_OUT_REPORT = 20,
    }

    public enum RCNotifyRFoivType
    {
        NOTIFY_RVOIV_OUT_REPORT = 10,
    }

    /// <summary>
    /// Members are not in numeric order. SMEV_311 (111) sits next to FNS_311440 (110) by value, so
    /// check for a duplicate before adding a number.
    /// </summary>
    public enum EDbOption
    {
        OPD_ID_AUTH_CONF = 1,
        OPD_ID_SMTP_NOTER_CONF = 2,
        OPD_ID_IN_RULES_ACTIVE = 3,
        OPD_ID_OUT_RULES_ACTIVE = 4,
        OPD_ID_CAL_INIT_TIME = 50,
        OPD_ID_SERV_STAMP = 10,
        OPD_ID_SERV_DB_CREATE = 12,
        OPD_ID_DHI_START_TIME = 90,
        OPD_ID_PIF_SENDER = 100,
        OPD_ID_FNS_311440 = 110,    // подсистема SMEV3 для выполнения запросов 311/940/440 -> ФНС/СФР
        OPD_ID_FNS_4512 = 200,
        OPD_ID_FTS_1459 = 210,
        OPD_ID_KYC = 400,
        OPD_ID_4936 = 500,
        OPD_ID_FNS_P5_ACC_MAP = 600,
        OPD_ID_5930 = 700,
        OPD_ID_AZV = 800,
        OPD_ID_DELTA_ARCH = 900,
        OPD_ID_SMEV_REQ_MON = 1001,
        OPD_ID_SMEV_311 = 111,
        OPD_ID_EPVV_SVK = 901,
        OPD_ID_SFR_2207 = 1100,
        OPD_ID_VBK_181 = 1200,
        OPD_ID_NBKI = 1300,
    }

    public enum EnNotifyRuntimeInfoType
    {
        NOT_RT_INFO_FNS311_IN_ARCH_STAT = 1001,
        NOT_RT_INFO_FNS311_KVIT_STAT = 1002,
        NOT_RT_INFO_FNS311_WARN = 1003,
        NOT_RT_INFO_FNS440_IN_ARCH_STAT = 1004,
        NOT_RT_INFO_FNS440_KVIT_STAT = 1005,
        NOT_RT_INFO_FNS440_WARN = 1006,
        NOT_RT_INFO_FNS440_OUT_ARCH_STAT = 1007,
        NOT_RT_INFO_FNS440_OUT_ERRORS = 1008,
        NOT_RT_INFO_FNS311_OUT_ARCH_STAT = 1009,
        NOT_RT_INFO_FNS311_OUT_ERRORS = 1010,
    }

    public enum ENotifyFormType
    {
        FORM_NOT_TYPE_ONCE = 0,
        FORM_NOT_TYPE_REPEAT = 1,
    }

    // Режим формирования локального архива 440 //
    public enum EFns440LocalArchCounterMode
    {
        /// <summary>
        /// Zero takes the counter mode from settings, which makes it the default for an unset
        /// field.
        /// </summary>
        FNS_LOC_ARCH_MODE_SETTINGS = 0,
        FNS_LOC_ARCH_MODE_8 = 1
    }

    // Настройка типа исходящего архива 4.40 - получатель ФНС //
    public enum EFns440OptOutEsSorting
    {
        // Выбор документов для отправки в ФНС //
        FNS_OUT_440_SEL = 1,                // Отправка архива с документами 440

        // Выбор документов для отправки по СМЭВ //
        FNS_OUT_SMEV_SEL = 3,               // Отправка в ячейку 403 //
        /// <summary>
        /// 33 is 3 with an extra digit, marking the consolidated 403 variant of FNS_OUT_SMEV_SEL.
        /// </summary>
        FNS_OUT_SMEV_SEL_403 = 33,          // Отправка в сводной ячейке 403 //

        // Режим отправки только 404-го ответа
        FNS_OUT_SMEV_6952_ONLY = 4,         // Только ответы 404 в ячейке 6952 //
    }

    /// <summary>
    /// Zero is plain 440 unpacking, so it applies when the option is unset.
    /// </summary>
    public enum EFns440OptInArchSorting
    {
        // Разборка входящего архива //
        FNS_IN_SORT_440 = 0,    // Разборка архива 440
        
        // Разборка входящего архива //
        FNS_IN_SORT_SMEV = 1,   // Сортировка как в старом варианте (по имени 403/404 - в ячейку 6952, по номеру идентификатора - в ячейку 403)
        /// <summary>
        /// 11 is 1 with an extra digit, giving the 403 variant of FNS_IN_SORT_SMEV. The 6952
        /// variant is 4 and does not follow that pattern.
        /// </summary>
        FNS_IN_SORT_SMEV_403 = 11,  // На сортировку в ячейку 403 //
        FNS_IN_SORT_SMEV_6952 = 4,  // На сортировку в ячейку 6952 //
    }

    // Настройка типа исходящего архива 3.11 - получатель ФНС/ПФР/ФСС //
    public enum EFns311OptOutEsSorting
    {
        // Выбор документов для отправки в ФНС //
        FNS_OUT_311_ONLY = 10,
        // Выбор документов для отправки по СМЭВ //
        FNS_OUT_311_SMEV_FNS_ONLY = 11,
        /// <summary>
        /// The 311 out values 10-12 do not overlap the 440 out values 1, 3, 4 and 33.
        /// </summary>
        FNS_OUT_311_SMEV_SFR_ONLY = 12,
    }

    // Настройка обрпаботки входящих архивов 3.11 //
    public enum EFns311OptInArchSorting
    {
        // Разборка входящего архива //
        FNS_IN_SORT_311 = 4,      // Разборка как есть, без выбора ячейки для сортировки - файлы должны лежать в нужном архиве... на случай необходимости особого решения.
        /// <summary>
        /// The 311 in values 4-6 overlap numerically with EFns440OptInArchSorting, where 4 means
        /// the 6952 sort. Only the enum type tells them apart.
        /// </summary>
        FNS_IN_SORT_311_SMEV_FNS = 5, // На сортировку в ФНС - к ФНС.
        FNS_IN_SORT_311_SMEV_FSR = 6,  // На сортировку в ФСР  - к СФР.
    }

    public enum EnRuleType
    {
        RULE_TYPE_IN = 1,
        RULE_TYPE_OUT = 2,
        /// <summary>
        /// NONE is placed far from the real rule types, 1 and 2.
        /// </summary>
        RULE_TYPE_NONE = 10000
    }

    // Режим отправки по СМЭВ 440 //
    public enum EFns440OptArchModeSMEV
    {
        /// <summary>
        /// In-direction modes are 0-2 and out-direction modes are the same format plus 10. For
        /// example, ZIP in is 1 and ZIP out is 11.
        /// </summary>
        FNS_IN_ARCH_MODE_SMEV_ARJ = 0,
        FNS_IN_ARCH_MODE_SMEV_ZIP = 1,
        FNS_IN_ARCH_MODE_SMEV_CBA = 2,
        FNS_OUT_ARCH_MODE_SMEV_ARJ = 10,
        FNS_OUT_ARCH_MODE_SMEV_ZIP = 11,
        FNS_OUT_ARCH_MODE_SMEV_CBA = 12,
    }

    public enum EKycDocViewStyle
    {
        DOC_VIEW_STYLE_KYC_LOAD_DT = 1,
        DOC_VIEW_STYLE_KYC_OTCH_DT = 2,
    }

    // Типы документов 4512 //
    public enum ETran4512Type
    {
        TRAN_TYPE_NOT_SET = 0,
        TRAN_TYPE_4512_PSEI = 10,   // Получение списка входящих документов из ЕСОД
        TRAN_TYPE_4512_PSKR = 11,   // Получение списка документов из квитанции
        TRAN_TYPE_4512_DCEI = 12,   // Загрузка документа каталогов из ЕСОД
        TRAN_TYPE_4512_DCKR = 13,   // Загрузка документа из квитанции
        TRAN_TYPE_4512_FTSPS = 20,  // Запрос к квитированию ФТС
        TRAN_TYPE_4512_FNSPS = 21   // Запрос к квитированию ФНС
    }

    public enum EDocCb4498EsType
    {
        DOC_TYPE_4498_OS = 1,   // обычный
        DOC_TYPE_4498_VBK = 2,   // вкладов
        DOC_TYPE_4498_SPD = 3,   // сдреств до востребования
        DOC_TYPE_4498_IN_UV_ARCH = 100,
        DOC_TYPE_4498_IN_UV_ES = 101,
    }

    public enum ERexDelivStatus
    {
        DOC_REX_DLV_NOT_SET = 0,
        DOC_REX_DLV_OK      = 1,
        DOC_REX_DLV_ERROR = 100,
    }

    public enum RCollProgType
    {
        RC_TYPE_SINGLE = 1,
        RC_TYPE_SC_CLIENT = 2,
        RC_TYPE_SC_SERVICE = 3,
    }

    public enum RCOpArgType
    {
        OP_ARG_TYPE_FILE = 1,
        OP_ARG_TYPE_AB_SIGN = 2,
        OP_ARG_TYPE_AB_CRYPT = 3,
        OP_ARG_TYPE_NUMBER = 4,
        OP_ARG_TYPE_STRING = 5,
        OP_ARG_TYPE_P5_SUBJ = 10,
        OP_ARG_TYPE_P5_TASKS = 11,
        OP_ARG_TYPE_P5_OUT_ENV = 12
    }

    /// <summary>
    /// Request codes are grouped by hundreds per exchange and action. For example, the 300s resend
    /// SMEV cells, the 600s send 440 in the correct format and the 800s build responses.
    /// Declaration order is not numeric (301 and 302 follow 601).
    /// </summary>
    public enum RCUserReqType
    {
        RC_USER_REQ_UNDEFINED = 0,
        RC_USER_REQ_4512_MAKE_ARCH = 1,        // Запрос создания текущего исходящего файла пакета ЕСОД
        RC_USER_REQ_4512_UPLOAD_ARCH = 2,      // Запрос загрузки входящего файла пакета ЕСОД
        RC_USER_REQ_1459_TO_ABS = 201,        // Запрос создания текущего исходящего файла 1459 из пакета 440-го в папку к отправке АБС
        RC_USER_REQ_1459_UPLOAD_ARCH = 202,   // Запрос загрузки входящей выписки ФТС из БД
        RC_USER_REQ_1459_RELOAD_ARCH = 203,   // Запрос перезагрузки входящей выписки ФТС из файла
        RC_USER_REQ_440_RESEND_OUT_SMEV = 300,   // Запрос переотправки ячейки 403
        RC_USER_REQ_PB_440_SEND = 401,   // Запрос отправки протокола тестирования
        RC_USER_REQ_PB_SMEV_SEND = 402,   // Запрос созлания и отправки в ФНС ответа 404
        RC_USER_REQ_311_SMEV_FNS_ETALON_SEND = 501,   // Запрос создания и отправки в ФНС исходящего 311 "правильного формата" (ячейка 6852)
        RC_USER_REQ_311_SMEV_SFR_ETALON_SEND = 502,   // Запрос создания и отправки в СФВ исходящего 311 "правильного формата" (ячейка 6852)
        RC_USER_REQ_440_SMEV_403_ETALON_SEND = 601,   // Запрос создания и отправки в ФНС исходящего 440 "правильного формата" (ячейка 403)
        RC_USER_REQ_403_RESEND_OUT_SMEV = 301,   // Запрос переотправки архива ячейки 403
        RC_USER_REQ_6952_RESEND_OUT_SMEV = 302,   // Запрос переотправки архива ячейки 6952
        RC_USER_REQ_6952_SMEV_ETALON_SEND = 602,   // Запрос создания и отправки в ФНС исходящего 440 "правильного формата" (ячейка 6952)
        RC_USER_REQ_311_FNS_RESEND_OUT_SMEV = 701,   // Запрос переотправки в ФНС входящего архива ячейки 3.11.
        RC_USER_REQ_311_SFR_RESEND_OUT_SMEV = 702,
        RC_USER_REQ_403_SEND_RESP = 801,   // Запрос формирования архива исходящего документа Этик. 
        RC_USER_REQ_6952_SEND_RESP = 802,   // Запрос формирования и отправки по СМЭВ в ячейке 6952 архива исходящего документа Этик. 
        RC_USER_REQ_DB_CLEAR = 901  // Запрос очистки таблиц журналов транспортных файлов и квитанций
    }

    /// <summary>
    /// Each volume is a distinct hundred-block, and the database service is set apart at 900.
    /// </summary>
    public enum RCUserReqVolumeType
    {
        RC_USER_REQ_VOLUME_4512 = 100,
        RC_USER_REQ_VOLUME_1459 = 200,
        RC_USER_REQ_VOLUME_440 = 300,
        RC_USER_REQ_VOLUME_311 = 500,
        RC_USER_REQ_VOLUME_DB_SERVICE = 900
    }

    //  Типы документов для формирования протокола //
    public enum ERepFileType
    {
        /// <summary>
        /// Zero is CSV, so a defaulted report file type is CSV.
        /// </summary>
        REP_FILE_TYPE_CSV = 0
    }

    /// <summary>
    /// The proc_status bits of s_fns_files as RFnsListElem reads them for the status icons; the
    /// bits themselves are CEFnsDocProcStatus (the 440 KVIT_PB icon tests 65536 yellow and 16384
    /// red directly). The 440 archive bits come from the separate column proc_status_440_in,
    /// which is ORed in for incoming documents; they sit above the CEFnsDocProcStatus bits.
    /// </summary>
    public static class RBaseMessageInfo
    {
        public const uint FNS_STATUS_ARH = CEFnsDocProcStatus.TK_PROC_STATUS_SET_BY_FNS;
        public const uint FNS_STATUS_SIGNED = CEFnsDocProcStatus.TK_PROC_STATUS_OK;
        public const uint FNS_STATUS_REPLIED = CEFnsDocProcStatus.TK_PROC_STATUS_BAD;
        public const uint FNS_STATUS_FNS_WARN_MINOR = CEFnsDocProcStatus.FNS_PROC_STATUS_OK;
        public const uint FNS_STATUS_FNS_ERROR = CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR;
        public const uint FNS_STATUS_WARN = CEFnsDocProcStatus.FNS_PROC_STATUS_ERROR;
        public const uint FNS_STATUS_FNS_WARN = CEFnsDocProcStatus.FNS_PROC_STATUS_WARN;
        public const uint FNS_STATUS_7_RES = CEFnsDocProcStatus.PFR_PROC_STATUS_OK;
        public const uint FNS_STATUS_FNS = CEFnsDocProcStatus.PFR_PROC_STATUS_CORR;
        public const uint FNS_STATUS_5_RES = CEFnsDocProcStatus.FSS_PROC_STATUS_OK;
        public const uint FNS_STATUS_ERROR = CEFnsDocProcStatus.FSS_PROC_STATUS_OK;   // квитанция СФР по СМЭВ: КодОбр=1
        public const uint FNS_STATUS_FSS = CEFnsDocProcStatus.FSS_PROC_STATUS_CORR;

        public const uint FNS_STATUS_440_NOT_FATAL = CEFnsDocProcStatus.PB1_PROC_STATUS_ERROR;
        public const uint FNS_STATUS_440_REC_SBOI = CEFnsDocProcStatus.PB2_PROC_STATUS_WARN;
        public const uint FNS_STATUS_440_OPEN_ON_PB = CEFnsDocProcStatus.PB2_PROC_STATUS_WARN;
        public const uint FNS_STATUS_440_OUT_SENDED = CEFnsDocProcStatus.KO_PROC_STATUS_ANSWERED;
        public const uint FNS_STATUS_440_OUT_ACK = CEFnsDocProcStatus.KO_PROC_STATUS_PB_OK;
        public const uint FNS_STATUS_440_OUT_PROCESSED = CEFnsDocProcStatus.KO_PROC_STATUS_ANSW_OK;

        public const uint FNS_STATUS_440_IS_ORCHIVED = 0x01000000u;
        public const uint FNS_STATUS_440_NOT_NEED_PROCESS = 0x02000000u;
        public const uint FNS_STATUS_440_ARCHIVED = 0x04000000u;
        public const uint FNS_STATUS_440_IS_KWTFCB = 0x08000000u;
        public const uint FNS_STATUS_440_HAS_IZV_TUB = 0x10000000u;
        public const uint FNS_STATUS_440_HAS_NEW_AK = 0x20000000u;
        public const uint FNS_STATUS_440_WAIT_KWTFCB = 0x40000000u;
        public const uint FNS_STATUS_440_WAIT_MORE_KWTFCB = 0x80000000u;
    }
}
