/*
 * Holds the server ID, starting at 0 and skipped by XML serialization.
 */
using System.Xml.Serialization;
using TebexPlus.WebAPI;

namespace TebexPlus.Types
{
    public class ServerInfo
    {
        [XmlIgnore]
        public int ServerId { get; set; } = 0;
    }
}
