/*
 * Holds a task row for a node and keeps its single text parameter in one of two fields, depending
 * on Type. SetParam reads that text when a row is loaded, GetTrParamsStr rebuilds it for saving,
 * and GetMsgGuid and ToString read whichever field Type selects. Type must be set before SetParam,
 * because the text is parsed according to the current type.
 */
namespace RcTranCore
{
    /// <summary>
    /// Задание узлу (tr_requests). Параметр t_params: для отправки - Message2Send в XML,
    /// для загрузки сообщения и проверки квитанций - guid сообщения.
    /// </summary>
    public class Request : DbObject
    {
        public string NodeId;
        public RequestType Type;
        public RequestState State;
        public string ErrorDesc;
        public Message2Send MsgToSend;
        public string MsgGuid;

        public void SetParam(string tParams)
        {
            // A send request parses the XML into MsgToSend, which stays null for blank or invalid
            // XML. Every other type keeps a trimmed guid, and blank text is stored as null.
            if (Type == RequestType.SendMessage)
                MsgToSend = Message2Send.Deserialize(tParams);
            else
                MsgGuid = Utils.GetNullIfEmpty(tParams);
        }

        public string GetTrParamsStr()
        {
            // Returns null when a send request has no parsed message.
            return Type == RequestType.SendMessage ? MsgToSend?.Serialize() : MsgGuid;
        }

        public string GetMsgGuid()
        {
            // For a send request, the guid comes from the embedded message; the null-conditional
            // chain yields null if either part is missing.
            return Type == RequestType.SendMessage ? MsgToSend?.message?.Id : MsgGuid;
        }

        public string GetStateStr()
        {
            switch (State)
            {
                case RequestState.Pending:
                    return "новое";
                case RequestState.Running:
                    return "выполняется";
                case RequestState.Done:
                    return "выполнено успешно";
                case RequestState.Error:
                    return "ошибка";
            }
            // States outside the four listed ones, such as Any, fall back to the enum name.
            return State.ToString();
        }

        public string GetTypeStr()
        {
            switch (Type)
            {
                case RequestType.SendMessage:
                    return "отправка сообщения";
                case RequestType.LoadMessage:
                    return "загрузка сообщения";
                case RequestType.CheckReceipts:
                    return "проверка квитанций";
                case RequestType.UpdatePortalConfig:
                    return "обновить конфигурацию подключения";
                case RequestType.UpdateCheckupFilters:
                    return "обновить фильтры загрузки";
            }
            // Unlisted values fall back to ToString, which gives a bare number for values not
            // defined in RequestType.
            return Type.ToString();
        }

        public override string ToString()
        {
            var param = Type == RequestType.SendMessage ? MsgToSend?.ToString() : MsgGuid;
            // Example: a load request with DbId 5, node N1 and guid abc gives "загрузка сообщения
            // (id=5, узел=N1, abc)". With an empty parameter, the parenthesis closes right after
            // the node.
            return $"{GetTypeStr()} (id={DbId}, узел={NodeId}" + (string.IsNullOrEmpty(param) ? ")" : $", {param})");
        }
    }
}
