/*
 * Treats two exclusions as equal when both Pattern (exact, case-sensitive) and Type match. The
 * hash sums both parts, and a null argument throws.
 */
using System;
using System.Collections.Generic;

namespace ValteTra.Entities
{
    public class ExclusionComparer : IEqualityComparer<Exclusion>
    {
        public bool Equals(Exclusion x, Exclusion y)
        {
            return x.Pattern == y.Pattern && x.Type == y.Type;
        }

        public int GetHashCode(Exclusion obj)
        {
            return obj.Pattern.GetHashCode() + obj.Type.GetHashCode();
        }
    }
}
