/*
 * Purchase record from the API's JSON, linking a product ID to its purchase ID and last claim
 * time. None of it is written to XML.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TebexPlus.Types
{
    public class PurchasedProduct
    {
        [XmlIgnore]
        [JsonProperty("purchasedProductId")]
        public int PurchasedProductId { get; set; }
        
        [XmlIgnore]
        [JsonProperty("id")]
        public int ProductId { get; set; }
        
        [XmlIgnore]
        [JsonProperty("lastClaimed")]
        public long LastClaimed { get; set; }
    }
}
