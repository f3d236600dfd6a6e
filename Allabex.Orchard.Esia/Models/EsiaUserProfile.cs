/*
 * Holds the four identity values taken from Esia claims, plus the UTC time they last changed.
 */
using System;

namespace Allabex.Orchard.Esia.Models
{
    public class EsiaUserProfile : IEquatable<EsiaUserProfile>
    {
        public string FIO { get; set; }
        public string SNILS { get; set; }
        public string INN { get; set; }
        public string OGRNS { get; set; }

        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// UpdatedAt is ignored, so two profiles with equal values but different timestamps are
        /// equal.
        /// </summary>
        public bool Equals(EsiaUserProfile other)
        {
            return this.FIO == other.FIO && this.SNILS == other.SNILS && this.INN == other.INN && this.OGRNS == other.OGRNS;
        }

        /// <summary>
        /// Because ^ binds tighter than ??, this yields the hash of the first non-null among FIO,
        /// SNILS, INN and OGRNS, or 0 when all four are null.
        /// </summary>
        public override int GetHashCode()
        {
            return this.FIO?.GetHashCode() ?? 0
                ^ this.SNILS?.GetHashCode() ?? 0
                ^ this.INN?.GetHashCode() ?? 0
                ^ this.OGRNS?.GetHashCode() ?? 0;
        }
    }
}
