/*
 * Gives Newtonsoft.Json a target for a catalog search reply. Results are read along data, Catalog,
 * searchStore and elements, and each element holds a title, id, url and product slug.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace NordaDex.EpicPlugin.Model
{
    public class EpicGraphQLQueryResponse
    {
        public Data data;

        public class Element
        {
            public string title;
            public string id;
            public string url { get; set; }
            public string productSlug;
        }

        public class Data
        {
            public CatalogItem Catalog;

            public class  CatalogItem
            {
                public SearchStore searchStore;

                public class SearchStore
                {
                    /// <summary>
                    /// Stays null when the reply lacks this key.
                    /// </summary>
                    public List<Element> elements;
                }
            }
        }
    }
}
