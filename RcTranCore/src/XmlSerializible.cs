/*
 * Base class that converts the derived type T to and from XML with an XmlSerializer built for
 * typeof(T). The read methods log any failure through RctLogger as a non-critical error and return
 * null instead of throwing. The write methods let exceptions reach the caller.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace RcTranCore
{
    /// <summary>
    /// Базовый класс объектов, хранимых в XML (в полях БД и в файлах).
    /// Deserialize возвращает null для пустого или неверного текста.
    /// </summary>
    public abstract class XmlSerializible<T> where T : class
    {
        public static T Deserialize(string xml)
        {
            // Blank text returns null without writing to the log.
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            try
            {
                using (var reader = new StringReader(xml))
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (Exception e)
            {
                RctLogger.Error(false, $"Ошибка чтения XML {typeof(T).Name}", e);
                return null;
            }
        }

        public static T Deserialize(Stream stream)
        {
            try
            {
                // Reads from the stream's current position and leaves the stream open for the
                // caller to dispose.
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
            catch (Exception e)
            {
                RctLogger.Error(false, $"Ошибка чтения XML {typeof(T).Name}", e);
                return null;
            }
        }

        public string Serialize()
        {
            using (var writer = new StringWriter())
            {
                // The serializer is built for T, so T must be the deriving class itself, as in
                // Message : XmlSerializible<Message>.
                new XmlSerializer(typeof(T)).Serialize(writer, this);
                return writer.ToString();
            }
        }

        public void Serialize(Stream stream)
        {
            new XmlSerializer(typeof(T)).Serialize(stream, this);
        }
    }
}
