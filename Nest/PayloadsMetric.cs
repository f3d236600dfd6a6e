/*
 * A metric aggregate result holding counts keyed by string, which the constructor starts empty
 * rather than null.
 */
using System.Collections.Generic;

namespace Nest
{
	public class PayloadsMetric : MetricAggregateBase
	{
		public PayloadsMetric()
		{
			this.CodeElementCounts = new Dictionary<string, long>();
		}

		public Dictionary<string, long> CodeElementCounts { get; internal set; }
	}
}
