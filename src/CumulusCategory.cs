/*
 * Represents one node of a category tree read from JSON, with children nested in SubCategories.
 * CategoryPath has no JSON mapping and is set after deserialization.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrivoTra.Episerver.AdaptiveImages.Cumulus
{
    public class CumulusCategory
    {
        public CumulusCategory()
        {
            // The list starts empty so code can enumerate children when the JSON omits them.
            this.SubCategories = new List<CumulusCategory>();
        }

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("CategoryName")]
        public string CategoryName { get; set; }

        public string CategoryPath { get; set; }

        [JsonProperty("hassubcategories")]
        public bool HasSubCategories { get; set; }

        [JsonProperty("subcategories")]
        public IList<CumulusCategory> SubCategories { get; set; }
    }
}
