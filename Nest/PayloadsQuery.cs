/*
 * Models a payloads metric aggregation request as a fluent descriptor and a plain object that
 * share one interface, whose terms serialize under "terms" through the converter for the concrete
 * class.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Nest
{
	[JsonObject(MemberSerialization.OptIn)]
	[ContractJsonConverter(typeof(AggregationJsonConverter<PayloadsAggregation>))]
	public interface IPayloadsAggregation : IMetricAggregation
	{
		[JsonProperty(PropertyName = "terms")]
		IEnumerable<PayloadTerm> Terms { get; set; }
	}

	public class PayloadsAggregationDescriptor<T>
		: MetricAggregationDescriptorBase<PayloadsAggregationDescriptor<T>, IPayloadsAggregation, T>, IPayloadsAggregation
		where T : class
	{
		IPayloadsAggregation Self => this;

		/// <summary>
		/// Explicitly implemented, so callers set terms through the chaining method below.
		/// </summary>
		IEnumerable<PayloadTerm> IPayloadsAggregation.Terms { get; set; }

		public PayloadsAggregationDescriptor<T> Terms(IEnumerable<PayloadTerm> terms)
		{
			Self.Terms = terms;
			return this;
		}
	}

	public class PayloadsAggregation : MetricAggregationBase, IPayloadsAggregation
	{
		public IEnumerable<PayloadTerm> Terms { get; set; }

		/// <summary>
		/// Stores this aggregation in the container's Payloads slot.
		/// </summary>
		internal override void WrapInContainer(AggregationContainer container) => container.Payloads = this;
	}

}
