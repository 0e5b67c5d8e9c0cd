using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Security.Policy;

namespace RcTranCore
{
    #region SqlFilter
    /// <summary>
    /// Base for SQL conditions. ToString emits WHERE, then ORDER BY, then LIMIT/OFFSET, the order
    /// PostgreSQL requires, and the result starts with a space so it can follow a table name
    /// directly.
    /// </summary>
    public abstract class SqlFilter
    {
        /// <summary>
        /// Основной SQL фильтрации.
        /// Обрабатывается в наследнике.
        /// Сформированная строка добавляется в запрос.
        /// </summary>
        protected abstract string BaseSql();

        public SqlFilterInterval SqlInterval = null;

        /// <summary>
        /// Условие итогового запроса
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            string sql = BaseSql();
            // An empty or null condition produces no WHERE, so a filter with nothing set selects
            // all rows.
            if (!string.IsNullOrEmpty(sql))
                sb.Append($" WHERE {sql}");
            sb.Append(GetOrdersSql());
            if (SqlInterval != null)
                sb.Append(SqlInterval);
            return sb.ToString();
        }

        /// <summary>
        /// Экранирование строкового значения для вставки в SQL
        /// </summary>
        protected static string EscapeSql(string value)
        {
            // Doubles single quotes for use inside a quoted SQL literal, so O'Neil gives O''Neil.
            // Null is returned as null.
            return value?.Replace("'", "''");
        }

        private List<SqlOrder> orders = null;

        public void AddOrder(string colName, SqlOrderType orderType)
        {
            if (orders == null)
                orders = new List<SqlOrder>();
            orders.Add(new SqlOrder(colName, orderType));
        }

        private string GetOrdersSql()
        {
            if (orders == null || orders.Count == 0)
                return $"";
            StringBuilder ordersSql = new StringBuilder(" ORDER BY ");
            foreach (var order in orders)
            {
                ordersSql.Append(order);
                ordersSql.Append(",");
            }
            // Removes the trailing comma. The orders (a, Asc) and (b, Desc) give " ORDER BY a
            // ASC,b DESC".
            ordersSql.Remove(ordersSql.Length - 1, 1);
            return ordersSql.ToString();
        }
    }

    /// <summary>
    /// (20, 10) gives " LIMIT 10 OFFSET 20". The single-argument constructor leaves iFrom at 0 and
    /// so emits "OFFSET 0". After Clear, iFrom is -1 and only LIMIT is emitted.
    /// </summary>
    public class SqlFilterInterval
    {
        int iFrom = 0;
        readonly int iLimit;

        /// <summary>
        /// Обнулить параметры интервала
        /// </summary>
        public void Clear()
        {
            iFrom = -1;
        }

        /// <summary>
        /// Создает условие интервала SQL запроса.
        /// </summary>
        /// <param name="from">С которого элемента</param>
        /// <param name="limit">Сколько элементов</param>
        public SqlFilterInterval(int from, int limit)
        {
            iFrom = from;
            this.iLimit = limit;
        }

        /// <summary>
        /// Создает условие интервала SQL запроса.
        /// </summary>
        /// <param name="limit">Максимальное количество записей</param>
        public SqlFilterInterval(int limit)
        {
            this.iLimit = limit;
        }

        /// <summary>
        /// Возвращает строку SQL запроса с параметрами интервала
        /// </summary>
        public override string ToString()
        {
            // LIMIT is always emitted, with whatever value iLimit holds.
            StringBuilder sql = new StringBuilder(" LIMIT " + iLimit);
            if (iFrom >= 0)
                sql.Append(" OFFSET " + iFrom);
            return sql.ToString();
        }
    }

    public class SqlOrder
    {
        private readonly SqlOrderType orderType;
        private readonly string colName;

        /// <summary>
        /// Порядок сортировки.
        /// </summary>
        /// <param name="colName">Колонка, по которой нужно сортировать.</param>
        /// <param name="orderType">Тип порядка сортировки.</param>
        public SqlOrder(string colName, SqlOrderType orderType = SqlOrderType.Asc)
        {
            this.orderType = orderType;
            this.colName = colName;
        }

        public override string ToString()
        {
            return colName + " " + GetOrderTypeStr;
        }

        /// <summary>
        /// Возвращает строковое представление SqlOrderType.
        /// </summary>
        private string GetOrderTypeStr
        {
            // Any value other than Desc is rendered as ASC.
            get => SqlOrderType.Desc.Equals(orderType) ? "DESC" : "ASC";
        }
    }
    #endregion

    /// <summary>
    /// Статический класс для получения строковых представлений RcTranEvents.EventType
    /// </summary>
    public class EventTypeView
    {
        public readonly EventType Type;
        public EventTypeView(EventType type)
        {
            Type = type;
        }

        /// <summary>
        /// Возвращает строковое представление типа
        /// </summary>
        public static string GetEventTypeName(EventType eventType)
        {
            switch (eventType)
            {
                case EventType.All:
                    return "Любое";
                case EventType.Info:
                    return "Инфо";
                case EventType.Error:
                    return "Ошибка";
                case EventType.Warning:
                    return "Предупреждение";
                case EventType.Debug:
                    return "Отладка";
                default:
                    throw new ArgumentOutOfRangeException(nameof(eventType), eventType, null);
            }
        }

        /// <summary>
        /// Возвращает строковое представление типа с идентификатором множественного числа для фильтра
        /// </summary>
        public static string GetEventTypeNameForFilter(EventType eventType)
        {
            switch (eventType)
            {
                case EventType.All:
                    return "Все";
                case EventType.Info:
                    return "Инфо";
                case EventType.Error:
                    return "Ошибки";
                case EventType.Warning:
                    return "Предупреждения";
                case EventType.Debug:
                    return "Отладка";
                default:
                    throw new ArgumentOutOfRangeException(nameof(eventType), eventType, null);
            }
        }

        public override string ToString()
        {
            // Uses the plural filter labels, so lists of these objects show filter names.
            return GetEventTypeNameForFilter(Type);
        }
    }

    public class RcTranEvent
    {
        public long Id;
        public EventType Type { get; set; }
        /// <summary>
        /// Derived from Type and read-only, so it is kept out of XML. It throws for values that are
        /// not in the switch.
        /// </summary>
        [XmlIgnore]
        public string TypeStr { get => EventTypeView.GetEventTypeName(Type); }

        public DateTime Date { get; set; }
        public string NodeId { get; set; }
        public string Info { get; set; }
        public long? RuleId;
        public string RuleName;
        public string MessageGuid { get; set; }
        public long? RequestId;
        public string RequestInfo;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="type">Тип события</param>
        /// <param name="date">Дата и время возникновения</param>
        /// <param name="info">Описание</param>
        public RcTranEvent(EventType type, DateTime date, string info)
        {
            // The typed constructor sets Id to -1. The parameterless one, which XmlSerializer
            // needs, leaves it at 0.
            Id = -1;
            Type = type;
            Date = date;
            Info = info;
        }

        /// <summary>
        /// Пустой конструктор
        /// </summary>
        public RcTranEvent() { }

    }

    public class EventsSqlFilter : SqlFilter
    {
        /// <summary>
        /// SQL фильтр для событий.
        /// </summary>
        protected override string BaseSql()
        {
            StringBuilder filter = new StringBuilder();

            // All adds no category condition. Any other value is compared by its integer value.
            if (EventType.All != EventTypeFilter)
                filter.Append($" category = {((int)EventTypeFilter)}");
            if (!string.IsNullOrWhiteSpace(InfoFilter))
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                // EscapeSql only doubles quotes, so '%' and '_' typed into InfoFilter still act as
                // ILIKE wildcards.
                filter.Append($" evt_msg ILIKE '%{EscapeSql(InfoFilter)}%'");
            }
            if (!string.IsNullOrWhiteSpace(NodeId))
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                filter.Append($" tr_node_id = '{EscapeSql(NodeId)}'");
            }
            if (DateFrom.HasValue)
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                filter.Append($" evt_time >= '{RcTranCore.Utils.Date2SqlStr(DateFrom)}'");
            }
            if (DateTo.HasValue)
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                // With a DateTo at midnight, adding a day and comparing with '<' takes in the
                // whole last day. A DateTo of the 10th gives evt_time < the 11th at 00:00.
                filter.Append($" evt_time < '{RcTranCore.Utils.Date2SqlStr(DateTo?.AddDays(1))}'");
            }
            return filter.ToString();
        }

        public EventType EventTypeFilter = EventType.All;
        public string InfoFilter = null;
        public string NodeId = null;
        public DateTime? DateFrom = null;
        public DateTime? DateTo = null;
    }

    /// <summary>
    /// Утилиты для работы с файлами
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Запись данных в файл.
        /// </summary>
        public static void WriteFile(string path, string data)
        {
            // The file is deleted first and then opened with FileMode.Create. Encoding.UTF8 makes
            // StreamWriter write a byte order mark at the start.
            if (File.Exists(path))
                File.Delete(path);
            using (StreamWriter sw = new StreamWriter(File.Open(path, FileMode.Create), Encoding.UTF8))
            {
                sw.Write(data);
                sw.Close();
            }
        }

        public static void WriteObjectFileXml(string path, object obj, Type objType)
        {
            var xs = new XmlSerializer(objType);
            if (File.Exists(path))
                File.Delete(path);
            // File.OpenWrite does not truncate an existing file, so the delete above is what keeps
            // a shorter XML from leaving old trailing bytes after the new content.
            using (FileStream fs = File.OpenWrite(path))
            {
                using (XmlTextWriter writer = new XmlTextWriter(fs, Encoding.UTF8))
                {
                    writer.Formatting = System.Xml.Formatting.Indented;
                    writer.Indentation = 4;
                    xs.Serialize(writer, obj);
                }
            }
        }

        /// <summary>
        /// Проверка файла. Если размер фактического файла отличается от заявленного,
        /// файл будет удален (если deleteBad == true)
        /// Если файл будет удален или файл не существует, будет возвращено false, иначе - true
        /// </summary>
        public static bool CheckFileSame(Files file, bool deleteBad)
        {
            if (!File.Exists(file.NameFull))
                return false;
            FileInfo localFi = new FileInfo(file.NameFull);
            // Only the size is compared, not the content. A size mismatch returns false even when
            // deleteBad is false and the file is kept.
            if (localFi.Length == file.Size)
                return true;
            if (deleteBad)
            {
                RctLogger.Debug($"Удаляем поврежденный файл '{file.NameFull}'");
                File.Delete(file.NameFull);
            }
            return false;
        }

        public static void CheckDir(string dir)
        {
            if (!Directory.Exists(dir))
                throw new Exception($"Папка '{dir}' не найдена");
        }

        public static string CreateMessageFolder(string destPath, string messageId, bool clearOld)
        {
            string unloadPath = Path.Combine(destPath, messageId);
            if (Directory.Exists(unloadPath))
            {
                // With clearOld false, an existing folder is reused together with its contents.
                // With true, it is removed recursively and recreated empty.
                if (!clearOld)
                    return unloadPath;
                RctLogger.Debug($"Очистка папки '{unloadPath}'");
                Directory.Delete(unloadPath, true);
            }
            Directory.CreateDirectory(unloadPath);
            return unloadPath;
        }

        public static bool MoveFileToFolder(string filePath, string folderPath, string fileSuffix, out string moveFilePath)
        {
            moveFilePath = null;
            FileInfo fi = new FileInfo(filePath);
            if (!fi.Exists)
                return false;
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            // The suffix goes after the full name, so "a.xml" with suffix "bad" becomes
            // "a.xml.bad". File.Move throws if that target already exists.
            var moveFileName = string.IsNullOrEmpty(fileSuffix) ? fi.Name : fi.Name + "." + fileSuffix;
            moveFilePath = Path.Combine(folderPath, moveFileName);
            RctLogger.Debug($"Перенос файла '{filePath}' в '{moveFilePath}'");
            File.Move(filePath, moveFilePath);
            return true;
        }

        public static void CopyMessageFiles(Message message, string unloadPaths, string workerName)
        {
            foreach (string unloadPath in MessageRule.GetUnloadPaths(message, unloadPaths))
            {
                RctLogger.Info($"{workerName} Копирование файлов сообщения '{message.TaskIdStr}' в '{unloadPath}'");
                try
                {
                    // проверка и создание папки для выгрузки сообщения
                    if (!Directory.Exists(unloadPath))
                        Directory.CreateDirectory(unloadPath);
                    // сохранение XML объекта Message
                    WriteObjectFileXml(Path.Combine(unloadPath, Path.GetFileName($"message_{message.Id}.xml")), message, typeof(Message));
                    // копирование файлов сообщения
                    foreach (Files file in message.Files)
                    {
                        // Path.GetFileName drops any folders in file.Name, so copies land directly
                        // in unloadPath, and an existing file with the same name is overwritten.
                        string filePath = Path.Combine(unloadPath, Path.GetFileName(file.Name));
                        File.Copy(file.NameFull, filePath, true);
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and rethrown, so unload paths after the failing one are
                    // not processed.
                    RctLogger.Error(false, $"{workerName} Ошибка копирования файлов сообщения '{message.TaskIdStr}' в '{unloadPath}':\n{e.Message}");
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Класс для получения строковых представлений из RcTranCore.IoType
    /// </summary>
    public class IoTypeView
    {
        public readonly IoType Type;
        public IoTypeView(IoType ioType)
        {
            Type = ioType;
        }

        public override string ToString()
        {
            return IoTypeUtil.GetIoTypeNameForFilter(Type);
        }
    }

    /// <summary>
    /// Статический класс для работы сообщениями.
    /// </summary>
    public static class IoTypeUtil
    {
        /// <summary>
        /// Доступные значения для RcTranCore.IoType:
        /// 0 - входящие
        /// 1 - исходящие
        /// 2 - все
        /// </summary>
        public const string ValidValues = "0 - входящие, 1 - исходящие, 2 - все";

        /// <summary>
        /// Проверяет целочисленное значение в соответствии с классом IoType
        /// Все значения класса - это ValidValues
        /// </summary>
        public static bool IsValid(int ioType)
        {
            // The range 0..2 matches ValidValues.
            return ioType >= 0 && ioType <= 2;
        }

        /// <summary>
        /// Возвращает тип сообщения или null для любого типа
        /// </summary>
        public static MessageType? GetMessageType(int ioType)
        {
            switch (ioType)
            {
                case (int)IoType.In:
                    return MessageType.inbox;
                case (int)IoType.Out:
                    return MessageType.outbox;
            }
            // All, and any integer other than In or Out, yields null, meaning no type restriction.
            return null;
        }

        /// <summary>
        /// Возвращает строковое представление типа
        /// </summary>
        public static string GetIoTypeName(IoType ioType)
        {
            switch (ioType)
            {
                case IoType.All:
                    // For a single message, All is shown as unknown. The filter text for All is in
                    // GetIoTypeNameForFilter.
                    return "Неизвестно";
                case IoType.In:
                    return "Входящее";
                case IoType.Out:
                    return "Исходящее";
                default:
                    throw new ArgumentOutOfRangeException(nameof(ioType), ioType, null);
            }
        }

        /// <summary>
        /// Возвращает строковое представление типа с идентификатором множественного числа для фильтра
        /// </summary>
        public static string GetIoTypeNameForFilter(IoType ioType)
        {
            switch (ioType)
            {
                case IoType.All:
                    return "Все";
                case IoType.In:
                    return "Входящие";
                case IoType.Out:
                    return "Исходящие";
                default:
                    throw new ArgumentOutOfRangeException(nameof(ioType), ioType, null);
            }
        }
    }

    /// <summary>
    /// Класс для хранения исходящего сообщения
    /// </summary>
    public class Message2Send : XmlSerializible<Message2Send>
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
        public string[] FilePaths { get; set; }
        public string TaskName { get; set; } = "";
        public Receiver[] Receivers { get; set; }
        /// <summary>
        /// Идентификатор корреляции сообщения
        /// </summary>
        public string CorrelationId { get; set; } = null;
        /// <summary>
        /// Идентификатор группы сообщений
        /// </summary>
        public string GroupId { get; set; } = null;
        /// <summary>
        /// Локальный идентификатор сообщения
        /// </summary>
        public string LocalGuid = null;
        /// <summary>
        /// Объект сообщения Message заполняется при первом получении
        /// </summary>
        [XmlIgnore]
        public Message message;
        /// <summary>
        /// Время, когда можно отправить сообщение.
        /// </summary>
        public DateTime Time2Send = DateTime.Now;

        /// <summary>
        /// Путь к файлу если требуется сохранить оболочку сообщения
        /// </summary>
        public string EnvelopePath = null;

        /// <summary>
        /// Имя файла оболочки
        /// </summary>
        public string EnvelopeFileName = null;

        /// <summary>
        /// Количество попыток отправки
        /// </summary>
        [XmlIgnore]
        public int AttemptCount = 0;

        /// <summary>
        /// Fields marked XmlIgnore are runtime state and come back with their defaults after
        /// deserialization.
        /// </summary>
        [XmlIgnore]
        public string ErrorInfo = string.Empty;
        /// <summary>
        /// Были ли отправлены файлы.
        /// </summary>
        [XmlIgnore]
        public bool DataSent = false;
        /// <summary>
        /// Время, когда были отправлены файлы
        /// </summary>
        [XmlIgnore]
        public DateTime TimeSent;
        /// <summary>
        /// Было ли сохранено сообщение в топ-файле.
        /// </summary>
        [XmlIgnore]
        public bool DataSaved = false;

        /// <summary>
        /// Содержит ли данное сообщение файл-оболочку
        /// </summary>
        [XmlIgnore]
        public bool HasEnvelopeFile
        {
            get => !string.IsNullOrEmpty(EnvelopePath);
        }

        public override string ToString()
        {
            return $"Тема={Utils.StrCut(Title, 10, "...")}" +
                $", Текст={Utils.StrCut(Text, 10, "...")}" +
                $", Задача={TaskName}" +
                $", Файлов={FilePaths.Length}" +
                $", Время для отправки={Utils.Date2Str(Time2Send, "yyyy-MM-dd HH:mm:ss")}" +
                $", Идентификатор={message?.Id}" +
                $", Локальный идентификатор={LocalGuid}" +
                $", Отправлено={Utils.Bool2Str(DataSent)}" +
                $", Отправлено в={Utils.Date2Str(TimeSent, "yyyy-MM-dd HH:mm:ss")}" +
                $", Сохранено={Utils.Bool2Str(DataSaved)}";
        }

        public MessageOut GetMessageOut()
        {
            MessageOut msgOut = new MessageOut()
            {
                Task = TaskName,
                Title = Title,
                Text = Text ?? "",
                Receivers = Receivers ?? new Receiver[0],
                CorrelationId = CorrelationId,
                GroupId = GroupId
            };
            int fi = 0;
            msgOut.Files = new FileOut[FilePaths.Length];
            foreach (string filePath in FilePaths)
            {
                // FileInfo.Length throws FileNotFoundException for a missing file, so every path
                // in FilePaths must exist when this runs. FilePaths must also be non-null.
                FileInfo fileInfo = new FileInfo(filePath);
                msgOut.Files[fi++] = new FileOut()
                {
                    Name = fileInfo.Name,
                    Size = fileInfo.Length,
                    Encrypted = filePath.ToLower().EndsWith(".enc"),
                    FilePath = filePath
                };
            }
            foreach (FileOut fo in msgOut.Files)
            {
                if (!fo.Name.ToLower().EndsWith(".sig"))
                {
                    continue;
                }
                // Drops the four characters of ".sig". "data.xml.sig" is first paired with
                // "data.xml", and if that is absent, with "data.xml.enc". Names are compared
                // without regard to case.
                string seekName = fo.Name.Substring(0, fo.Name.Length - 4);
                var file = Array.Find(msgOut.Files, f => f.Name.Equals(seekName, StringComparison.OrdinalIgnoreCase));
                if (file != null)
                {
                    fo.SignedFile = file.Name;
                }
                else
                {
                    seekName += ".enc";
                    file = Array.Find(msgOut.Files, f => f.Name.Equals(seekName, StringComparison.OrdinalIgnoreCase));
                    if (file != null)
                        fo.SignedFile = file.Name;
                }
            }
            return msgOut;
        }
    }


    /// <summary>
    /// Класс для фильтрации сообщений при получении списка
    /// </summary>
    public class MessageFilter : ICloneable
    {
        /// <summary>
        /// ИД сообщения. Если == string.Empty - фильтруем по всем параметрам.
        /// </summary>
        public string MessageId { get; set; } = string.Empty;

        /// <summary>
        /// Номер страницы для вывода
        /// </summary>
        public int Page { get; set; } = 1;

        /// <summary>
        /// Принудительная загрузка сообщения
        /// </summary>
        public bool ForceLoad { get; set; } = false;

        /// <summary>
        /// Глубина запроса циклом в минутах
        /// </summary>
        public int RequestDepthMin { get; set; } = 0;

        /// <summary>
        /// Проверить о наличии о получении сообщения
        /// </summary>
        public bool CheckReceipt { get; set; } = false;

        public string Task { get; set; }
        public DateTime? MinDateTime { get; set; }
        public DateTime? MaxDateTime { get; set; }
        public int? MinSize { get; set; }
        public int? MaxSize { get; set; }
        public MessageType? Type { get; set; }
        public MessageStatus? Status { get; set; }

        public bool IsSingleMessage()
        {
            return !string.IsNullOrEmpty(MessageId);
        }

        public static string GetPeriodString(MessageFilter messageFilter)
        {
            if (messageFilter.MaxDateTime.HasValue || messageFilter.MinDateTime.HasValue)
                return "период" + Utils.GetDatePeriodString(messageFilter.MinDateTime, messageFilter.MaxDateTime);
            return "";
        }

        public string GetPeriodString()
        {
            return GetPeriodString(this);
        }

        /// <summary>
        /// Строковое представление
        /// </summary>
        public string GetResquestString()
        {
            return GetResquestString(this);
        }

        /// <summary>
        /// Получение строковых параметров сообщения
        /// </summary>
        /// <param name="mf"></param>
        public static string GetResquestString(MessageFilter mf)
        {
            // A positive RequestDepthMin overwrites MinDateTime on the passed object itself, so
            // the window is recomputed from the current time on every call and replaces any
            // MinDateTime that was set before.
            if (mf.RequestDepthMin > 0)
                mf.MinDateTime = DateTime.Now.AddMinutes(-1 * mf.RequestDepthMin);
            StringBuilder sbres = new StringBuilder();
            if (!string.IsNullOrEmpty(mf.Task))
                sbres.Append($"&Task={mf.Task}");
            if (mf.MinDateTime != null)
                sbres.Append($"&MinDateTime={Utils.Date2UniversalStr(mf.MinDateTime, "yyyy-MM-dd HH:mm:ss")}");
            if (mf.MaxDateTime != null)
                sbres.Append($"&MaxDateTime={Utils.Date2UniversalStr(mf.MaxDateTime, "yyyy-MM-dd HH:mm:ss")}");
            if (mf.MinSize != null)
                sbres.Append($"&MinSize={mf.MinSize}");
            if (mf.MaxSize != null)
                sbres.Append($"&MaxSize={mf.MaxSize}");
            if (mf.Type != null)
                sbres.Append($"&Type={mf.Type}");
            if (mf.Status != null)
                sbres.Append($"&Status={MessageStatusUtil.getStatusString(mf.Status)}");
            // Page is always appended, so the builder is never empty when the leading '&' is
            // removed. For example, Task="T1" and Page=1 give "Task=T1&Page=1".
            sbres.Append($"&Page={mf.Page}");
            sbres.Remove(0, 1);
            return sbres.ToString();
        }

        public override string ToString()
        {
            // With no MessageId, the query string is shown. Otherwise CheckReceipt takes
            // precedence over ForceLoad.
            if (string.IsNullOrEmpty(MessageId))
                return GetResquestString();
            if (CheckReceipt)
                return $"Проверка статуса сообщения {MessageId}";
            if (ForceLoad)
                return $"Принудительная загрузка сообщения {MessageId}";
            return $"Проверка сообщения {MessageId}";
        }

        /// <summary>
        /// Проверяет, можно ли фильтровать данное сообщение
        /// </summary>
        /// <returns>false в случае CheckReceipt == true</returns>
        public bool Filterable()
        {
            return !CheckReceipt;
        }

        /// <summary>
        /// Every member is a value type, a nullable value or a string, so the shallow copy can be
        /// changed without affecting the original. This includes the MinDateTime write done by
        /// GetResquestString.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Класс-обертка, инкапсулирующий в себя значения перечисления MessageStatus
    /// </summary>
    public class MessageStatusUtil
    {
        private readonly MessageStatus _messageStatus;

        /// <summary>
        /// Доступные значения статусов сообщений:
        /// sent, delivered, error, processing, registered, rejected, certificate_expected, new, read, replied, success
        /// </summary>
        public const string ValidValues = "sent, delivered, error, processing, registered, rejected, certificate_expected, new, read, replied, success";

        /// <summary>
        /// Конструктор по строке статуса
        /// </summary>
        public MessageStatusUtil(string nStaus)
        {
            // Parsing ignores case. Enum.TryParse also accepts numeric strings, including numbers
            // that match no member. Null, empty or unparseable text becomes unknown.
            if (string.IsNullOrEmpty(nStaus) || !Enum.TryParse(nStaus, true, out _messageStatus))
            {
                _messageStatus = MessageStatus.unknown;
            }
        }

        /// <summary>
        /// Возвращает текущее значение статуса
        /// </summary>
        public MessageStatus getStatusKey()
        {
            return _messageStatus;
        }

        /// <summary>
        /// Возвращает описание статуса. 
        /// Если статус неизвестен - возвращает engStatus.
        /// </summary>
        public static string GetDescription(string engStatus)
        {
            MessageStatusUtil msu = new MessageStatusUtil(engStatus);
            // Text that does not parse to a known status is returned unchanged instead of being
            // replaced with a description.
            return MessageStatus.unknown.Equals(msu.getStatusKey()) ? engStatus : GetDescription(msu.getStatusKey());
        }

        /// <summary>
        /// Возвращает описание экземпляра MessageStatus
        /// </summary>
        public static string GetDescription(MessageStatus messageStatus)
        {
            switch (messageStatus)
            {
                case MessageStatus.sent:
                    return "Отправлено";
                case MessageStatus.delivered:
                    return "Загружено";
                case MessageStatus.error:
                    return "Ошибка";
                case MessageStatus.processing:
                    return "Принято в обработку";
                case MessageStatus.registered:
                    return "Зарегистрировано";
                case MessageStatus.rejected:
                    return "Отклонено";
                case MessageStatus.certificate_expected:
                    return "Требуется сертификат";
                case MessageStatus.@new:
                    return "Новое";
                case MessageStatus.read:
                    return "Прочитано";
                case MessageStatus.replied:
                    return "Отправлен ответ";
                case MessageStatus.success:
                    return "Доставлено";
            }
            return "Неизвестен";
        }

        /// <summary>
        /// Возвращает строковое представление текущего статуса
        /// </summary>
        public string getStatusString()
        {
            return getStatusString(_messageStatus);
        }

        /// <summary>
        /// Возвращает строковое представление переданного значения.
        /// </summary>
        public static string getStatusString(MessageStatus? messageStatus)
        {
            // Null stays null. Otherwise the member name is returned exactly as declared, and the
            // request string sends that name as Status.
            return messageStatus is MessageStatus status ? $"{status}" : null;
        }

        public override string ToString()
        {
            return getStatusString();
        }
    }

    public class MessagesSqlFilter : SqlFilter
    {
        public string MsgIds;
        /// <summary>
        /// SQL фильтр для сообщений
        /// </summary>
        protected override string BaseSql()
        {
            // Guid takes precedence over everything and MsgIds comes second. Each returns a single
            // condition and ignores the other fields.
            if (!string.IsNullOrWhiteSpace(Guid))
                return $"guid = '{EscapeSql(Guid)}'";
            if (!string.IsNullOrWhiteSpace(MsgIds))
                return $"id IN ({MsgIds})";
            StringBuilder filter = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(InfoFilter))
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                // The parentheses keep the OR inside this one condition, so it cannot bind with
                // the AND terms that follow.
                filter.Append($" (subj ILIKE '%{EscapeSql(InfoFilter)}%' OR body ILIKE '%{EscapeSql(InfoFilter)}%')");
            }
            if (!string.IsNullOrWhiteSpace(NodeId))
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                filter.Append($" tr_node_id = '{EscapeSql(NodeId)}'");
            }
            if (DateFrom.HasValue)
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                filter.Append($" date_msg >= '{RcTranCore.Utils.Date2SqlStr(DateFrom)}'");
            }
            if (DateTo.HasValue)
            {
                if (filter.Length > 0)
                    filter.Append(" AND");
                // Same rule as for events: the day after DateTo is an exclusive upper bound, so
                // DateTo counts as a full day.
                filter.Append($" date_msg < '{RcTranCore.Utils.Date2SqlStr(DateTo?.AddDays(1))}'");
            }
            return filter.ToString();
        }

        public IoType IoTypeFilter = IoType.In;
        public string Guid = null;
        public string InfoFilter = null;
        public string NodeId = null;
        public DateTime? DateFrom = null;
        public DateTime? DateTo = null;
    }

    /// <summary>
    /// Класс, инкапсулирующий в себя значения перечисления FilterKey для передачи через параметры класса
    /// </summary>
    public class MsgFilter
    {
        public FilterKey Key { get; set; }
        public string Param { get; set; }

        public MsgFilter()
        {
        }

        public MsgFilter(FilterKey key, string param)
        {
            Key = key;
            Param = param;
        }
    }

    /// <summary>
    /// Класс, инкапсулирующий в себя структуру XML фильтров сообщений
    /// </summary>
    public class MsgFiltersList : XmlSerializible<MsgFiltersList>
    {
        [XmlArray("MsgFiltersList")]
        [XmlArrayItem("MsgFilter")]
        public List<MsgFilter> List = new List<MsgFilter>();
    }

    /// <summary>
    /// Класс, инкапсулирующий в себя значения перечисления ActionKey для передачи через параметры класса
    /// </summary>
    public class MsgAction
    {
        public ActionKey Key;
        public string Param;

        public MsgAction() { }

        public MsgAction(ActionKey key, string param)
        {
            Key = key;
            Param = param;
        }
    }

    /// <summary>
    /// Класс, инкапсулирующий в себя структуру XML действий над сообщением
    /// </summary>
    public class MsgActionsList : XmlSerializible<MsgActionsList>
    {
        [XmlArray("MsgActionsList")]
        [XmlArrayItem("MsgAction")]
        public List<MsgAction> List = new List<MsgAction>();
    }

    public class MessageRule : DbObject, ICloneable
    {
        public string Name { get; set; }

        /// <summary>
        /// Приоритет отработки правила.
        /// </summary>
        public int Priority { get; set; } = 10000;

        public RuleIoType IoType;
        
        /// <summary>
        /// Действия над сообщением, которые будут выполнены, если сообщение удовлетворяет всем фильтрам
        /// </summary>
        public MsgActionsList Actions = new MsgActionsList();
        
        /// <summary>
        /// Фильтры, на которые проверяется сообщение
        /// </summary>
        public MsgFiltersList Filters = new MsgFiltersList();

        /// <summary>
        /// Использовать ли правило?
        /// </summary>
        public bool IsActive = true;

        /// <summary>
        /// String-представление IoType
        /// </summary>
        public string IoTypeStr
        {
            get => GetIoTypeStr(this.IoType);
        }

        /// <summary>
        /// Правило используется?
        /// </summary>
        public string IsActiveStr
        {
            get => RcTranCore.Utils.Bool2Str(IsActive);
        }

        /// <summary>
        /// Входит ли сообщение в единый реестр Рас.Центр
        /// </summary>
        public bool RcShared = false;

        /// <summary>
        /// По данной строке фильтруется соответствие двух значений:
        /// - значения фильтра
        /// - значение сообщения
        /// </summary>
        private const string AnyValue = "*";

        /// <summary>
        /// Метод для получения ответа на вопрос: подходит ли сообщение под данное правило
        /// </summary>
        public bool Fits(Message message)
        {
            // если сообщение не относится к типу IoType - оно нам просто неинтересно
            if (!IoType.Equals(RuleIoType.All) // IoType.All подходит под любое сообщение
                     && (IoType.Equals(RuleIoType.Outbox) && message.IsInbox // Фильтр - Outbox, message - Inbox
                     || IoType.Equals(RuleIoType.Inbox) && !message.IsInbox)) // или фильтр - Inbox, message - Outbox
                return false;
            // fits - счетчик удовлетворяющих фильтров
            int fits = 0;
            // проверка на соответствие фильтрам сообщения
            foreach (MsgFilter mf in Filters.List)
            {
                switch (mf.Key)
                {
                    case FilterKey.Taskname:
                        if (IsStringFits(mf.Param, message.TaskName))
                            fits++;
                        break;
                    case FilterKey.Subject:
                        if (IsStringFits(mf.Param, message.Title))
                            fits++;
                        break;
                }
            }
            // сообщение будет фильтроваться, если оно проходит все фильтры
            return Filters.List.Count == fits;
        }

        /// <summary>
        /// Есть ли такое действие в наборе действий
        /// </summary>
        public bool HasAction(ActionKey actionKey)
        {
            // MsgAction is a class, so Find returns null when no action has this key.
            return Actions.List.Find(x => x.Key.Equals(actionKey)) != null;
        }

        /// <summary>
        /// Информация о шаблонах
        /// </summary>
        public static string GetPatternsInfo()
        {
            return
                "при задании пути могут быть использованы шаблоны:\n" +
                "%CDATE%  - текущая дата\n" +
                "%TASK% - задача\n" +
                "%DATE% - дата сообщения\n" +
                "%SUBJ% - тема сообщения\n";
        }

        /// <summary>
        /// Получить пути для выгрузки.
        /// </summary>
        /// <param name="message">Сообщение для выгрузки, может быть null, при null, шаблоны не будут обработаны.</param>
        /// <param name="copyPaths">Пути через ';', шаблоны будут обработаны через объект Message</param>
        public static List<string> GetUnloadPaths(Message message, string copyPaths)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(copyPaths))
                return result;
            // Empty entries between ';' separators are skipped. Every resulting path ends with a
            // folder named after message.Id, and Path.Combine throws on a null Id.
            foreach (string path in copyPaths.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!path.Contains("%"))
                {
                    result.Add(Path.Combine(path, ToPathPart(message.Id)));
                    continue;
                }
                // The placeholders are matched without regard to case. For example,
                // "D:\out\%TASK%" with TaskName "T1" and Id "42" gives "D:\out\T1\42". Task,
                // subject and id go through ToPathPart, but the date strings are used as returned.
                string replacedPath = Utils.ReplaceIgnoreCase(path, "%TASK%", ToPathPart(message.TaskName));
                replacedPath = Utils.ReplaceIgnoreCase(replacedPath, "%DATE%", Utils.Date2ShortStr(message.CreationDate));
                replacedPath = Utils.ReplaceIgnoreCase(replacedPath, "%CDATE%", Utils.Date2ShortStr(DateTime.Today));
                replacedPath = Utils.ReplaceIgnoreCase(replacedPath, "%SUBJ%", ToPathPart(message.Title));
                result.Add(Path.Combine(replacedPath, ToPathPart(message.Id)));
            }
            return result;
        }

        /// <summary>
        /// Приводит значение сообщения к имени одной папки
        /// </summary>
        private static string ToPathPart(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Each invalid file-name character becomes '_', so "a/b" gives "a_b" and "a//b" gives
            // "a__b". A value made only of dots, such as "..", becomes "__" so it cannot name the
            // current or parent folder.
            string part = string.Join("_", value.Split(Path.GetInvalidFileNameChars()));
            return part.Trim('.').Length == 0 ? part.Replace('.', '_') : part;
        }

        /// <summary>
        /// Получить пути для выгрузки.
        /// </summary>
        /// <param name="message">Сообщение для выгрузки</param>
        public List<string> GetUnloadPaths(Message message)
        {
            // Only the first Unload action is used, and its Param holds the ';'-separated path
            // list.
            MsgAction unloadAction = Actions.List.Find(x => x.Key.Equals(ActionKey.Unload));
            if (unloadAction == null)
                return new List<string>();
            return GetUnloadPaths(message, unloadAction.Param);
        }

        /// <summary>
        /// Проверка соответствия значения сообщения по фильтру
        /// </summary>
        public bool IsStringFits(string filter, string value)
        {
            // * - означает любое значение
            if (!string.IsNullOrEmpty(filter) && !AnyValue.Equals(filter))
            {
                return RcTranCore.Utils.ContainsIgnoreCase(filter, value);
            }
            return true;
        }

        /// <summary>
        /// Возвращает имя IoType
        /// </summary>
        public static string GetIoTypeStr(RuleIoType ioType)
        {
            switch (ioType)
            {
                case RuleIoType.Inbox:
                    return "Входящие";
                case RuleIoType.Outbox:
                    return "Исходящие";
                case RuleIoType.All:
                    return "Любые";
                default:
                    throw new ArgumentOutOfRangeException(nameof(ioType), ioType, null);
            }
        }

        /// <summary>
        /// The copy is shallow: Actions and Filters are the same list objects in the clone and the
        /// original, so editing one rule's filters or actions also changes the other.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Класс для работы с настройками подключения к Протал.
    /// </summary>
    public class PortalConfig : XmlSerializible<PortalConfig>, ICloneable
    {
        /// <summary>
        /// Идентификатор узла
        /// </summary>
        [XmlIgnore]
        public string NodeId = null;

        public string Url = "https://portal5.cbr.ru/back/rapi2";
        public string Username = null;
        public string Password = null;
        public bool UseProxy = false;
        public string ProxyUrl = null;
        public string ProxyUserName = null;
        public string ProxyPassword = null;
        [XmlIgnore]
        public bool SendActive = false;
        [XmlIgnore]
        public bool ReceiveActive = true;

        /// <summary>
        /// Запрашивать ли исходящие (на указанной ноде) сообщения
        /// </summary>
        public bool ReceiveOutBox = false;

        /// <summary>
        /// Останавливать ли узел при ошибке работы с базой
        /// </summary>
        public bool StopOnDbError = true;

        /// <summary>
        /// Период проверки задач на наличие еще не отправленных сообщений в секундах
        /// </summary>
        public int TaskCheckPeriodSeconds = 30;

        /// <summary>
        /// Период запроса новых сообщений на сервере в минутах
        /// </summary>
        public int ReceivePeriodMinutes = 1;

        /// <summary>
        /// Время в прошлое для начала первого запроса новых сообщений
        /// </summary>
        public int ReceiveDepthMinutes = 60;

        /// <summary>
        /// Минимальное время между сообщениями в секундах
        /// </summary>
        public int InactivityDelaySec = 30;

        /// <summary>
        /// Период в часах, за который нужно проверять статусы доставки
        /// </summary>
        public int ReceiptCheckDepthHours = 24;

        /// <summary>
        /// Время последнего получения
        /// </summary>
        [XmlIgnore]
        public DateTime LastRecvTime = DefaultLastRecvTime;

        /// <summary>
        /// Является ли запись только созданной?
        /// </summary>
        [XmlIgnore]
        public bool IsNew = false;

        [XmlIgnore]
        public const int MaxTaskExCount = 3;
        [XmlIgnore]
        public int ReceivePeriodSeconds
        {
            // ReceivePeriodMinutes is checked to 1..10, so this gives 60..600 seconds.
            get => ReceivePeriodMinutes * 60;
        }

        [XmlIgnore]
        public static readonly DateTime DefaultLastRecvTime = new DateTime(2022, 1, 1);

        /// <summary>
        /// Очищает все строковые поля от пробелов с нуля пустых строк
        /// </summary>
        public void ClearStrings()
        {
            Url = RcTranCore.Utils.GetNullIfEmpty(Url);
            Username = RcTranCore.Utils.GetNullIfEmpty(Username);
            Password = RcTranCore.Utils.GetNullIfEmpty(Password);
            ProxyUrl = RcTranCore.Utils.GetNullIfEmpty(ProxyUrl);
            ProxyUserName = RcTranCore.Utils.GetNullIfEmpty(ProxyUserName);
            ProxyPassword = RcTranCore.Utils.GetNullIfEmpty(ProxyPassword);
        }

        /// <summary>
        /// Проверяет корректность параметров
        /// </summary>
        public void CheckIsValid()
        {
            RcTranCore.Utils.CheckParamEmpty(Url, "Не задан адрес подключения к Portal5");
            RcTranCore.Utils.CheckParamEmpty(Username, "Не задан логин подключения к Portal5");
            RcTranCore.Utils.CheckParamEmpty(Password, "Не задан пароль подключения к Portal5");
            // The receive period must be 1 to 10 minutes and the receipt tracking depth 6 to 72
            // hours. Proxy address is required only when UseProxy is set.
            RcTranCore.Utils.CheckParamInt(ReceivePeriodMinutes, 1, 10, "Период опроса сервера");
            RcTranCore.Utils.CheckParamInt(ReceiptCheckDepthHours, 6, 72, "Время отслеживания статусов");
            if (UseProxy)
                RcTranCore.Utils.CheckParamEmpty(ProxyUrl, "Не задан адрес прокси");
        }

        /// <summary>
        /// Сравнивает два объекта на предмет изменений
        /// </summary>
        public bool IsDifferent(PortalConfig cs)
        {
            // Only connection fields are compared: address, credentials and proxy. Changes to
            // periods, flags or NodeId do not count as a difference. A null argument always counts
            // as different.
            return !(cs != null && cs.Url == Url
                && cs.Username == Username
                && cs.Password == Password
                && cs.UseProxy == UseProxy
                && cs.ProxyUrl == ProxyUrl
                && cs.ProxyUserName == ProxyUserName
                && cs.ProxyPassword == ProxyPassword);
        }

        public string GetUsernamePassword()
        {
            // Builds the Base64 "user:password" token used by HTTP Basic authentication. ASCII
            // encoding turns each non-ASCII character into '?'.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Username}:{Password}"));
        }

        /// <summary>
        /// All fields are strings or value types, so the shallow copy is independent of the
        /// original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            return $"{NodeId} ({Username})";
        }
    }
}
