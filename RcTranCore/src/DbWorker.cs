using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace RcTranCore
{
    /// <summary> 
    /// Утилиты и функции для работы с БД
    /// </summary>
    public static class DbWorker
    {
        // допустимое имя объекта базы данных (без кавычек)
        static readonly Regex IdentifierRegex = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        // вспомогательная функция для чтения строки с обработкой NULL
        static string GetStringSafe(IDataRecord reader, int colIndex)
        {
            // NULL reads as an empty string, so callers never receive null from a text column.
            return (!reader.IsDBNull(colIndex)) ? reader.GetString(colIndex) : string.Empty;
        }

        // вспомогательная функция для чтения числа с обработкой NULL
        static int? GetInt32Safe(IDataRecord reader, int colIndex)
        {
            // NULL is kept as null rather than turned into 0.
            return (!reader.IsDBNull(colIndex)) ? reader.GetInt32(colIndex) : (int?)null;
        }

        // вспомогательная функция для чтения даты с обработкой NULL
        static DateTime? GetDateTimeSafe(IDataRecord reader, int colIndex)
        {
            return (!reader.IsDBNull(colIndex)) ? reader.GetDateTime(colIndex) : (DateTime?)null;
        }

        // взять новое значение счетчика
        static long GetNextVal(DbCaller dbCaller, string sequenceName)
        {
            using (NpgsqlCommand query = dbCaller.Command("select nextval('" + sequenceName + "')"))
            {
                // nextval returns bigint, which maps to long.
                return (long)query.ExecuteScalar();
            }
        }

        #region Events

        /// <summary>
        /// Сохранить событие
        /// </summary>
        /// <param name="text">текст события</param>
        /// <param name="evtType">тип события</param>
        /// <param name="msgGuid">guid сообщения если применимо</param>
        /// <param name="trRuleId">id правила связанного с обработкой сообщения (если указан)</param>
        /// <param name="trTaskId">id задания связанного с событием (если указан)</param>
        /// <param name="result">результат выполнения</param>
        public static void SaveEvent(string text, EventType evtType, string msgGuid, long? trRuleId, long? trTaskId, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            // Each public method wraps its work in a delegate and hands it to DbCaller.Process,
            // which fills result. Values assigned inside the delegate are returned only if it gets
            // that far.
            RunDbCall call = delegate
            {
                SaveEvent(dbCaller, text, evtType, msgGuid, trRuleId, trTaskId);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Сохранить событие
        /// </summary>
        /// <param name="dbCaller">Соединение с базой данных</param>
        /// <param name="text">текст события</param>
        /// <param name="evtType">тип события</param>
        /// <param name="msgGuid">guid сообщения если применимо</param>
        /// <param name="trRuleId">id правила связанного с обработкой сообщения (если указано)</param>
        /// <param name="trTaskId">id задания связанного с событием (если указано)</param>
        /// <param name="nodeId">код узла (если не указан - текущий)</param>
        static void SaveEvent(DbCaller dbCaller, string text, EventType evtType, string msgGuid, long? trRuleId, long? trTaskId, string nodeId = null)
        {
            const string insertQuery = "INSERT INTO tr_events (tr_node_id, category, evt_msg, msg_guid, tr_rule_id, tr_request_id) " + 
                                       "VALUES (@trNodeId, @evtType, @evtMsg, @msgGuid, @trRuleId, @trTaskId)";

            using (NpgsqlCommand query = dbCaller.Command(insertQuery))
            {
                // Without an explicit node, the event is attributed to the current node.
                query.Parameters.AddWithValue("trNodeId", nodeId ?? DbCaller.GetNode());
                query.Parameters.AddWithValue("evtType", (int)evtType);
                query.Parameters.AddWithValue("evtMsg", text);
                query.Parameters.AddWithValue("msgGuid", (object)msgGuid ?? DBNull.Value);
                // A rule or task id of 0 is stored as NULL, the same as a missing one.
                query.Parameters.AddWithValue("trRuleId", Utils.GetNullIfZero(trRuleId));
                query.Parameters.AddWithValue("trTaskId", Utils.GetNullIfZero(trTaskId));
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Взять из БД список событий на основе фильтра
        /// </summary>
        /// <param name="sqlFilter">параметры отборки сообщения</param>
        /// <param name="result">результат выполнения</param>
        /// <returns>найденные события</returns>
        public static List<RcTranEvent> GetEventsList(EventsSqlFilter sqlFilter, out RctResult result)
        {
            List<RcTranEvent> list = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                list = GetEventsList(dbCaller, sqlFilter);
            };

            dbCaller.Process(out result, call);

            return list;
        }

        /// <summary>
        /// Взять события сообщений из БД
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="sqlFilter">параметры отборки сообщений</param>
        /// <returns>список событий для сообщений</returns>
        static List<RcTranEvent> GetEventsList(DbCaller dbCaller, EventsSqlFilter sqlFilter)
        {
            List<RcTranEvent> messages = new List<RcTranEvent>();

            string query = "SELECT id, tr_node_id, category, evt_time, evt_msg, msg_guid, tr_rule_id, tr_request_id FROM tr_events";
            var sql = new StringBuilder(query);
            // The filter text is appended as-is to the query, so it must begin with its own
            // leading space and WHERE clause.
            if (sqlFilter != null)
                sql.Append(sqlFilter.ToString());

            using (NpgsqlCommand cmd = dbCaller.Command(sql.ToString()))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var evt = new RcTranEvent
                        {
                            Id = reader.GetInt32(0),
                            NodeId = GetStringSafe(reader, 1),
                            Type = (EventType)reader.GetInt16(2),
                            Date = reader.GetDateTime(3),
                            Info = GetStringSafe(reader, 4),
                            MessageGuid = GetStringSafe(reader, 5),
                            RuleId = GetInt32Safe(reader, 6),
                            RequestId = GetInt32Safe(reader, 7),
                        };
                        messages.Add(evt);
                    }
                }
            }

            return messages;
        }
        #endregion

        #region PortalConfig

        /// <summary>
        /// Прочитать настройки подключения клиента
        /// </summary>
        public static PortalConfig GetPortalConfig(string nodeId, out RctResult result)
        {
            PortalConfig rVal = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = ReadPortalConfig(dbCaller, nodeId);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Прочитать список настроек подключения клиента
        /// </summary>
        public static List<PortalConfig> GetNodesList(out RctResult result)
        {
            List<PortalConfig> rVal = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = GetNodesList(dbCaller);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Удалить настройки портала из базы данных
        /// </summary>
        public static void DeletePortalConfig(string nodeId, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                DeletePortalConfig(dbCaller, nodeId);
            };

            dbCaller.Process(out result, call);
        }
        #endregion

        #region Application Parameters
        /// <summary>
        /// Прочитать версию базы данных
        /// </summary>
        /// <param name="result">результат обработки</param>
        /// <returns>версии схемы базы данных</returns>
        public static int GetDatabaseVersion(out RctResult result)
        {
            // -1 is what the caller gets whenever the delegate does not assign a version.
            int rVal = -1;
            DbCaller dbCaller = new DbCaller();
            RunDbCall call = delegate
            {
                string versionStr = GetParameter(dbCaller, "db_version");
                // The version stays -1 when the parameter is missing or not all digits.
                if (!string.IsNullOrEmpty(versionStr) && Utils.IsDigits(versionStr))
                    rVal = Int32.Parse(versionStr);
            };

            dbCaller.Process(out result, call);
            return rVal;
        }

        /// <summary>
        /// Сохранить параметр в базу данных
        /// </summary>
        /// <param name="result">результат обработки</param>
        /// <param name="pName">имя параметра</param>
        /// <param name="pValue">значение параметра</param>
        public static void SaveParameter(out RctResult result, string pName, string pValue)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SaveParameter(dbCaller, pName, pValue);
            };

            dbCaller.Process(out result, call);
        }
        #endregion

        /// <summary>
        /// Сохранить конфигурацию портала в базу данных
        /// </summary>
        public static void SavePortalConfig(PortalConfig portalConfig, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SavePortalConfig(dbCaller, portalConfig);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Сохранить время последнего обработанного сообщения в базу данных
        /// </summary>
        public static void SaveLastRecvTime(PortalConfig portalConfig, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SaveLastRecvTime(dbCaller, portalConfig);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Сохранить текущее время клиента в базу данных
        /// </summary>
        public static void SaveLiveTs(string nodeId, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SaveLiveTs(dbCaller, nodeId);
            };

            dbCaller.Process(out result, call);
        }

        #region Requests

        /// <summary>
        /// Сохранить запрос в базе данных
        /// </summary>
        /// <param name="request">запрос</param>
        /// <param name="result">результат выполнения</param>
        /// <returns>id сохраненного запроса</returns>
        public static long SaveRequest(Request request, out RctResult result)
        {
            // -1 is returned when the delegate never assigns an id.
            long rVal = -1;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = SaveRequest(dbCaller, request);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Изменить статус запроса в базе данных
        /// </summary>
        /// <param name="requestId">id запроса</param>
        /// <param name="newState">новое состояние запроса</param>
        /// <param name="errorDesc">описание ошибки</param>
        /// <param name="result">результат выполнения</param>
        public static void SetRequestState(long requestId, RequestState newState, string errorDesc, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SetRequestState(dbCaller, requestId, newState, errorDesc);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Изменить статус запроса в базе данных
        /// </summary>
        /// <param name="requestId">id запроса</param>
        /// <param name="newState">новое состояние запроса</param>
        /// <param name="result">результат выполнения</param>
        public static void SetRequestState(long requestId, RequestState newState, out RctResult result)
        {
            // Same as the overload above, with no error description, so error_desc is set to NULL.
            SetRequestState(requestId, newState, null, out result);
        }

        /// <summary>
        /// Изменить состояние запроса в базе данных
        /// </summary>
        /// <param name="request">запрос для изменения</param>
        /// <param name="newState">новое состояние запроса</param>
        /// <param name="result">результат выполнения</param>
        /// <returns>true если состояние в базе данных изменилось</returns>
        public static bool UpdateRequestState(Request request, RequestState newState, out RctResult result)
        {
            bool rVal = false;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = UpdateRequestState(dbCaller, request, newState);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Взять задания с определенным статусом из БД
        /// </summary>
        /// <param name="state">состояние задания</param>
        /// <param name="result">результат выполнения</param>
        /// <returns>список найденных заданий в состоянии state</returns>
        public static List<Request> GetRequests(RequestState state, out RctResult result)
        {
            List<Request> tasks = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                tasks = GetRequests(dbCaller, state);
            };

            dbCaller.Process(out result, call);

            return tasks;
        }
        #endregion

        #region Client configuration (Rules)

        /// <summary>
        /// Взять список правил для сообщений
        /// </summary>
        /// <param name="result">результат операции</param>
        /// <param name="activeOnly">активны / неактивны / все</param>
        /// <returns>список правил для сообщений</returns>
        public static List<MessageRule> GetMsgRules(out RctResult result, bool? activeOnly = null)
        {
            List<MessageRule> rules = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rules = GetMsgRules(dbCaller, activeOnly);
            };

            dbCaller.Process(out result, call);

            return rules;
        }

        /// <summary>
        /// Сохранить правило в базе данных
        /// </summary>
        /// <param name="messageRule">правило для сохранения</param>
        /// <param name="result">результат операции</param>
        public static void SaveMsgRule(MessageRule messageRule, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SaveMsgRule(dbCaller, messageRule);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Удалить правило из базы данных
        /// </summary>
        /// <param name="messageRule">правило для удаления</param>
        /// <param name="result">результат выполнения</param>
        public static void DeleteMsgRule(MessageRule messageRule, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                DeleteMsgRule(dbCaller, messageRule);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Перевести формат правил в формат вторых версий с фильтрами и действиями
        /// </summary>
        /// <param name="result">результат выполнения</param>
        /// <returns>количество обработанных записей</returns>
        public static int UpgradeMsgRules(out RctResult result)
        {
            int rVal = -1;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = UpgradeMsgRules(dbCaller);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        #endregion

        #region Filters config (CheckupFilters)

        /// <summary>
        /// Взять список фильтров для проверки сообщений
        /// </summary>
        /// <param name="result">результат операции</param>
        /// <returns>список фильтров</returns>
        public static List<CheckupFilter> GetCheckupFilters(out RctResult result)
        {
            List<CheckupFilter> filters = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                filters = GetCheckupFilters(dbCaller);
            };

            dbCaller.Process(out result, call);

            return filters;
        }

        /// <summary>
        /// Сохранить фильтр проверки сообщений в базу данных
        /// </summary>
        /// <param name="filter">фильтр проверки сообщений</param>
        /// <param name="result">результат операции</param>
        public static void SaveCheckupFilter(CheckupFilter filter, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SaveCheckupFilter(dbCaller, filter);
            };

            dbCaller.Process(out result, call);
        }
        #endregion

        #region Messages

        /// <summary>
        /// Сохранить сообщение в базу данных
        /// </summary>
        public static void SaveMessage(Message message, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                SaveMessage(dbCaller, message);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Сохранить квитанции сообщения в базе данных
        /// </summary>
        /// <param name="message">сообщение с квитанцией</param>
        /// <param name="isNewMessage">новое или существующее сообщение</param>
        /// <returns>количество сохраненных записей</returns>
        public static int SaveMessageReceipt(Message message, bool isNewMessage, out RctResult result)
        {
            int rVal = 0;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                // The receipt rows and the tr_msg_out status update commit together, since the
                // static method opens no transaction itself.
                dbCaller.BeginTransaction("");
                rVal = SaveMessageReceipt(dbCaller, message, isNewMessage);
                dbCaller.CommitTransaction("");
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Проверить наличие и совпадение файлов квитанций
        /// </summary>
        /// <param name="message">сообщение с квитанцией</param>
        /// <param name="result">результат выполнения</param>
        /// <returns>true если есть файлы для сохранения</returns>
        public static bool CheckMessageReceiptFiles(Message message, out RctResult result)
        {
            bool rVal = false;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = CheckMessageReceiptFiles(dbCaller, message);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Сохранить файлы квитанций
        /// </summary>
        /// <param name="message">сообщение с квитанцией</param>
        /// <param name="result">результат выполнения</param>
        public static void UpdateMessageReceiptFiles(Message message, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                UpdateMessageReceiptFiles(dbCaller, message);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Взять номер сообщения в базе данных по его guid
        /// </summary>
        /// <param name="messageGuid">guid сообщения</param>
        /// <param name="result">результат выполнения</param>
        /// <returns>номер сообщения в базе данных</returns>
        public static int GetMessageId(string messageGuid, bool messageInbox, out RctResult result)
        {
            int rVal = -1;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = GetMessageId(dbCaller, messageGuid, messageInbox);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Прочитать сообщение из базы данных
        /// </summary>
        public static Message GetMessage(string messageGuid, bool messageInbox, out RctResult result)
        {
            Message rVal = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                rVal = GetMessage(dbCaller, messageGuid, messageInbox);
            };

            dbCaller.Process(out result, call);

            return rVal;
        }

        /// <summary>
        /// Взять список сообщений
        /// </summary>
        /// <param name="sqlFilter">параметры отборки сообщений</param>
        /// <returns>список входящих сообщений</returns>
        public static List<Message> GetMessagesList(MessagesSqlFilter sqlFilter, bool getFilesInfo, out RctResult result)
        {
            List<Message> list = null;
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                list = GetMessagesList(dbCaller, sqlFilter, getFilesInfo);
            };

            dbCaller.Process(out result, call);

            return list;
        }
        
        #endregion

        #region Database Admin

        /// <summary>
        /// Проверить возможность подключения к базе данных
        /// </summary>
        /// <param name="result">результат выполнения</param>
        /// <returns>true если нет ошибок</returns>
        public static bool CheckDatabaseConnection(out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                TestConnection(dbCaller);
            };

            dbCaller.Process(out result, call);

            // The answer depends on whether the call produced an OK result, not on the row read.
            return result.IsOk();
        }

        /// <summary>
        /// Создать базу данных
        /// </summary>
        /// <param name="dbName">имя базы данных</param>
        /// <param name="dbUser">имя пользователя</param>
        /// <param name="result">результат выполнения</param>
        public static void CreateDatabase(string dbName, string dbUser, out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                CreateDatabase(dbCaller, dbName, dbUser);
            };

            dbCaller.Process(out result, call);
        }

        /// <summary>
        /// Выполнить sql скрипт в базе данных
        /// </summary>
        /// <param name="sqlScript">текст скрипта</param>
        /// <param name="inTransaction">выполнить в транзакции или нет</param>
        /// <param name="result">результат выполнения</param>
        public static void ExecuteScript(string sqlScript, bool inTransaction,out RctResult result)
        {
            DbCaller dbCaller = new DbCaller();

            RunDbCall call = delegate
            {
                ExecuteScript(dbCaller, sqlScript, inTransaction);
            };

            dbCaller.Process(out result, call);
        }


        #endregion

        #region Service methods

        /// <summary>
        /// Проверить надежность подключения к базе данных
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <returns>true если подключение успешно</returns>
        static bool TestConnection(DbCaller dbCaller)
        {
            const string sqlQuery = "SELECT now()";
            using (NpgsqlCommand query = dbCaller.Command(sqlQuery))
            {
                using (var reader = query.ExecuteReader())
                {
                    // True when the server returned a row for now().
                    return reader.Read();
                }
            }
        }

        /// <summary>
        /// Проверить, что имя можно безопасно подставить в текст sql запроса
        /// </summary>
        /// <param name="name">имя объекта базы данных</param>
        static void CheckIdentifier(string name)
        {
            // Database and user names cannot be bound as parameters in CREATE DATABASE. They are
            // pasted into the text, so only plain unquoted identifiers pass: a letter or
            // underscore followed by letters, digits or underscores. For example, "rc_db1" passes
            // and "1db" or "db-x" is rejected.
            if (name == null || !IdentifierRegex.IsMatch(name))
                throw new ArgumentException("Недопустимое имя объекта базы данных: '" + name + "'");
        }

        /// <summary>
        /// Создать базу данных
        /// </summary>
        /// <param name="dbCaller">объект подключения</param>
        /// <param name="dbName">имя базы данных</param>
        /// <param name="dbUser">имя пользователя</param>
        static void CreateDatabase(DbCaller dbCaller, string dbName, string dbUser)
        {
            CheckIdentifier(dbName);
            CheckIdentifier(dbUser);
            // ENCODING is fixed to UTF8 for every database created here.
            string createSql = "CREATE DATABASE " + dbName + " WITH OWNER = " + dbUser + " ENCODING = 'UTF8'";
            using (var query = dbCaller.Command(createSql))
            {
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Выполнить sql скрипт
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="sqlStr">текст скрипта</param>
        /// <param name="inTransaction">выполнять в транзакции</param>
        static void ExecuteScript(DbCaller dbCaller, string sqlStr, bool inTransaction)
        {
            // The transaction is optional; without it, each statement of the script takes effect
            // on its own.
            if (inTransaction)
                dbCaller.BeginTransaction(MethodBase.GetCurrentMethod().Name);

            using (var query = dbCaller.Command(sqlStr))
            {
                query.ExecuteNonQuery();
            }

            if (inTransaction)
                dbCaller.CommitTransaction(MethodBase.GetCurrentMethod().Name);
        }


        #endregion

        #region Messages

        /// <summary>
        /// Определить имя таблицы, в зависимости от типа сообщения
        /// </summary>
        static string GetMsgTabName(bool messageIn)
        {
            // The "_files" tables are named by this base name plus a suffix, so both names follow
            // the same direction flag.
            return messageIn ? "tr_msg_in" : "tr_msg_out";
        }

        /// <summary>
        /// Взять номер сообщения в базе данных по его guid
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="messageGuid">guid сообщения</param>
        /// <returns>номер сообщения в базе данных</returns>
        static int GetMessageId(DbCaller dbCaller, string messageGuid, bool messageInbox)
        {
            var rVal = -1;
            var sqlStr = "SELECT id FROM " + GetMsgTabName(messageInbox) + " WHERE guid=@guid";
            using (NpgsqlCommand query = dbCaller.Command(sqlStr))
            {
                query.Parameters.AddWithValue("guid", messageGuid);
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                        rVal = reader.GetInt32(0);
                }
            }
            // -1 means no message with this guid in the chosen table.
            return rVal;
        }

        /// <summary>
        /// Проверить были ли изменения в квитанции сообщения, которые нужно сохранить в базу данных
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщение</param>
        /// <returns>true если квитанция отличается от сохраненной в базе данных</returns>
        static bool IsMessageReceiptChanged(DbCaller dbCaller, Message message)
        {
            var status = "UnknownStatus";
            DateTime? updatedDate = null;
            int count = 0;
            long dbCount = 0;

            var sqlStr = "SELECT receipt_status, receipt_date, receipt_count FROM tr_msg_out WHERE id=@msgId";
            using (NpgsqlCommand query = dbCaller.Command(sqlStr))
            {
                query.Parameters.AddWithValue("msgId", message.DbId);
                using (var reader = query.ExecuteReader())
                {
                    // A row whose receipt_date is NULL counts as having no saved receipt. Status,
                    // date and count then keep their defaults ("UnknownStatus", null, 0).
                    if (reader.Read() && !reader.IsDBNull(1))
                    {
                        status = reader.GetString(0);
                        updatedDate = reader.GetDateTime(1);
                        count = reader.GetInt32(2);
                    }
                }
            }

            // Сравнить квитанции
            if (message.Receipts.Length != count || !message.Status.Equals(status) ||
                Utils.CompareDates(updatedDate, message.UpdatedDate) != 0)
            {
                return true;
            }

            // Кол-во квитанций неправильно сохранялось в первых редакциях
            // и нужно еще сравнить кол-во записей в базе данных
            sqlStr = "SELECT count(id) FROM tr_receipts WHERE msg_out_id=" + message.DbId;
            using (NpgsqlCommand query = dbCaller.Command(sqlStr))
            {
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // count() yields bigint in PostgreSQL, hence GetInt64 and the long
                        // dbCount.
                        dbCount = reader.GetInt64(0);
                    }
                }
            }
            return message.Receipts.Length != dbCount;
        }

        /// <summary>
        /// Удалить все квитанции для сообщения
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="messageId">id сообщения</param>
        static void DeleteMessageReceipts(DbCaller dbCaller, long messageId)
        {
            const string deleteQuery = "DELETE FROM tr_receipts WHERE msg_out_id = @msgId";
            using (NpgsqlCommand query = dbCaller.Command(deleteQuery))
            {
                query.Parameters.AddWithValue("msgId", messageId);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Сохранить в базу данных все квитанции сообщения
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщение с квитанциями</param>
        static void AddMessageReceipts(DbCaller dbCaller, Message message)
        {
            // Receipts belong only to outgoing messages (tr_msg_out), so inbox messages are
            // ignored.
            if (message.IsInbox)
                return;

            // A receipt with a guid already present is not duplicated. Only its ordering is
            // refreshed to the position in message.Receipts.
            const string insertQuery = "INSERT INTO tr_receipts (msg_out_id, guid, time_recv, time_status, status, message, ordering) " + 
                                                         "VALUES (@msgId, @guid, @timeRecv, @timeStatus, @status, @message, @ordering) ON CONFLICT (guid) DO UPDATE SET ordering = @updOrdering";

            // ordering is the zero-based position of the receipt in message.Receipts.
            int ordering = 0;
            foreach (var receipt in message.Receipts)
            {
                using (NpgsqlCommand query = dbCaller.Command(insertQuery))
                {
                    query.Parameters.AddWithValue("msgId", message.DbId);
                    query.Parameters.AddWithValue("guid", receipt.Id);
                    query.Parameters.AddWithValue("timeRecv", receipt.ReceiveTime);
                    query.Parameters.AddWithValue("timeStatus", receipt.StatusTime);
                    query.Parameters.AddWithValue("status", receipt.Status);
                    query.Parameters.AddWithValue("message", (object)receipt.Message ?? DBNull.Value);
                    query.Parameters.AddWithValue("ordering", ordering);
                    query.Parameters.AddWithValue("updOrdering", ordering);
                    query.ExecuteNonQuery();
                    ordering++;
                }
            }
        }

        /// <summary>
        /// Взять id квитанции сообщения по ее guid
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="guid">guid квитанции</param>
        /// <returns>найденное id или -1</returns>
        static int GetReceiptId(DbCaller dbCaller, string guid)
        {
            const string query = "SELECT id FROM tr_receipts WHERE guid=@guid";
            using (NpgsqlCommand cmd = dbCaller.Command(query))
            {
                cmd.Parameters.AddWithValue("guid", guid);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                        return reader.GetInt32(0);
                }
            }
            // -1 marks a receipt guid that is not stored.
            return -1;
        }

        static void GetReceiptFileInfo(DbCaller dbCaller, long receiptId, Files file)
        {
            const string sql = "SELECT id, name_full FROM tr_receipt_files WHERE receipt_id = @receipt_id AND guid=@guid";
            using (NpgsqlCommand query = dbCaller.Command(sql))
            {
                query.Parameters.AddWithValue("receipt_id", receiptId);
                query.Parameters.AddWithValue("guid", file.Id);

                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        file.DbId = reader.GetInt32(0);
                        file.NameFull = GetStringSafe(reader, 1);
                        // A stored file counts as local and as having data only when
                        // FileUtils.CheckFileSame confirms it matches.
                        file.HasData = file.IsLocal = FileUtils.CheckFileSame(file, true);
                    }
                    else
                    {
                        // -1 marks a file with no stored row. Such a file is treated as not
                        // available locally.
                        file.DbId = -1;
                        file.HasData = file.IsLocal = false;
                    }
                }
            }
        }
        /// <summary>
        /// Сохранить квитанции для сообщения
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="message">сообщения с квитанциями</param>
        /// <returns>количество добавленных квитанций</returns>
        static int SaveMessageReceipts(DbCaller dbCaller, Message message)
        {
            int rVal = 0;
            // Inbox messages have no receipts in tr_receipts, so 0 rows are reported.
            if (message.IsInbox)
                return rVal;

            int ordering = 0;
            foreach (var receipt in message.Receipts)
            {
                // -1 means no row with this receipt guid yet.
                var id = GetReceiptId(dbCaller, receipt.Id);
                if (id == -1)
                {
                    const string insertQuery = "INSERT INTO tr_receipts (msg_out_id, guid, time_recv, time_status, status, message, ordering) " + 
                                                              "VALUES (@msgId, @guid, @timeRecv, @timeStatus, @status, @message, @ordering)";

                    using (NpgsqlCommand query = dbCaller.Command(insertQuery))
                    {
                        query.Parameters.AddWithValue("msgId", message.DbId);
                        query.Parameters.AddWithValue("guid", receipt.Id);
                        query.Parameters.AddWithValue("timeRecv", receipt.ReceiveTime);
                        query.Parameters.AddWithValue("timeStatus", receipt.StatusTime);
                        query.Parameters.AddWithValue("status", receipt.Status);
                        query.Parameters.AddWithValue("message", (object)receipt.Message ?? DBNull.Value);
                        query.Parameters.AddWithValue("ordering", ordering);
                        query.Parameters.AddWithValue("updOrdering", ordering);
                        query.ExecuteNonQuery();
                        // Only inserted receipts are counted. Existing ones are updated but not
                        // counted.
                        rVal++;
                    }
                }
                else
                {
                    // For an existing receipt, only ordering changes. Its other columns keep their
                    // stored values.
                    const string insertQuery = "UPDATE tr_receipts SET ordering = @updOrdering WHERE id = @id";
                    using (NpgsqlCommand query = dbCaller.Command(insertQuery))
                    {
                        query.Parameters.AddWithValue("id", id);
                        query.Parameters.AddWithValue("updOrdering", ordering);
                        query.ExecuteNonQuery();
                    }
                }
                // ordering advances in both branches, so it always equals the position in
                // message.Receipts. Example: receipts [A existing, B new]: A gets ordering 0, B is
                // inserted with 1, and the method returns 1.
                ordering++;
            }
            return rVal;
        }

        /// <summary>
        /// Проверить наличие и необходимость обновления файлов квитанций сообщения в базе данных
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщения с файлами для сохранения</param>
        /// <returns>true если есть файлы для сохранения</returns>
        static bool CheckMessageReceiptFiles(DbCaller dbCaller, Message message)
        {
            // Returns false when nothing needs saving, including for inbox messages and receipts
            // without files.
            var rVal = false;
            if (message.IsInbox)
                return rVal;

            foreach (var receipt in message.Receipts)
            {
                // FilesLoaded is recounted from zero on each check and then counts the files
                // already stored and matching locally.
                receipt.FilesLoaded = 0;
                if (receipt.Files.Length < 1)
                {
                    continue;
                }
                // receipt.DbId is refreshed from the database before the receipt is used below. It
                // stays -1 when the receipt guid isn't stored.
                receipt.DbId = GetReceiptId(dbCaller, receipt.Id);

                // квитанция новая - надо сохранять все файлы
                if (receipt.IsNew)
                {
                    // For a new receipt, every file must be written, so there is no need to
                    // compare files one by one.
                    rVal = true;
                    continue;
                }

                // квитанция уже прочитана - сравнить файлы с таковыми в БД
                foreach (var file in receipt.Files)
                {
                    GetReceiptFileInfo(dbCaller, receipt.DbId, file);
                    // A file needs saving when it has no stored row, or when the stored file no
                    // longer matches the local one.
                    if (!file.IsLocal || !file.HasData)
                    {
                        // файл нужно сохранить
                        rVal = true;
                    }
                    else
                    {
                        receipt.FilesLoaded++;
                    }
                }
            }
            return rVal;
        }

        /// <summary>
        /// Сохранить файлы квитанций сообщения в базу данных
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщения с файлами для сохранения</param>
        static void UpdateMessageReceiptFiles(DbCaller dbCaller, Message message)
        {
            if (message.IsInbox)
                return;

            foreach (var receipt in message.Receipts)
            {
                // Files of new receipts are skipped here; this method writes only files of
                // receipts that are already known.
                if (receipt.IsNew)
                {
                    // квитанция новая - файлы уже сохранены 
                    continue;
                }

                if (receipt.Files.Length < 1)
                {
                    continue;
                }

                // квитанция уже прочитана - сохранить ее файлы в БД
                foreach (var file in receipt.Files)
                {
                    // Uses receipt.DbId, which CheckMessageReceiptFiles fills, so that check is
                    // expected to run first on the same message.
                    SaveReceiptFile(dbCaller, receipt, file);
                }
            }
        }

        /// <summary>
        /// Сохранить файл квитанции в базе данных
        /// </summary>
        static void SaveReceiptFile(DbCaller dbCaller, Receipt receipt, Files file)
        {
            // вставить новую запись о файле в базе данных или обновить существующую
            const string insertQuery = "INSERT INTO tr_receipt_files (receipt_id, name_short, guid, name_full, is_local, size, crc, encrypted, signed_guid) " + 
                                                       "VALUES (@receiptId, @nameShort, @guid, @nameFull, @isLocal, @size, @crc, @encrypted, @signedGuid) ON CONFLICT (guid) DO UPDATE SET name_full = @updNameFull, is_local = @updIsLocal";
            // Upsert on the file guid: an existing file row gets a new full name and local flag,
            // all other columns stay.
            using (NpgsqlCommand query = dbCaller.Command(insertQuery))
            {
                query.Parameters.AddWithValue("receiptId", receipt.DbId);
                query.Parameters.AddWithValue("nameShort", file.Name);
                query.Parameters.AddWithValue("guid", file.Id);
                query.Parameters.AddWithValue("nameFull", file.NameFull);
                // is_local is written from HasData, not from IsLocal.
                query.Parameters.AddWithValue("isLocal", file.HasData);
                query.Parameters.AddWithValue("size", file.Size);
                query.Parameters.AddWithValue("crc", (object)file.Crc ?? DBNull.Value);
                query.Parameters.AddWithValue("encrypted", file.Encrypted);
                // signed_guid is derived from the file and the other files of the same receipt.
                query.Parameters.AddWithValue("signedGuid", (object)file.GetSignedGuid(receipt.Files) ?? DBNull.Value);
                query.Parameters.AddWithValue("updNameFull", file.NameFull);
                query.Parameters.AddWithValue("updIsLocal", file.HasData);
                query.ExecuteNonQuery();
            }

            // After the write, the in-memory IsLocal flag matches what was stored.
            file.IsLocal = file.HasData;
        }

        /// <summary>
        /// Добавить в базу данных новую квитанцию сообщения
        /// и обновить поля в сообщении
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщение с квитанцией</param>
        /// <param name="isNewMessage">новое или существующее сообщение</param>
        /// <returns>кол-во сохраненных записей</returns>
        static int SaveMessageReceipt(DbCaller dbCaller, Message message, bool isNewMessage)
        {
            int savedRowsCount = 0;
            // Inbox messages have no receipt columns, so nothing is written and 0 is returned.
            if (message.IsInbox)
                return savedRowsCount;
            // Receipts are rewritten only when there are some and the message is new or differs
            // from what is stored. Otherwise only the connection time is touched (else branch).
            if (message.Receipts.Length != 0 && (isNewMessage || IsMessageReceiptChanged(dbCaller, message)))
            { 
                savedRowsCount = SaveMessageReceipts(dbCaller, message);

                // обновить поля состояния в исходящем сообщении в базе данных
                var lastReceipt = message.GetLastReceipt();
                string sqlStr = "UPDATE tr_msg_out SET " + 
                                "request_receipt = @requestReceipt, " + 
                                "reg_number = @regNumber, " + 
                                "date_last_tr_status = now(), " + 
                                "date_last_conn = now(), " + 
                                "tran_status_ind = tran_status_ind+1, " + 
                                "receipt_message = @receiptMessage, " + 
                                "receipt_status = @receiptStatus, " + 
                                "receipt_date = @receiptDate, " + 
                                "receipt_count = @receiptCount " + 
                                "WHERE id = @msgId";

                using (NpgsqlCommand query = dbCaller.Command(sqlStr))
                {
                    query.Parameters.AddWithValue("requestReceipt", message.CheckReceipt);
                    query.Parameters.AddWithValue("regNumber", (object)message.RegNumber ?? DBNull.Value);
                    query.Parameters.AddWithValue("receiptMessage", (object)lastReceipt?.Message ?? DBNull.Value);
                    query.Parameters.AddWithValue("receiptStatus", message.Status);
                    query.Parameters.AddWithValue("receiptDate", (object)message.UpdatedDate ?? DBNull.Value);
                    query.Parameters.AddWithValue("receiptCount", message.Receipts.Length);
                    query.Parameters.AddWithValue("msgId", message.DbId);
                    query.ExecuteNonQuery();
                }
            }
            else
            {
                // обновить дату последнего подключения в исходящем сообщении в базе данных
                const string sqlStr = "UPDATE tr_msg_out SET request_receipt = @requestReceipt, date_last_conn = now() WHERE id = @msgId";
                using (NpgsqlCommand query = dbCaller.Command(sqlStr))
                {
                    query.Parameters.AddWithValue("requestReceipt", message.CheckReceipt);
                    query.Parameters.AddWithValue("msgId", message.DbId);
                    query.ExecuteNonQuery();
                }
            }
            return savedRowsCount;
        }

        /// <summary>
        /// Удалить все файлы для сообщения
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="messageId">id сообщения</param>
        /// <param name="messageIn">входящее или исходящее сообщение</param>
        static void DeleteMessageFiles(DbCaller dbCaller, long messageId, bool messageIn)
        {
            // The file table name is derived from the message direction, for example
            // tr_msg_out_files.
            var insertQuery = "DELETE FROM " + GetMsgTabName(messageIn) + "_files WHERE msg_id = @messageId";
            using (NpgsqlCommand query = dbCaller.Command(insertQuery))
            {
                query.Parameters.AddWithValue("messageId", messageId);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Добавить файлы для сообщения
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщение с файлами</param>
        static void SaveMessageFiles(DbCaller dbCaller, Message message)
        {
            // вставить новую запись о файле
            const string insertQuery = "INSERT INTO {TABLE_NAME}_files (msg_id, name_short, guid, name_full, is_local, size, crc, encrypted, signed_guid) " + 
                                                       "VALUES (@msgId, @nameShort, @guid, @nameFull, @isLocal, @size, @crc, @encrypted, @signedGuid)";
            // The direction decides whether rows go to tr_msg_in_files or tr_msg_out_files.
            string queryStr = insertQuery.Replace("{TABLE_NAME}", GetMsgTabName(message.IsInbox));

            foreach (var file in message.Files)
            {
                // Only files with data available get a row.
                if (!file.HasData)
                    continue;
                using (NpgsqlCommand query = dbCaller.Command(queryStr))
                {
                    query.Parameters.AddWithValue("msgId", message.DbId);
                    query.Parameters.AddWithValue("nameShort", file.Name);
                    query.Parameters.AddWithValue("guid", file.Id);
                    query.Parameters.AddWithValue("nameFull", file.NameFull);
                    query.Parameters.AddWithValue("isLocal", file.IsLocal);
                    query.Parameters.AddWithValue("size", file.Size);
                    query.Parameters.AddWithValue("crc", (object)file.Crc ?? DBNull.Value);
                    query.Parameters.AddWithValue("encrypted", file.Encrypted);
                    query.Parameters.AddWithValue("signedGuid", (object)file.GetSignedGuid(message.Files) ?? DBNull.Value);
                    query.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Взять список сообщений из БД
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="sqlFilter">параметры отборки сообщений</param>
        /// <param name="getFilesInfo">читать признак наличия файлов</param>
        /// <returns>список найденных сообщений</returns>
        static List<Message> GetMessagesList(DbCaller dbCaller, MessagesSqlFilter sqlFilter, bool getFilesInfo)
        {
            List<Message> messages = new List<Message>();

            // Without a filter, or with any direction other than Out, the inbox table is read.
            bool messageInbox = sqlFilter == null || sqlFilter.IoTypeFilter != IoType.Out;
            var query = new StringBuilder("SELECT id, source FROM " + GetMsgTabName(messageInbox));

            var filterStr = sqlFilter?.ToString();
            // The filter's text is appended directly after the table name.
            if (filterStr != null)
                query.Append(filterStr);

            using (NpgsqlCommand cmd = dbCaller.Command(query.ToString()))
            {
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var msgId = reader.GetInt32(0);
                        string src = GetStringSafe(reader, 1);
                        Message message = Message.Deserialize(src);
                        // A row whose source does not deserialize is logged and left out of the
                        // result rather than failing the whole list.
                        if (message != null)
                        {
                            message.DbId = msgId;
                            messages.Add(message);
                        }
                        else
                        {
                            RctLogger.Error(false, string.Format("Ошибка чтения из БД сообщения id = '{0}', source = '{1}'", msgId, src));
                        }
                    }
                }
            }
            // File info is read after the list reader is closed: a connection runs one command at a time.
            if (getFilesInfo)
                messages.ForEach(message => GetMessageFilesInfo(dbCaller, message));
            return messages;
        }

        /// <summary>
        /// Взять информацию о файлах сообщения в базе данных
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщение</param>
        static void GetMessageFilesInfo(DbCaller dbCaller, Message message)
        {
            // No files means nothing to look up, and FilesLoaded keeps its previous value.
            if (message.Files.Length == 0)
                return;

            const string sql = "SELECT id, name_full FROM {TABLE_NAME}_files WHERE msg_id = @msg_id AND guid=@guid";
            var sqlStr = sql.Replace("{TABLE_NAME}", GetMsgTabName(message.IsInbox));
            // FilesLoaded is recounted here; SaveMessage later relies on it when deciding to
            // rewrite file rows.
            message.FilesLoaded = 0;

            foreach (var file in message.Files)
            {
                using (NpgsqlCommand query = dbCaller.Command(sqlStr))
                {
                    query.Parameters.AddWithValue("msg_id", message.DbId);
                    query.Parameters.AddWithValue("guid", file.Id);
                
                    using (var reader = query.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            file.DbId = reader.GetInt32(0);
                            file.NameFull = GetStringSafe(reader, 1);
                            file.HasData = file.IsLocal = FileUtils.CheckFileSame(file, true);
                            // Only files found in the database are counted, whether or not they
                            // match locally.
                            message.FilesLoaded++;
                        }
                        else
                        {
                            file.DbId = -1;
                            file.HasData = file.IsLocal = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Взять сообщение из БД
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="messageGuid">guid сообщения</param>
        /// <param name="messageInbox">входящее или исходящее сообщение</param>
        /// <returns>найденное сообщение или null</returns>
        static Message GetMessage(DbCaller dbCaller, string messageGuid, bool messageInbox)
        {
            Message message = null;
            // Lookup by guid in the table chosen by direction. The method returns null when no row
            // matches.
            var sqlStr = "SELECT id, source FROM " + GetMsgTabName(messageInbox) + " WHERE guid=@guid";
            using (NpgsqlCommand query = dbCaller.Command(sqlStr))
            {
                query.Parameters.AddWithValue("guid", messageGuid);
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        message = Message.Deserialize(GetStringSafe(reader, 1));
                        message.DbId = reader.GetInt32(0);
                    }
                }
            }
            return message;
        }

        /// <summary>
        /// Сохранить сообщение в БД
        /// </summary>
        /// <param name="dbCaller"> подключение к БД</param>
        /// <param name="message">сообщение для сохранения</param>
        static void SaveMessage(DbCaller dbCaller, Message message)
        {
            var tabName = GetMsgTabName(message.IsInbox);
            // Everything down to the commit at the end of the method belongs to one transaction.
            dbCaller.BeginTransaction("");

            string commandStr;
            if (message.IsNew)
            {
                // The id is taken from the sequence before the INSERT so that message.DbId is
                // already known to every later statement in this transaction. Those statements are
                // the file rows, local_guid, the tr_requests link, the correlation back-link and
                // the receipts.
                message.DbId = GetNextVal(dbCaller, tabName + "_id_seq");

                commandStr = "INSERT INTO " + tabName + " (guid, correlation_msg_id, correlation_msg_guid, tr_node_id, date_msg, subj, body, reg_number, task_name, source, id, tr_rule_id) " + 
                               "VALUES (@guid, @correlationMessageId, @correlationMessageGuid, @trNodeId, @dateMsg, @subj, @body, @regNumber, @taskName, @source, @id, @trRuleId)";
            }
            else
            {
                // File rows are wiped and rewritten only when every file of the message was found
                // in the database (FilesLoaded equals Files.Length). With 3 files and 2 loaded,
                // the existing rows stay. With no files at all, 0 equals 0 and the DELETE runs
                // over an empty set.
                if (message.FilesLoaded == message.Files.Length)
                    DeleteMessageFiles(dbCaller, message.DbId, message.IsInbox);

                commandStr = "UPDATE " + tabName + " SET " + 
                               " guid = @guid, correlation_msg_id = @correlationMessageId, correlation_msg_guid = @correlationMessageGuid, " + 
                               "tr_node_id = @trNodeId, date_msg = @dateMsg, subj = @subj, body = @body, reg_number = @regNumber, task_name = @taskName, " + 
                               "source = @source, tr_rule_id = @trRuleId WHERE id = @id";
            }

            // The correlated message is looked up in the opposite table (inbox for an outgoing
            // message and the reverse). The result is null when it isn't stored yet, and then
            // correlation_msg_id is written as NULL.
            var messageCorrelationId = GetMessageCorrelationId(dbCaller, message);
            using (NpgsqlCommand query = dbCaller.Command(commandStr))
            {
                query.Parameters.AddWithValue("guid", message.Id);
                query.Parameters.AddWithValue("correlationMessageId", (object)messageCorrelationId ?? DBNull.Value);
                query.Parameters.AddWithValue("correlationMessageGuid", (object)message.CorrelationId ?? DBNull.Value);
                query.Parameters.AddWithValue("trNodeId", DbCaller.GetNode());
                query.Parameters.AddWithValue("dateMsg", message.CreationDate);
                query.Parameters.AddWithValue("subj", message.Title);
                query.Parameters.AddWithValue("body", (object)message.Text ?? DBNull.Value);
                query.Parameters.AddWithValue("regNumber", (object)message.RegNumber ?? DBNull.Value);
                query.Parameters.AddWithValue("taskName", message.TaskName);
                query.Parameters.AddWithValue("source", message.Serialize());
                query.Parameters.AddWithValue("trRuleId", Utils.GetNullIfZero(message.RuleId));
                query.Parameters.AddWithValue("id", message.DbId);
                query.ExecuteNonQuery();
            }

            // Files are written only when at least one was loaded. Inside SaveMessageFiles, only
            // files with HasData get a row.
            if (message.FilesLoaded > 0)
                SaveMessageFiles(dbCaller, message);

            // local_guid and receipts exist only for outgoing messages. They are written after the
            // main row, so for a new message the row with message.DbId already exists.
            if (!message.IsInbox)
            {
                commandStr = "UPDATE " + tabName + " SET local_guid = @local_guid WHERE id = @id";
                using (NpgsqlCommand query = dbCaller.Command(commandStr))
                {
                    query.Parameters.AddWithValue("local_guid", (object)message.LocalGuid ?? DBNull.Value);
                    query.Parameters.AddWithValue("id", message.DbId);
                    query.ExecuteNonQuery();
                }

                // Runs inside the transaction opened above. SaveMessageReceipt opens none of its
                // own, so the receipts commit or roll back together with the message.
                SaveMessageReceipt(dbCaller, message, message.IsNew);
            }

            // When a request produced this message, the request row gets a reference to the
            // message by id and guid.
            if (message.RequestId != null)
            {
                commandStr = "UPDATE tr_requests SET tr_msg_id = @msgId, tr_msg_guid = @msgGuid WHERE id = @id";
                using (NpgsqlCommand query = dbCaller.Command(commandStr))
                {
                    query.Parameters.AddWithValue("msgId", message.DbId);
                    query.Parameters.AddWithValue("msgGuid", message.Id);
                    query.Parameters.AddWithValue("id", message.RequestId);
                    query.ExecuteNonQuery();
                }
            }

            if (!string.IsNullOrWhiteSpace(message.Id))
            {
                // Back-link: rows in the opposite table that name this message's guid as their
                // correlation get this message's id. Whichever message of a pair is saved second,
                // both end up linked.
                commandStr = "UPDATE " + GetMsgTabName(!message.IsInbox) + " SET correlation_msg_id = @id WHERE correlation_msg_guid = @guid";

                using (NpgsqlCommand query = dbCaller.Command(commandStr))
                {
                    query.Parameters.AddWithValue("id", message.DbId);
                    query.Parameters.AddWithValue("guid", message.Id);
                    query.ExecuteNonQuery();
                }
            }

            if (message.RuleId != null)
            {
                // RuleId is a nullable number, so the formatted text holds only digits.
                commandStr = string.Format("UPDATE tr_rules SET last_act_time = now() WHERE id = {0}", message.RuleId);

                 using (NpgsqlCommand query = dbCaller.Command(commandStr))
                {
                    query.ExecuteNonQuery();
                }
            }
            // One commit covers the main row, files, receipts, request link, back-link and rule
            // time.
            dbCaller.CommitTransaction("");
        }

        /// <summary>
        /// Определить id сообщения по его guid
        /// (проверка наличия в базе данных)
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="message">сообщение с guid_correlation_id</param>
        /// <returns>id сообщения в противоположной таблице БД или null если не найдено</returns>
        static int? GetMessageCorrelationId(DbCaller dbCaller, Message message)
        {
            // With no correlation guid, there is nothing to look up.
            if (string.IsNullOrEmpty(message.CorrelationId))
                return null;

            int messageId = GetMessageId(dbCaller, message.CorrelationId, !message.IsInbox);
            // GetMessageId uses -1 for "not found". It is turned into null here so the column is
            // stored as NULL.
            return (messageId != -1) ? (int?)messageId : null;
        }
        #endregion

        #region Tr Requests

        /// <summary>
        /// Изменить статус запроса в базе данных
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="requestId">id запроса</param>
        /// <param name="newState">новое состояние запроса</param>
        /// <param name="errorDesc">описание ошибки</param>
        static void SetRequestState(DbCaller dbCaller, long requestId, RequestState newState, string errorDesc = null)
        {
            const string updateQuery = "UPDATE tr_requests SET " + 
                                         " state = @newState, error_desc = @errorDesc, date_upd = now()" +
                                        " WHERE id = @id";
            using (NpgsqlCommand query = dbCaller.Command(updateQuery))
            {
                query.Parameters.AddWithValue("newState", (int)newState);
                // error_desc is overwritten on every state change, so it is cleared when no
                // description is given.
                query.Parameters.AddWithValue("errorDesc", (object)errorDesc ?? DBNull.Value);
                query.Parameters.AddWithValue("id", requestId);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Изменить состояние запроса в базе данных
        /// </summary>
        /// <param name="dbCaller">подключение к БД</param>
        /// <param name="request">запрос</param>
        /// <param name="newState">новое состояние запроса</param>
        /// <returns>true если удалось переход между состояниями</returns>
        static bool UpdateRequestState(DbCaller dbCaller, Request request, RequestState newState)
        {
            // Compare-and-set: the row changes only if its state still equals request.State. Two
            // workers racing for the same request can therefore never both move it.
            const string updateQuery = "UPDATE tr_requests SET " + 
                                         " state = @newState, date_upd = now()" + 
                                        " WHERE id = @id AND state = @state";
            int rowCount;
            using (NpgsqlCommand query = dbCaller.Command(updateQuery))
            {
                query.Parameters.AddWithValue("newState", (int)newState);
                query.Parameters.AddWithValue("state", (int)request.State);
                query.Parameters.AddWithValue("id", request.DbId);
                rowCount = query.ExecuteNonQuery();
            }
            // True only when exactly one row changed. Example: request.State is Pending but the
            // row is already Running, so 0 rows change and the result is false.
            return rowCount == 1;
        }

        /// <summary>
        /// Сохранить запрос в базу данных
        /// </summary>
        /// <param name="dbCaller">подключение к БД</param>
        /// <param name="request">запрос для сохранения</param>
        /// <returns>id сохраненного запроса</returns>
        static long SaveRequest(DbCaller dbCaller, Request request)
        {
            string commandStr;
            // If the caller already opened a transaction (for example SavePortalConfig), the
            // request joins it and the commit is left to the caller. Otherwise this method opens
            // and commits its own.
            var useTransaction = dbCaller.InTransaction();
            if (!useTransaction)
                dbCaller.BeginTransaction("");

            if (!request.IsNew)
            {
                commandStr = "UPDATE tr_requests " + 
                                "SET  tr_node_id = @trNodeId, tr_type = @trType, state = @state, date_upd = now(), error_desc = @errorDesc, t_params = @tParams " +
                              "WHERE id = @id";
            }
            else
            {
                // The id comes from the sequence first, so the event below can refer to the new
                // request.
                request.DbId = GetNextVal(dbCaller, "tr_requests_id_seq");
                commandStr = "INSERT INTO tr_requests (tr_node_id, tr_type, state, date_create, date_upd, error_desc, t_params, id) " + 
                             "VALUES (@trNodeId, @trType, @state, now(), now(), @errorDesc, @tParams, @id)";
            }

            using (NpgsqlCommand query = dbCaller.Command(commandStr))
            {
                query.Parameters.AddWithValue("trNodeId", request.NodeId);
                query.Parameters.AddWithValue("trType", (int)request.Type);
                query.Parameters.AddWithValue("state", (int)request.State);
                query.Parameters.AddWithValue("errorDesc", (object)request.ErrorDesc ?? DBNull.Value);
                query.Parameters.AddWithValue("tParams", (object)request.GetTrParamsStr() ?? DBNull.Value);
                query.Parameters.AddWithValue("id", request.DbId);
                query.ExecuteNonQuery();
            }

            // сохранить событие о задании
            SaveEvent(dbCaller, $"Задание {request.GetStateStr()}: {request}", EventType.Info, request.GetMsgGuid(), null, request.DbId, request.NodeId);

            if (!useTransaction)
                dbCaller.CommitTransaction("");

            return request.DbId;
        }

        /// <summary>
        /// Взять все задания в определенном статусе из БД
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="state">состояние задания</param>
        /// <returns>список найденных заданий в состоянии state</returns>
        static List<Request> GetRequests(DbCaller dbCaller, RequestState state)
        {
            // Every poll for requests also marks this node as alive in tr_nodes.live_ts.
            SaveLiveTs(dbCaller, DbCaller.GetNode());

            List<Request> tasks = new List<Request>();
            // Only requests of the current node are returned.
            var query = new StringBuilder("SELECT id, tr_node_id, tr_type, state, t_params FROM tr_requests WHERE tr_node_id = @nodeId"); 

            // RequestState.Any drops the state condition. The state is appended as the integer
            // value of the enum.
            if (state != RequestState.Any)
                query.Append(" AND state=" + (int)state);

            using (NpgsqlCommand cmd = dbCaller.Command(query.ToString()))
            {
                cmd.Parameters.AddWithValue("nodeId", DbCaller.GetNode());
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Request task = new Request
                        {
                            DbId = reader.GetInt32(0),  
                            NodeId = GetStringSafe(reader, 1),
                            Type = (RequestType)reader.GetInt16(2),
                            State = (RequestState)reader.GetInt16(3)
                        };
                        task.SetParam(GetStringSafe(reader, 4));
                        tasks.Add(task);
                    }
                }
            }
            return tasks;
        }

        #endregion

        #region OtherSql

        /// <summary>
        /// Upgrade ver.1 trf_rules to input/output wit FilterParam & ActionParam
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <returns>Number of upgrade rules</returns>
        static int UpgradeMsgRules(DbCaller dbCaller)
        {
            // Rules are collected first and updated only after the reader is closed. Npgsql allows
            // only one open reader per connection.
            List<MessageRule> list = new List<MessageRule>();
            string sql = "SELECT tr_rules.id, tr_rules.filter_param, tr_rules.action_param, tr_filters.param, tr_rules.action " + 
                         " FROM tr_rules LEFT JOIN tr_filters ON tr_rules.tr_filter_id = tr_filters.id WHERE tr_rules.tr_node_id = @nodeId";
            using (NpgsqlCommand query = dbCaller.Command(sql))
            {
                query.Parameters.AddWithValue("nodeId", DbCaller.GetNode());
                using (var reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var updated = false;
                        var item = new MessageRule
                        {
                            DbId = reader.GetInt32(0),
                            Filters = XmlSerializible<MsgFiltersList>.Deserialize(GetStringSafe(reader, 1)),
                            Actions = XmlSerializible<MsgActionsList>.Deserialize(GetStringSafe(reader, 2))
                        };
                        // A rule whose filter_param does not deserialize is given a single
                        // Taskname filter built from the joined tr_filters.param value.
                        if (item.Filters == null)
                        {
                            item.Filters = new MsgFiltersList();
                            item.Filters.List.Add(new MsgFilter(FilterKey.Taskname, GetStringSafe(reader, 3)));
                            updated = true;
                        }
                        if (item.Actions == null)
                        {
                            item.Actions = new MsgActionsList();
                            // The action is rebuilt from the old integer action column, with
                            // action_param used as its value.
                            item.Actions.List.Add(new MsgAction((ActionKey)(reader.GetInt16(4)), GetStringSafe(reader, 2)));
                            updated = true;
                        }
                        // Only rules that needed a filter or action rebuilt are rewritten. Rules
                        // already in the new format stay untouched.
                        if (updated)
                            list.Add(item);
                    }
                }
            }

            // Nothing to rewrite; returns 0.
            if (list.Count < 1)
                return list.Count;

            sql = "UPDATE tr_rules SET filter_param = @filter_param, action_param = @action_param WHERE id = @id";
            foreach (var item in list)
            {
                using (NpgsqlCommand query = dbCaller.Command(sql))
                {
                    query.Parameters.AddWithValue("filter_param", item.Filters.Serialize());
                    query.Parameters.AddWithValue("action_param", item.Actions.Serialize());
                    query.Parameters.AddWithValue("id", item.DbId);
                    query.ExecuteNonQuery();
                }
            }

            // Returns the number of rules that were rewritten, not the number that were read.
            return list.Count;
        }

        /// <summary>
        /// Взять список правил для сообщений
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="active">активны / неактивны / все</param>
        /// <returns>список правил для сообщений</returns>
        static List<MessageRule> GetMsgRules(DbCaller dbCaller, bool? active)
        {
            List<MessageRule> list = new List<MessageRule>();

            var sql = new StringBuilder();
            sql.Append("SELECT id, io_type, name, filter_param, action_param, pr, rc_shared, active " + 
                       "FROM tr_rules WHERE tr_node_id = @nodeId");
            // With active unset, both active and inactive rules are returned.
            if (active.HasValue)
                sql.Append(" AND active = @active");
            // Rules come back sorted by priority column pr.
            sql.Append(" ORDER BY pr");

            using (NpgsqlCommand query = dbCaller.Command(sql.ToString()))
            {
                query.Parameters.AddWithValue("nodeId", DbCaller.GetNode());
                if (active.HasValue)
                    query.Parameters.AddWithValue("active", active);

                using (var reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(new MessageRule
                        {
                            DbId = reader.GetInt32(0),
                            IoType = (RuleIoType)reader.GetInt16(1),
                            Name = GetStringSafe(reader, 2),
                            Filters = XmlSerializible<MsgFiltersList>.Deserialize(GetStringSafe(reader, 3)),
                            Actions = XmlSerializible<MsgActionsList>.Deserialize(GetStringSafe(reader, 4)),
                            Priority = reader.GetInt16(5),
                            RcShared = reader.GetBoolean(6),
                            IsActive = reader.GetBoolean(7)
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Сохранить правило в базе данных
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="messageRule">правило для сохранения</param>
        static void SaveMsgRule(DbCaller dbCaller, MessageRule messageRule)
        {
            string sql;
            if (messageRule.IsNew)
            {
                messageRule.DbId = GetNextVal(dbCaller, "tr_rules_id_seq");

                sql = "INSERT INTO tr_rules (tr_node_id, name, io_type, filter_param, action_param, pr, rc_shared, active, id) " +
                                    "VALUES (@tr_node_id, @name, @io_type, @filter_param, @action_param, @pr, @rc_shared, @active, @id)";
            }
            else
            {
                sql = "UPDATE tr_rules " + 
                             "SET  tr_node_id = @tr_node_id, name = @name, io_type = @io_type, " + 
                             "filter_param = @filter_param, action_param = @action_param, " + 
                             "pr = @pr, rc_shared = @rc_shared, active = @active " + 
                           "WHERE id = @id";
            }
            using (NpgsqlCommand query = dbCaller.Command(sql))
            {
                // A saved rule is always assigned to the current node, even on update.
                query.Parameters.AddWithValue("tr_node_id", DbCaller.GetNode());
                query.Parameters.AddWithValue("name", messageRule.Name);
                query.Parameters.AddWithValue("io_type", (int)messageRule.IoType);
                query.Parameters.AddWithValue("filter_param", messageRule.Filters.Serialize());
                query.Parameters.AddWithValue("action_param", messageRule.Actions.Serialize());
                query.Parameters.AddWithValue("pr", messageRule.Priority);
                query.Parameters.AddWithValue("rc_shared", messageRule.RcShared);
                query.Parameters.AddWithValue("active", messageRule.IsActive);
                query.Parameters.AddWithValue("id", messageRule.DbId);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Удалить правило из базы данных
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="messageRule">правило для удаления</param>
        static void DeleteMsgRule(DbCaller dbCaller, MessageRule messageRule)
        {
            string sql = "DELETE FROM tr_rules WHERE id = @Id";
            using (NpgsqlCommand query = dbCaller.Command(sql))
            {
                query.Parameters.AddWithValue("Id", messageRule.DbId);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Сохранить фильтр проверки сообщений в базе данных
        /// </summary>
        /// <param name="dbCaller">подключение к БД</param>
        /// <param name="filter">Фильтр для сохранения</param>
        static void SaveCheckupFilter(DbCaller dbCaller, CheckupFilter filter)
        {
            string sql = "INSERT INTO tr_checkup (tr_node_id, filter, active, name) VALUES (@trNodeId, @sqlFilter, @active, @name)";
            using (NpgsqlCommand query = dbCaller.Command(sql))
            {
                query.Parameters.AddWithValue("trNodeId", DbCaller.GetNode());
                query.Parameters.AddWithValue("sqlFilter", filter.Serialize());
                query.Parameters.AddWithValue("active", filter.IsActive);
                query.Parameters.AddWithValue("name", (object)filter.Name ?? DBNull.Value);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Взять список фильтров для проверки сообщений
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <returns>список найденных фильтров</returns>
        static List<CheckupFilter> GetCheckupFilters(DbCaller dbCaller)
        {
            var filters = new List<CheckupFilter>();
            var badFilterMsgs = new List<string>();
            // Only active filters of the current node are read.
            using (NpgsqlCommand query = dbCaller.Command("SELECT id, filter, active FROM tr_checkup WHERE active = true AND tr_node_id = @nodeId"))
            {
                query.Parameters.AddWithValue("nodeId", DbCaller.GetNode());
                using (var reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var filterStr = GetStringSafe(reader, 1);
                        var filter = XmlSerializible<CheckupFilter>.Deserialize(filterStr);
                        RctResult res = null;
                        // res stays null when the filter text does not deserialize at all. It is
                        // then shown empty in the message.
                        if (filter == null || !filter.IsValid(out res))
                        {
                            var msg = $"Неверный формат фильтра запроса сообщений [id={reader.GetInt32(0)}], " + 
                                      $"фильтр: '{filterStr}', ({res})";
                            RctLogger.Error(false, msg);
                            // Invalid filters are skipped, and each one is both logged and stored
                            // as an Error event (after the reader is closed) so it is seen.
                            badFilterMsgs.Add(msg);
                        }
                        else
                        {
                            filter.Id = reader.GetInt32(0);
                            filter.IsActive = reader.GetBoolean(2);
                            filters.Add(filter);
                        }
                    }
                }
            }
            badFilterMsgs.ForEach(msg => SaveEvent(dbCaller, msg, EventType.Error, null, null, null));
            return filters;
        }
        #endregion

        #region TrNodes
        /// <summary>
        /// Прочитать настройки подключения клиента
        /// </summary>
        static PortalConfig ReadPortalConfig(DbCaller dbCaller, string nodeId)
        {
            List<PortalConfig> list = GetNodesList(dbCaller, nodeId);
            // Returns null for no match, and also for more than one match.
            return (list.Count == 1) ? list[0] : (PortalConfig)null;
        }

        /// <summary>
        /// Прочитать список настроек подключения клиента
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        static List<PortalConfig> GetNodesList(DbCaller dbCaller, string nodeId = null)
        {
            var list = new List<PortalConfig>();
            var sql = "SELECT node_val, receive_active, send_active, last_recv_time, id FROM tr_nodes" + 
                      (nodeId != null ? " WHERE id=@nodeId" : string.Empty);
            using (NpgsqlCommand query = dbCaller.Command(sql))
            {
                // The parameter is added even when no WHERE clause uses it.
                query.Parameters.AddWithValue("nodeId", (object)nodeId ?? DBNull.Value);
                using (var reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Rows whose node_val does not deserialize are skipped without an error.
                        var cfg = XmlSerializible<PortalConfig>.Deserialize(GetStringSafe(reader, 0));
                        if (cfg == null)
                            continue;
                        cfg.NodeId = reader.GetString(4);
                        cfg.ReceiveActive = reader.GetBoolean(1);
                        cfg.SendActive = reader.GetBoolean(2);
                        // A node that never received anything gets
                        // PortalConfig.DefaultLastRecvTime instead of null.
                        cfg.LastRecvTime = GetDateTimeSafe(reader, 3) ?? PortalConfig.DefaultLastRecvTime;
                        list.Add(cfg);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Удалить настройки портала из базы данных
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        static void DeletePortalConfig(DbCaller dbCaller, string nodeId)
        {
            string query = "DELETE FROM tr_nodes WHERE id = @NodeId";
            using (NpgsqlCommand cmd = dbCaller.Command(query))
            {
                cmd.Parameters.AddWithValue("NodeId", nodeId);
                cmd.ExecuteNonQuery();
            }
        }
        #endregion


        #region LocalSettings
        /// <summary>
        /// Прочитать значение одного параметра из базы данных
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="paramName">имя параметра</param>
        /// <returns>значение параметра</returns>
        static string GetParameter(DbCaller dbCaller, string paramName)
        {
            using (NpgsqlCommand query = dbCaller.Command("SELECT param_value FROM tr_params WHERE param_key=@paramName"))
            {
                query.Parameters.AddWithValue("paramName", paramName);
                using (var reader = query.ExecuteReader())
                {
                    if (reader.Read())
                        return GetStringSafe(reader, 0);
                }
            }
            // null means the parameter row is absent. A row holding NULL gives an empty string.
            return null;
        }

        /// <summary>
        /// Сохранить один параметр в базу данных
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="pName">имя параметра</param>
        /// <param name="pValue">значение параметра</param>
        static void SaveParameter(DbCaller dbCaller, string pName, string pValue)
        {
            // Upsert on param_key, so saving an existing parameter overwrites its value.
            const string insertQuery = "INSERT INTO tr_params (param_key, param_value) VALUES (@pName, @pValue) ON CONFLICT (param_key) DO UPDATE SET param_value = @pValue";
            using (NpgsqlCommand query = dbCaller.Command(insertQuery))
            {
                query.Parameters.AddWithValue("pName", pName);
                query.Parameters.AddWithValue("pValue", pValue);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Сохранить в базу данных время последней обработки сообщения в этом узле.
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="portalConfig">конфигурация портала</param>
        static void SaveLastRecvTime(DbCaller dbCaller, PortalConfig portalConfig)
        {
            const string insertQuery = "UPDATE tr_nodes SET last_recv_time = @LastRecvTime WHERE id = @NodeId";
            using (NpgsqlCommand query = dbCaller.Command(insertQuery))
            {
                query.Parameters.AddWithValue("LastRecvTime", portalConfig.LastRecvTime);
                query.Parameters.AddWithValue("NodeId", portalConfig.NodeId);
                query.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Сохранить в базу данных время обработки задачи
        /// </summary>
        /// <param name="dbCaller">Подключение к базе данных</param>
        /// <param name="nodeId">код портала</param>
        static void SaveLiveTs(DbCaller dbCaller, string nodeId)
        {
            const string insertQuery = "UPDATE tr_nodes SET live_ts = now() WHERE id = @NodeId";
            using (NpgsqlCommand query = dbCaller.Command(insertQuery))
            {
                query.Parameters.AddWithValue("NodeId", nodeId);
                query.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Сохранить настройки подключения в базу данных
        /// </summary>
        /// <param name="dbCaller">подключение к базе данных</param>
        /// <param name="portalConfig">конфигурация портала</param>
        static void SavePortalConfig(DbCaller dbCaller, PortalConfig portalConfig)
        {
            // The config row and the queued request commit together.
            dbCaller.BeginTransaction("");

            // проверить наличие записи о текущем узле
            string query;
            // The choice between insert and update depends on whether exactly one config for the
            // node exists at this moment.
            if (ReadPortalConfig(dbCaller, portalConfig.NodeId) == null)
            {
                query = "INSERT INTO tr_nodes (id, node_val, receive_active, send_active) VALUES (@nodeId, @nodeVal, @ReceiveActive, @SendActive)";
            }
            else
            {
                query = "UPDATE tr_nodes SET node_val = @nodeVal, receive_active = @ReceiveActive, send_active = @SendActive WHERE id = @NodeId";
            }

            using (NpgsqlCommand trans = dbCaller.Command(query))
            {
                trans.Parameters.AddWithValue("nodeVal", portalConfig.Serialize());
                trans.Parameters.AddWithValue("ReceiveActive", portalConfig.ReceiveActive);
                trans.Parameters.AddWithValue("SendActive", portalConfig.SendActive);
                trans.Parameters.AddWithValue("NodeId", portalConfig.NodeId);
                trans.ExecuteNonQuery();
            }

            // сохранить запрос на обновление конфигурации в этом узле
            SaveRequest(dbCaller, new Request() { State = RequestState.Pending, Type = RequestType.UpdatePortalConfig, NodeId = portalConfig.NodeId });

            dbCaller.CommitTransaction("");
        }

        #endregion


    }
}
