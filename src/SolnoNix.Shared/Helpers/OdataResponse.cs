/*
 * Deserialization target for an OData collection reply, taking items from "value" and the total
 * from "@odata.count".
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolnoNix.Shared.Helpers
{
    public class OdataResponse<TEntity>
    {
        [JsonPropertyName("value")]
        public List<TEntity> Data { get; set; }

        [JsonPropertyName("@odata.count")]
        public int Total { get; set; }
    }
}
