/*
 * Defines one term entry serialized to JSON: a value, plus token kinds and a rewrite that are left
 * out when null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Nest
{
	public class PayloadTerm
	{
		[JsonProperty(PropertyName = "value")]
		public string Value { get; set; }

		[JsonProperty(PropertyName = "tokenKind", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public IEnumerable<int> TokenKind { get; set; }

		[JsonProperty(PropertyName = "rewrite", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Rewrite { get; set; }
	}
}
