/*
 * Deserialization targets for a product catalog reply: a list of products, each with an id,
 * localized titles, developer and images, and package properties. JsonProperty attributes bind
 * members whose C# names differ from their JSON keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NordaDex.XboxPlugin.Model
{
    public class GameProductResponse
    {
        public List<GameProduct> Products { get; set; }
    }

    public class GameProduct
    {
        public string ProductId { get; set; }

        public List<LocalizedProperties> LocalizedProperties { get; set; }

        /// <summary>
        /// The JSON key is Properties, and the attribute lets the member carry a different name.
        /// </summary>
        [JsonProperty("Properties")]
        public PackageProperties PackageProperties { get; set; }
    }

    public class LocalizedProperties
    {
        public string ProductTitle { get; set; }

        public string DeveloperName { get; set; }

        public List<ProductImages> Images { get; set; }
    }

    public class ProductImages
    {
        public string Uri { get; set; }

        public string ImagePurpose { get; set; }
    }

    public class PackageProperties
    {
        public List<string> Categories { get; set; }

        public string Category { get; set; }

        public string PackageFamilyName { get; set; }
    }

    /// <summary>
    /// Reads a lowercase id key, unlike the PascalCase keys of the product types above.
    /// </summary>
    public class ProductIdResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
