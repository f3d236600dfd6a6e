/*
 * Defines a metric aggregator contract whose payload terms are written to JSON under the key
 * terms.
 */
using System.Collections.Generic;
using Nest.Resolvers.Converters;
using Newtonsoft.Json;

namespace Nest
{
    /// <summary>
    /// Opt-in: members without a JsonProperty attribute are left out of JSON.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    [JsonConverter(typeof(ReadAsTypeConverter<PayloadsAggregator>))]
    public interface IPayloadsAggregator : IMetricAggregator
    {
		[JsonProperty(PropertyName = "terms")]
		IEnumerable<PayloadTerm> Terms { get; set; }

	}
}
