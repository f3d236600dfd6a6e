/*
 * Concrete payload-terms aggregator that stores its terms in a settable property.
 */
using System.Collections.Generic;

namespace Nest
{
	public class PayloadsAggregator : MetricAggregator, IPayloadsAggregator
	{
		public IEnumerable<PayloadTerm> Terms { get; set; }
	}
}
