/*
 * Creates and migrates this program's PostgreSQL schema through DbWorker, keeping the schema as
 * SQL text inside the class. CreateDb points the connection config at the postgres database to
 * create the new database. It then runs BaseDbScript inside the new database and, on success,
 * calls UpgradeDb with version 0. UpgradeDb applies, in ascending order, each upgrade script whose
 * number is above the given version, and saves db_version through DbWorker.SaveParameter after
 * each one. Every step reports through an out RctResult, and the first failure ends the sequence
 * with that failure left in result. Progress text goes to processInfo.Invoke before and after each
 * phase.
 */
namespace RcTranCore
{
    /// <summary>
    /// The class has no state of its own. The SQL constants are private and are read only by
    /// CreateDb and UpgradeDb. Apart from the database, the only thing it changes is the caller's
    /// dbConfig, whose DbName CreateDb switches and then restores.
    /// </summary>
    public static class DbUtil
    {
        /// <summary>
        /// Upgrade to version 1, passed to ExecuteScript as one text. It defines
        /// create_constraint_if_not_exists, which runs the given DDL only when
        /// information_schema.constraint_column_usage has no row for that table and constraint
        /// name. It uses that helper to give tr_receipts the primary key BaseDbScript lacks. That
        /// key must exist before tr_receipt_files is created, because its foreign key references
        /// tr_receipts(id). The UPDATE copies name and io_type from the linked tr_filters row
        /// before name becomes NOT NULL, so a rule whose filter row is missing keeps a NULL name
        /// and makes that ALTER fail.
        /// </summary>
        const string UpgradeScript_1 = @"CREATE OR REPLACE function create_constraint_if_not_exists (t_name text, c_name text, constraint_sql text)
    RETURNS void AS
    $$
    BEGIN
        IF NOT EXISTS (SELECT constraint_name FROM information_schema.constraint_column_usage
        WHERE table_name = t_name AND constraint_name = c_name) THEN EXECUTE constraint_sql;
        END IF;
    END;
    $$ language 'plpgsql';

ALTER TABLE tr_rules ADD COLUMN IF NOT EXISTS name character varying;
COMMENT ON COLUMN tr_rules.name IS 'Название';
ALTER TABLE tr_rules ADD COLUMN IF NOT EXISTS io_type smallint NOT NULL DEFAULT 0;
COMMENT ON COLUMN tr_rules.io_type IS '0 - входящие, 1 - исходящие, 2 - все';
ALTER TABLE tr_rules ADD COLUMN IF NOT EXISTS filter_param character varying;
COMMENT ON COLUMN tr_rules.filter_param IS 'Набор фильтров';

UPDATE tr_rules SET name = tr_filters.name, io_type = tr_filters.io_type FROM tr_filters WHERE tr_filters.id = tr_rules.tr_filter_id;
ALTER TABLE tr_rules ALTER COLUMN name SET NOT NULL;

ALTER TABLE tr_rules DROP CONSTRAINT IF EXISTS tr_filter_id_fk;
ALTER TABLE tr_rules ALTER COLUMN tr_filter_id DROP NOT NULL;

SELECT create_constraint_if_not_exists('tr_receipts', 'tr_receipts_pkey', 
    'ALTER TABLE ONLY tr_receipts ADD CONSTRAINT tr_receipts_pkey PRIMARY KEY (id)');

CREATE SEQUENCE IF NOT EXISTS tr_receipt_files_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

CREATE TABLE IF NOT EXISTS tr_receipt_files (
    id integer DEFAULT nextval('tr_receipt_files_id_seq'::regclass) NOT NULL,
    receipt_id integer NOT NULL,
    name_short character varying NOT NULL,
    guid character varying(36) NOT NULL,
    name_full character varying NOT NULL,
    is_local boolean NOT NULL,
    size integer NOT NULL,
    crc integer,
    encrypted boolean DEFAULT false NOT NULL,
    signed_guid character varying(36),
    CONSTRAINT tr_receipt_files_guid_key UNIQUE(guid),
    CONSTRAINT tr_receipt_files_pkey PRIMARY KEY(id),
    CONSTRAINT tr_receipt_files_tr_msg_in_id_fk FOREIGN KEY (receipt_id)
        REFERENCES tr_receipts(id) ON DELETE CASCADE ON UPDATE NO ACTION NOT DEFERRABLE
 );

ALTER SEQUENCE tr_receipt_files_id_seq OWNED BY tr_receipt_files.id;

COMMENT ON COLUMN tr_receipt_files.receipt_id IS 'Id квитанции';
COMMENT ON COLUMN tr_receipt_files.name_short IS 'Короткое имя файла';
COMMENT ON COLUMN tr_receipt_files.guid IS 'Идентификатор файла с Portal5';
COMMENT ON COLUMN tr_receipt_files.name_full IS 'Полный путь, куда выложил RC_tran';
COMMENT ON COLUMN tr_receipt_files.is_local IS 'Признак того, что файл помещен в Program Data на этом же ПК';
COMMENT ON COLUMN tr_receipt_files.size IS 'Размер файла';
COMMENT ON COLUMN tr_receipt_files.crc IS 'Если файл в ProgramData (is_file_local=true) то значение = NULL';
COMMENT ON COLUMN tr_receipt_files.encrypted IS 'Признак зашифрованного файла';
COMMENT ON COLUMN tr_receipt_files.signed_guid IS 'идентификатор файла c Portal5, подписью для которого является данный файл (заполняется только для файлов подписи *.sig)';

ALTER TABLE tr_nodes ADD COLUMN IF NOT EXISTS live_ts timestamp with time zone DEFAULT now() NOT NULL;
COMMENT ON COLUMN tr_nodes.live_ts IS 'Время последней проверки запросов - индикатор работы сервиса';


ALTER TABLE tr_msg_out ADD COLUMN IF NOT EXISTS local_guid VARCHAR(36);
CREATE INDEX IF NOT EXISTS tr_msg_out_local_guid_idx ON public.tr_msg_out USING btree (local_guid);
COMMENT ON COLUMN tr_msg_out.local_guid IS 'Локальный идентификатор для отслеживания сообщения, содержится в конверте на отправку';


";

        /// <summary>
        /// Version 2 upgrade: the counters of an outgoing message's receipt files, which RCollector
        /// compares (tran_status_files_ind against tran_status_files_ind_rc, in the form of
        /// tran_status_ind and tran_status_ind_rc) and confirms. Guarded like version 1.
        /// </summary>
        const string UpgradeScript_2 = @"ALTER TABLE tr_msg_out ADD COLUMN IF NOT EXISTS tran_status_files_ind smallint DEFAULT 0 NOT NULL;
ALTER TABLE tr_msg_out ADD COLUMN IF NOT EXISTS tran_status_files_ind_rc smallint DEFAULT 0 NOT NULL;
";

        /// <summary>
        /// Full schema for a new, empty database, run by CreateDb. The session SET lines come
        /// first, so search_path is public for the unqualified names that follow. Tables and
        /// sequences use IF NOT EXISTS, but the ADD CONSTRAINT and CREATE INDEX statements do not,
        /// so running the script on a database that already has the schema fails at the first
        /// constraint. Foreign keys come last because each references a primary key, unique
        /// constraint or unique index (tr_filters_id_key) created above it. Here tr_requests gets
        /// only UNIQUE(id), and tr_receipts gets no primary key; upgrade 1 adds that key.
        /// </summary>
        const string BaseDbScript = @"SET statement_timeout = 0;
SET lock_timeout = 0;
SET idle_in_transaction_session_timeout = 0;
SET client_encoding = 'UTF8';
SET standard_conforming_strings = on;
SELECT pg_catalog.set_config('search_path', 'public', false);
SET check_function_bodies = false;
SET xmloption = content;
SET client_min_messages = warning;
SET row_security = off;


SET default_table_access_method = heap;


CREATE TABLE IF NOT EXISTS tr_checkup (
    id integer NOT NULL,
    tr_node_id character varying(10) NOT NULL,
    active boolean DEFAULT false NOT NULL,
    filter character varying NOT NULL,
    name character varying
);

CREATE SEQUENCE IF NOT EXISTS tr_checkup_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_checkup_id_seq OWNED BY tr_checkup.id;


CREATE TABLE IF NOT EXISTS tr_events (
    id integer NOT NULL,
    evt_time timestamp with time zone DEFAULT now() NOT NULL,
    tr_node_id character varying(10) NOT NULL,
    category smallint NOT NULL,
    evt_msg character varying,
    msg_guid character varying(36),
    tr_rule_id integer,
    tr_request_id integer
);

COMMENT ON COLUMN tr_events.category IS '1 - Error
2 - Warning
3 - Info
4 - Debug
5 - Trace';
COMMENT ON COLUMN tr_events.tr_rule_id IS 'Связанное правило, для входящих';
COMMENT ON COLUMN tr_events.tr_request_id IS 'Идентификатор задания';

CREATE SEQUENCE IF NOT EXISTS tr_events_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_events_id_seq OWNED BY tr_events.id;


CREATE TABLE IF NOT EXISTS tr_filters (
    id integer NOT NULL,
    name character varying NOT NULL,
    io_type smallint NOT NULL,
    param character varying
);

COMMENT ON COLUMN tr_filters.io_type IS '0 - входящие
1 - исходящие
2 - все';
COMMENT ON COLUMN tr_filters.param IS 'Параметр фильтра. null или ''*'' интерпритируются как ""любое значение""';

CREATE SEQUENCE IF NOT EXISTS tr_filters_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_filters_id_seq OWNED BY tr_filters.id;


CREATE TABLE IF NOT EXISTS tr_msg_in (
    id integer NOT NULL,
    guid character varying(36) NOT NULL,
    subj character varying NOT NULL,
    body character varying,
    tr_node_id character varying(10) NOT NULL,
    correlation_msg_id integer,
    correlation_msg_guid character varying(36),
    date_msg timestamp without time zone,
    date_recv timestamp with time zone DEFAULT now() NOT NULL,
    source character varying,
    is_new boolean DEFAULT true NOT NULL,
    tr_rule_id integer,
    date_last_rc_status timestamp with time zone,
    err_msg character varying,
    cache_deleted boolean DEFAULT false NOT NULL,
    recv_count smallint DEFAULT 0 NOT NULL,
    reg_number character varying,
    task_name character varying NOT NULL
);

COMMENT ON COLUMN tr_msg_in.guid IS 'Идентификатор сообщения с Portal5';
COMMENT ON COLUMN tr_msg_in.subj IS 'Если тема сообщения остутствует – пустая строка';
COMMENT ON COLUMN tr_msg_in.body IS 'Текст сообщения';
COMMENT ON COLUMN tr_msg_in.tr_node_id IS 'ID экземпляра RC_tran который добавил это сообщение в БД';
COMMENT ON COLUMN tr_msg_in.correlation_msg_id IS 'Идентификатор связанного сообщения, как правило из tr_msg_out, находится по correlation_msg_guid';
COMMENT ON COLUMN tr_msg_in.correlation_msg_guid IS 'Копируется из поля correlation_id';
COMMENT ON COLUMN tr_msg_in.date_msg IS 'Дата отправки – из самого сообщения';
COMMENT ON COLUMN tr_msg_in.date_recv IS 'Дата приема сообщения RC_tran-ом';
COMMENT ON COLUMN tr_msg_in.source IS 'Исходное сообщение в xml';
COMMENT ON COLUMN tr_msg_in.is_new IS 'При добавлении строки (приеме нового Message) если правило сработало – оставляем false, если нет – ставим true. Далее если по данному сообщению будет прием – в конце проставится true.  При запуске приложения по этому полю можно «отловить» недообработанные за прошлый сеанс входящие сообщения.';
COMMENT ON COLUMN tr_msg_in.tr_rule_id IS 'ID – правила, сработавшего крайний раз при обработке данного сообщения. Если не одного правила не сработало - NULL';
COMMENT ON COLUMN tr_msg_in.date_last_rc_status IS 'Время крайней отработки RCollector – поле меняет только RCollector!';
COMMENT ON COLUMN tr_msg_in.err_msg IS 'если при приеме возникли ошибки - текст';
COMMENT ON COLUMN tr_msg_in.cache_deleted IS 'Признак – что данные сообщ. очищены из кеша';
COMMENT ON COLUMN tr_msg_in.recv_count IS 'При любой попытке отработать принять и обработать входящие правила – увеличивать на +1, после окончания обработки';
COMMENT ON COLUMN tr_msg_in.reg_number IS 'Регистрационный номер';
COMMENT ON COLUMN tr_msg_in.task_name IS 'Задача';


CREATE TABLE IF NOT EXISTS tr_msg_in_files (
    id integer NOT NULL,
    msg_id integer NOT NULL,
    name_short character varying NOT NULL,
    guid character varying(36) NOT NULL,
    name_full character varying NOT NULL,
    is_local boolean NOT NULL,
    size integer NOT NULL,
    crc integer,
    encrypted boolean DEFAULT false NOT NULL,
    signed_guid character varying(36)
);

COMMENT ON COLUMN tr_msg_in_files.msg_id IS 'Id сообщения';
COMMENT ON COLUMN tr_msg_in_files.name_short IS 'Короткое имя файла';
COMMENT ON COLUMN tr_msg_in_files.guid IS 'Идентификатор файла с Portal5';
COMMENT ON COLUMN tr_msg_in_files.name_full IS 'Полный путь, куда выложил RC_tran';
COMMENT ON COLUMN tr_msg_in_files.is_local IS 'Признак того, что файл помещен в Program Data на этом же ПК';
COMMENT ON COLUMN tr_msg_in_files.size IS 'Размер файла';
COMMENT ON COLUMN tr_msg_in_files.crc IS 'Если файл в ProgramData (is_file_local=true) то значение = NULL';
COMMENT ON COLUMN tr_msg_in_files.encrypted IS 'Признак зашифрованного файла';
COMMENT ON COLUMN tr_msg_in_files.signed_guid IS 'идентификатор файла c Portal5, подписью для которого является данный файл (заполняется только для файлов подписи *.sig)';

CREATE SEQUENCE IF NOT EXISTS tr_msg_in_files_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_msg_in_files_id_seq OWNED BY tr_msg_in_files.id;

CREATE SEQUENCE IF NOT EXISTS tr_msg_in_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_msg_in_id_seq OWNED BY tr_msg_in.id;


CREATE TABLE IF NOT EXISTS tr_msg_out (
    id integer NOT NULL,
    guid character varying(36) NOT NULL,
    tr_node_id character varying(10) NOT NULL,
    subj character varying NOT NULL,
    body character varying NOT NULL,
    correlation_msg_id integer,
    correlation_msg_guid character varying(36),
    date_msg timestamp without time zone,
    source character varying,
    request_receipt boolean DEFAULT true NOT NULL,
    rc_rule_id integer,
    rc_rule_ex_data character varying,
    tr_rule_id integer,
    send_params character varying,
    date_create timestamp with time zone DEFAULT now() NOT NULL,
    date_last_tr_status timestamp with time zone,
    date_last_conn timestamp with time zone,
    tran_status_ind smallint DEFAULT 0 NOT NULL,
    tran_status_ind_rc smallint DEFAULT 0 NOT NULL,
    cache_deleted boolean DEFAULT false NOT NULL,
    is_blocked_for_send boolean DEFAULT false NOT NULL,
    rest_err_status character varying,
    check_err_status character varying,
    receipt_message character varying,
    receipt_status character varying DEFAULT 'new'::character varying NOT NULL,
    receipt_date timestamp without time zone,
    receipt_count integer DEFAULT 0 NOT NULL,
    reg_number character varying,
    task_name character varying NOT NULL
);

COMMENT ON COLUMN tr_msg_out.guid IS 'Идентификатор сообщения с Portal5';
COMMENT ON COLUMN tr_msg_out.tr_node_id IS 'ID экземпляра RC_tran который добавил это сообщение в БД';
COMMENT ON COLUMN tr_msg_out.subj IS 'Если тема сообщения остутствует – пустая строка';
COMMENT ON COLUMN tr_msg_out.body IS 'Текст сообщения';
COMMENT ON COLUMN tr_msg_out.correlation_msg_id IS 'Идентификатор связанного сообщения, как правило из tr_msg_out, находится по correlation_msg_guid';
COMMENT ON COLUMN tr_msg_out.correlation_msg_guid IS 'Копируется из поля correlation_id';
COMMENT ON COLUMN tr_msg_out.date_msg IS 'Дата отправки из конверта сообщения';
COMMENT ON COLUMN tr_msg_out.source IS 'Исходное сообщение в xml';
COMMENT ON COLUMN tr_msg_out.request_receipt IS 'Первоначально – true. процесс отправки по истечении определенного времени переводит на false – запросы квитанций прекращаются';
COMMENT ON COLUMN tr_msg_out.rc_rule_id IS 'ID правила RCollector, которое сработало';
COMMENT ON COLUMN tr_msg_out.rc_rule_ex_data IS 'Если в таблицу сообщение добавил RCollector – он в это поле пишет свои реквизиты. RC_tran –  это поле не использует';
COMMENT ON COLUMN tr_msg_out.tr_rule_id IS 'ID – правила, сработавшего крайний раз при обработке данного сообщения. Если не одного правила не сработало - NULL';
COMMENT ON COLUMN tr_msg_out.send_params IS 'RCb5SendParams. Класс в котором RCollector задает различные параметры отправки';
COMMENT ON COLUMN tr_msg_out.date_create IS 'RCollector заполняет при создании сообщения.';
COMMENT ON COLUMN tr_msg_out.date_last_tr_status IS 'Время крайнего изменения статуса (проставляется фактические время изменения RC_tran)';
COMMENT ON COLUMN tr_msg_out.date_last_conn IS 'Время крайней проверки статуса или время отправки (RC_tran сначала отправляет, затем запрашивает статусы)';
COMMENT ON COLUMN tr_msg_out.tran_status_ind IS 'RC_tran  при первоначальной отправке сообщения или,  далее, при любом изменении  квитков receipts увеличивает это поле на  1';
COMMENT ON COLUMN tr_msg_out.tran_status_ind_rc IS 'Это поле меняет только RCollector';
COMMENT ON COLUMN tr_msg_out.cache_deleted IS 'Признак – что данные сообщ. очищены из кеша';
COMMENT ON COLUMN tr_msg_out.is_blocked_for_send IS 'RC_tran в случае ошибки на этапе отправки по REST или на этапе подготовки отправки';
COMMENT ON COLUMN tr_msg_out.rest_err_status IS 'В случае ошибки по Rest – текст ошибки';
COMMENT ON COLUMN tr_msg_out.check_err_status IS 'В случае ошибки подготовки для отправки – текст ошибки';
COMMENT ON COLUMN tr_msg_out.receipt_message IS 'Receipt.Message';
COMMENT ON COLUMN tr_msg_out.receipt_status IS 'EsodHttpClient.StatusKey';
COMMENT ON COLUMN tr_msg_out.receipt_date IS 'Время последнего статуса из конверта сообщения';
COMMENT ON COLUMN tr_msg_out.receipt_count IS 'количество статусов';
COMMENT ON COLUMN tr_msg_out.reg_number IS 'Регистрационный номер';
COMMENT ON COLUMN tr_msg_out.task_name IS 'Задача';


CREATE TABLE IF NOT EXISTS tr_msg_out_files (
    id integer NOT NULL,
    msg_id integer NOT NULL,
    name_short character varying NOT NULL,
    guid character varying(36) NOT NULL,
    name_full character varying NOT NULL,
    is_local boolean NOT NULL,
    size integer NOT NULL,
    crc integer,
    encrypted boolean DEFAULT false NOT NULL,
    signed_guid character varying(36)
);

COMMENT ON COLUMN tr_msg_out_files.msg_id IS 'Id сообщения';
COMMENT ON COLUMN tr_msg_out_files.name_short IS 'Короткое имя файла';
COMMENT ON COLUMN tr_msg_out_files.guid IS 'Идентификатор файла с Portal5';
COMMENT ON COLUMN tr_msg_out_files.name_full IS 'Полный путь, куда выложил RCollector';
COMMENT ON COLUMN tr_msg_out_files.is_local IS 'Признак того, что файл помещен в Program Data на этом же ПК';
COMMENT ON COLUMN tr_msg_out_files.size IS 'Размер файла';
COMMENT ON COLUMN tr_msg_out_files.crc IS 'Если файл в ProgramData (is_file_local=true) то значение = NULL';
COMMENT ON COLUMN tr_msg_out_files.encrypted IS 'Признак зашифрованного файла';
COMMENT ON COLUMN tr_msg_out_files.signed_guid IS 'идентификатор файла c Portal5, подписью для которого является данный файл (заполняется только для файлов подписи *.sig)';

CREATE SEQUENCE IF NOT EXISTS tr_msg_out_files_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_msg_out_files_id_seq OWNED BY tr_msg_out_files.id;

CREATE SEQUENCE IF NOT EXISTS tr_msg_out_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_msg_out_id_seq OWNED BY tr_msg_out.id;


CREATE TABLE IF NOT EXISTS tr_nodes (
    id character varying(10) NOT NULL,
    node_val character varying NOT NULL,
    last_recv_time timestamp with time zone,
    last_err_msg character varying,
    receive_active boolean DEFAULT false NOT NULL,
    send_active boolean DEFAULT false NOT NULL
);

COMMENT ON COLUMN tr_nodes.node_val IS 'XML сериализованный класс - настройки приема / подключения и др. (уч. Запись – авторизация и т.д..)';
COMMENT ON COLUMN tr_nodes.last_recv_time IS 'После каждого подключения к потралу (как на отправку так и на прием) это время обновляется.';
COMMENT ON COLUMN tr_nodes.last_err_msg IS 'Текст ошибки последнего подключения';
COMMENT ON COLUMN tr_nodes.receive_active IS 'Признак того, что приложение осуществляет прием сообщений';
COMMENT ON COLUMN tr_nodes.send_active IS 'Признак того, что приложение осуществляет отправку сообщений';


CREATE TABLE IF NOT EXISTS tr_params (
    param_key character varying(20) NOT NULL,
    param_value character varying
);


CREATE TABLE IF NOT EXISTS tr_receipts (
    id integer NOT NULL,
    guid character varying(36) NOT NULL,
    msg_out_id integer NOT NULL,
    time_recv timestamp without time zone NOT NULL,
    time_status timestamp without time zone NOT NULL,
    status character varying NOT NULL,
    message character varying,
    ordering smallint DEFAULT 0 NOT NULL
);

COMMENT ON COLUMN tr_receipts.guid IS 'Receipt.Id с портала';
COMMENT ON COLUMN tr_receipts.msg_out_id IS 'ID исходящего сообщения из tr_msg_out';
COMMENT ON COLUMN tr_receipts.time_recv IS 'Receipt.ReceiveTime';
COMMENT ON COLUMN tr_receipts.time_status IS 'Receipt.StatusTime';
COMMENT ON COLUMN tr_receipts.status IS 'Receipt.Status';
COMMENT ON COLUMN tr_receipts.message IS 'Receipt.Message';
COMMENT ON COLUMN tr_receipts.ordering IS 'номер по порядку в списке извещений';

CREATE SEQUENCE IF NOT EXISTS tr_receipts_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_receipts_id_seq OWNED BY tr_receipts.id;


CREATE TABLE IF NOT EXISTS tr_requests (
    id integer NOT NULL,
    tr_node_id character varying(10) NOT NULL,
    tr_type smallint NOT NULL,
    state smallint DEFAULT 0 NOT NULL,
    date_create timestamp with time zone DEFAULT now() NOT NULL,
    date_upd timestamp with time zone DEFAULT now() NOT NULL,
    tr_msg_id integer,
    tr_msg_guid character varying(36),
    error_desc character varying,
    t_params character varying
);

COMMENT ON COLUMN tr_requests.tr_type IS '1 - отправка сообщения
2 - загрузка сообщения
3 - проверка квитанций
4 - обновить конфигурацию подключения
6 - обновить фильтры загрузки (tr_checkup)';
COMMENT ON COLUMN tr_requests.state IS '1 - новое
2 - выполняется
3 - выполнено успешно
4 - ошибка';
COMMENT ON COLUMN tr_requests.tr_msg_id IS 'Идентификатор сообщения в нашей БД';
COMMENT ON COLUMN tr_requests.t_params IS 'Для значений tr_type
1 - класс Message2Send в xml формате
2 - guid сообщения
3 - guid сообщения';

CREATE SEQUENCE IF NOT EXISTS tr_requests_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_requests_id_seq OWNED BY tr_requests.id;


CREATE TABLE IF NOT EXISTS tr_rules (
    id integer NOT NULL,
    tr_node_id character varying(10),
    tr_filter_id integer NOT NULL,
    action smallint,
    action_param character varying,
    pr smallint DEFAULT 10000 NOT NULL,
    rc_shared boolean DEFAULT false NOT NULL,
    last_act_time timestamp with time zone,
    active boolean DEFAULT true NOT NULL
);

COMMENT ON COLUMN tr_rules.tr_filter_id IS 'Ссылка на фильтр, в соответствии с которым выполняется правило';
COMMENT ON COLUMN tr_rules.action IS 'Действие при срабатывании правила:
0 - сохранение конверта
1 - сохранение конверта и файлов
2 - ....';
COMMENT ON COLUMN tr_rules.action_param IS 'Дополнительные параметры для действия';
COMMENT ON COLUMN tr_rules.pr IS 'приоритет, 0 – высший';
COMMENT ON COLUMN tr_rules.rc_shared IS 'Если true – правило взаимодействует по входным/выходным данным с RCollector, если false – только забирает по маске (или выгружает в папку)';
COMMENT ON COLUMN tr_rules.last_act_time IS 'Изначально поле=NULL, когда соотв.правило RCollector обработает – тогда проставляется дата обработки – используется для статистики';
COMMENT ON COLUMN tr_rules.active IS 'Правило активно';

CREATE SEQUENCE IF NOT EXISTS tr_rules_id_seq
    AS integer
    START WITH 1
    INCREMENT BY 1
    NO MINVALUE
    NO MAXVALUE
    CACHE 1;

ALTER SEQUENCE tr_rules_id_seq OWNED BY tr_rules.id;

ALTER TABLE ONLY tr_checkup ALTER COLUMN id SET DEFAULT nextval('tr_checkup_id_seq'::regclass);

ALTER TABLE ONLY tr_events ALTER COLUMN id SET DEFAULT nextval('tr_events_id_seq'::regclass);

ALTER TABLE ONLY tr_filters ALTER COLUMN id SET DEFAULT nextval('tr_filters_id_seq'::regclass);

ALTER TABLE ONLY tr_msg_in ALTER COLUMN id SET DEFAULT nextval('tr_msg_in_id_seq'::regclass);

ALTER TABLE ONLY tr_msg_in_files ALTER COLUMN id SET DEFAULT nextval('tr_msg_in_files_id_seq'::regclass);

ALTER TABLE ONLY tr_msg_out ALTER COLUMN id SET DEFAULT nextval('tr_msg_out_id_seq'::regclass);

ALTER TABLE ONLY tr_msg_out_files ALTER COLUMN id SET DEFAULT nextval('tr_msg_out_files_id_seq'::regclass);

ALTER TABLE ONLY tr_receipts ALTER COLUMN id SET DEFAULT nextval('tr_receipts_id_seq'::regclass);

ALTER TABLE ONLY tr_requests ALTER COLUMN id SET DEFAULT nextval('tr_requests_id_seq'::regclass);

ALTER TABLE ONLY tr_rules ALTER COLUMN id SET DEFAULT nextval('tr_rules_id_seq'::regclass);

ALTER TABLE ONLY tr_msg_in_files ADD CONSTRAINT tr_msg_in_files_guid_key UNIQUE (guid);

ALTER TABLE ONLY tr_msg_in_files ADD CONSTRAINT tr_msg_in_files_pkey PRIMARY KEY (id);

ALTER TABLE ONLY tr_msg_in ADD CONSTRAINT tr_msg_in_guid_key UNIQUE (guid);

ALTER TABLE ONLY tr_msg_in ADD CONSTRAINT tr_msg_in_pkey PRIMARY KEY (id);

ALTER TABLE ONLY tr_msg_out_files ADD CONSTRAINT tr_msg_out_files_guid_key UNIQUE (guid);

ALTER TABLE ONLY tr_msg_out_files ADD CONSTRAINT tr_msg_out_files_pkey PRIMARY KEY (id);

ALTER TABLE ONLY tr_msg_out ADD CONSTRAINT tr_msg_out_guid_key UNIQUE (guid);

ALTER TABLE ONLY tr_msg_out ADD CONSTRAINT tr_msg_out_pkey PRIMARY KEY (id);

ALTER TABLE ONLY tr_nodes ADD CONSTRAINT tr_nodes_pkey PRIMARY KEY (id);

ALTER TABLE ONLY tr_params ADD CONSTRAINT tr_params_pkey PRIMARY KEY (param_key);

ALTER TABLE ONLY tr_receipts ADD CONSTRAINT tr_receipts_guid_key UNIQUE (guid);

ALTER TABLE ONLY tr_requests ADD CONSTRAINT tr_requests_id_key UNIQUE (id);

ALTER TABLE ONLY tr_rules ADD CONSTRAINT tr_rules_pkey PRIMARY KEY (id);

CREATE UNIQUE INDEX tr_filters_id_key ON tr_filters USING btree (id);

CREATE INDEX tr_msg_out_receipt_status_idx ON tr_msg_out USING btree (receipt_status);

CREATE INDEX tr_receipts_status_idx ON tr_receipts USING btree (status);

CREATE INDEX tr_requests_state_idx ON tr_requests USING btree (state);

ALTER TABLE ONLY tr_rules ADD CONSTRAINT tr_filter_id_fk FOREIGN KEY (tr_filter_id) REFERENCES tr_filters(id);

ALTER TABLE ONLY tr_msg_in_files ADD CONSTRAINT tr_msg_in_files_tr_msg_in_id_fk FOREIGN KEY (msg_id) REFERENCES tr_msg_in(id) ON DELETE CASCADE;

ALTER TABLE ONLY tr_msg_in ADD CONSTRAINT tr_msg_in_tr_nodes_fk FOREIGN KEY (tr_node_id) REFERENCES tr_nodes(id);

ALTER TABLE ONLY tr_msg_in ADD CONSTRAINT tr_msg_in_tr_rules_fk FOREIGN KEY (tr_rule_id) REFERENCES tr_rules(id);

ALTER TABLE ONLY tr_msg_out_files ADD CONSTRAINT tr_msg_out_files_tr_msg_out_id_fk FOREIGN KEY (msg_id) REFERENCES tr_msg_out(id) ON DELETE CASCADE;

ALTER TABLE ONLY tr_msg_out ADD CONSTRAINT tr_msg_out_tr_nodes_fk FOREIGN KEY (tr_node_id) REFERENCES tr_nodes(id);

ALTER TABLE ONLY tr_msg_out ADD CONSTRAINT tr_msg_out_tr_rules_fk FOREIGN KEY (tr_rule_id) REFERENCES tr_rules(id);

ALTER TABLE ONLY tr_receipts ADD CONSTRAINT tr_receipts_tr_msg_out_id_fk FOREIGN KEY (msg_out_id) REFERENCES tr_msg_out(id) ON DELETE CASCADE;";

        /// <summary>
        /// Returns exactly the bool that DbWorker.CheckDatabaseConnection returns, and result is
        /// whatever that call put there; nothing is checked or added here.
        /// </summary>
        public static bool CheckServerConnection(out RctResult result)
        {
            if (DbWorker.CheckDatabaseConnection(out result))
                return true;
            else return false;
        }

        /// <summary>
        /// Создает БД
        /// </summary>
        /// <param name="dbConfig"></param>
        /// <param name="result"></param>
        public static void CreateDb(DbConfig dbConfig, out RctResult result, ProcessInfo processInfo)
        {
            // The message is built before DbName is switched, so it names the database being
            // created, not postgres.
            processInfo.Invoke("Созадние БД '" + dbConfig.DbName + "' на сервере '" + dbConfig.Address + "'");
            // Keeps the requested name. The same dbConfig object is edited in place, so this local
            // is the only copy while DbName reads postgres.
            var dbName = dbConfig.DbName;
            // A new database does not exist yet and cannot be connected to, so the connection is
            // pointed at PostgreSQL's default postgres maintenance database for the CREATE.
            dbConfig.DbName = "postgres";
            // SetConfig is called after each change of DbName, so the DbWorker call that follows
            // comes after DbCaller has been handed the config as it stands at that moment.
            DbCaller.SetConfig(dbConfig);
            // dbName is passed separately because dbConfig.DbName reads postgres at this point;
            // dbConfig.User is passed along as well.
            DbWorker.CreateDatabase(dbName, dbConfig.User, out result);
            // The name is restored and reapplied before result is checked, so on success and on a
            // reported failure alike the caller gets dbConfig back with its own DbName.
            dbConfig.DbName = dbName;
            DbCaller.SetConfig(dbConfig);
            // If creation failed, result holds that failure and no schema script runs.
            if (!result.IsOk())
                return;

            // DbName is the new database again, so the message and the script below both refer to
            // it.
            processInfo.Invoke("Созадние структуры БД '" + dbConfig.DbName + "'...");
            // The whole base script goes in one call, and its outcome replaces the CREATE DATABASE
            // result in result.
            DbWorker.ExecuteScript(BaseDbScript, true, out result);

            // On failure, result keeps the script's error and UpgradeDb is not called, so no
            // db_version is written by this method.
            if (!result.IsOk())
            {
                processInfo.Invoke("Ошибка создания структуры БД '" + dbConfig.DbName + "'");
                DropDb();
            }
            else
            {
                // Upgrades start from 0 because the base script produces the layout before version
                // 1: tr_rules without name or io_type, and tr_receipts without a primary key. With
                // 0, both tests in UpgradeDb pass (0 < 1, 0 < 2), so CreateDb's final result is
                // whatever UpgradeDb leaves.
                processInfo.Invoke("Структура БД '" + dbConfig.DbName + "' создана успешно.");
                // проверка на обновление
                UpgradeDb(dbConfig, 0, out result, processInfo);
            }
        }

        private static void DropDb()
        {
        }

        /// <summary>
        /// Обновляет БД
        /// </summary>
        public static void UpgradeDb(DbConfig dbConfig, int fromDbVersion, out RctResult result, ProcessInfo processInfo)
        {
            // Highest version this method knows. It is the target shown in both messages and the
            // value block 2 saves. Block 1 saves the literal 1 rather than this constant, so
            // raising the constant also changes what block 2 records.
            const int FINAL_VERSION = 2;

            // Printed on every call, including when fromDbVersion is already 2 or higher and no
            // script runs.
            processInfo.Invoke($"Обновление БД '{dbConfig.DbName}' до версии '{FINAL_VERSION}' " +
                            $"на сервере '{dbConfig.Address}'");
            //если текущая версия БД более старая, чем предельная - обновить
            if (fromDbVersion < 1)
            {
                
                //Обновление до версии 1
                DbWorker.ExecuteScript(UpgradeScript_1, true, out result);
                // A failed script returns before UpgradeMsgRules and before the db_version save,
                // so the stored version is left as it was.
                if (!result.IsOk()) return;

                // Runs only after script 1 has added the name, io_type and filter_param columns to
                // tr_rules and dropped the tr_filter_id foreign key and NOT NULL.
                DbWorker.UpgradeMsgRules(out result);
                // A failure here also returns before db_version becomes 1. Every statement in
                // script 1 is guarded (IF NOT EXISTS, IF EXISTS, CREATE OR REPLACE, the helper
                // function), so running block 1 again does not fail on existing objects. The
                // UPDATE does copy name and io_type from tr_filters again for each rule whose
                // filter row still exists.
                if (!result.IsOk()) return;

                // Version 1 is saved before block 2 starts. If block 2 then fails, db_version
                // still reads 1, and a later call with fromDbVersion 1 runs only block 2.
                DbWorker.SaveParameter(out result, "db_version", "1");
                if (!result.IsOk()) return;
            }
            // A separate if, not else-if: at version 0 both blocks run in order; at 1 only this
            // block runs; at 2 or more neither runs.
            if (fromDbVersion < 2)
            {
                //Обновление до версии 2
                DbWorker.ExecuteScript(UpgradeScript_2, true, out result);
                // A failure here leaves db_version as block 1 or an earlier save left it, and
                // skips the closing message.
                if (!result.IsOk()) return;

                // Saves FINAL_VERSION as text, currently "2".
                DbWorker.SaveParameter(out result, "db_version", FINAL_VERSION.ToString());
                if (!result.IsOk()) return;
            }

            // Reached only when every block that ran succeeded, or when none ran.
            processInfo.Invoke($"БД '{dbConfig.DbName}' обновлена до версии '{FINAL_VERSION}' " +
                $"на сервере '{dbConfig.Address}'");
            // A new RctResult replaces the result of the last step. When fromDbVersion is 2 or
            // more and both blocks are skipped, this is the only assignment of the out parameter,
            // which C# requires before the method returns.
            result = new RctResult();
        }
    }
}
