/*
 * A product entry whose Id is read from the ProductId JSON key.
 */
using Newtonsoft.Json;

namespace NordaDex.XboxPlugin.Model
{
    public class Product
    {
        [JsonProperty("ProductId")]
        public string Id { get; set; }
    }
}
