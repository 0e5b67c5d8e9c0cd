/*
 * Maps a status word received from the portal onto the StatusKey enum and turns keys into Russian
 * display labels. The constructor lower-cases the text and parses it, and anything that fails to
 * parse stays unknown. getStatusString writes the key back as its lower-case member name.
 */
using System;

namespace EsodHttpClient
{
    public enum StatusKey
    {
        unknown,

        sent,

        delivered,

        error,

        processing,

        registered,

        rejected,

        certificate_expected,

        /// <summary>
        /// The leading underscore is there because new is a C# keyword; the constructor and
        /// getStatusString translate between this member and the text "new".
        /// </summary>
        _new,

        read,

        replied,

        success
    };

    public class EsodStatus
    {
        private StatusKey statusKey;

        public EsodStatus(string nStaus)
        {
            statusKey = StatusKey.unknown;
            if (!String.IsNullOrEmpty(nStaus))
            {
                StatusKey key;

                // Enum.TryParse without ignoreCase is case-sensitive, so lower-casing first lets
                // "Delivered" or "DELIVERED" match delivered.
                String keyStr = nStaus.ToLower();
                if("new".Equals(keyStr))
                {
                    keyStr = "_new";
                }

                // TryParse also accepts numeric text: "2" yields error, and "99" yields an
                // undefined key whose label is the default one.
                if (Enum.TryParse<StatusKey>(keyStr, out key))
                {
                    statusKey = key;
                }
            }
        }

        public StatusKey getStatusKey()
        {
            return statusKey;
        }


        public static String getDescription(String engStatus)
        {
            EsodStatus esodStatus = new EsodStatus(engStatus);
            // Text that is null, empty, unparsable or literally "unknown" is returned unchanged
            // rather than given the default label.
            if(StatusKey.unknown.Equals(esodStatus.getStatusKey()))
            {
                return engStatus;
            }
            else
            {
                return getDescription(esodStatus.getStatusKey());
            }
        }

        public static String getDescription(StatusKey status)
        {
            switch (status)
            {
                case StatusKey.sent:
                    return "Отправлено";

                case StatusKey.delivered:
                    return "Загружено";

                case StatusKey.error:
                    return "Ошибка";

                case StatusKey.processing:
                    return "Принято в обработку";

                case StatusKey.registered:
                    return "Зарегистрировано";

                case StatusKey.rejected:
                    return "Отклонено";

                case StatusKey.certificate_expected:
                    return "Требуется сертификат";

                case StatusKey._new:
                    return "Новое";

                case StatusKey.read:
                    return "Прочитано";

                case StatusKey.replied:
                    return "Отправлен ответ";
               
                case StatusKey.success:
                    return "Доставлено";

                default:
                    return "Неизвестен";
            }
        }

        public String getStatusString()
        {
            if (StatusKey._new.Equals(statusKey))
            {
                return "new";
            }

            return statusKey.ToString();
        }

        public override string ToString()
        {
            return getStatusString();
        }
    }
}
