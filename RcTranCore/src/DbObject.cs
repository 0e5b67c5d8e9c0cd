/*
 * Base for stored records: DbId -1, never serialized, means not yet saved.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace RcTranCore
{
    public class DbObject
    {
        [JsonIgnore]
        [XmlIgnore] public long DbId = -1;

        public bool IsNew
        {
            get { return DbId == -1; }
        }
    }
}
