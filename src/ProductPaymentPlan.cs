/*
 * Describes one plan: a code, a name, a day count and prices keyed by integer.
 */
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductPaymentPlan
    {
        internal string Code = "";
        internal string Name = "";
        internal int Days;
        internal Dictionary<int, long> Prices = new Dictionary<int, long>();

        public override string ToString() { return Name; }
    }
}
