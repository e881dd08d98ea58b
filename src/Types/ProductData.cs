/*
 * Product record read from the web API's JSON. Only ProductId and ProductName take part in XML
 * serialization; the fields marked XmlIgnore travel through JSON alone.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TebexPlus.Types
{
    public class ProductData
    {
        [JsonProperty("id")]
        public int ProductId { get; set; }
        
        [JsonProperty("name")]
        public string ProductName { get; set; }
        
        [XmlIgnore]
        [JsonProperty("belongsToServer")]
        public int BelongsToServer { get; set; }
        
        [XmlIgnore]
        [JsonProperty("pbMultiplier")]
        public double? ProgrammableBlockMultiplier { get; set; }
        
        [XmlIgnore]
        [JsonProperty("codeFriendlyName")]
        public string CodeFriendlyName { get; set; }


        /// <summary>
        /// Parameterless constructor for the serializers.
        /// </summary>
        public ProductData(){}
    }
}
