/*
 * Orders ranges by the numeric value of their first address and then of their last, with null
 * placed before any range; a shared instance backs the IPRange operators and sorting.
 */
using System.Collections.Generic;

namespace Obvilin.ProviderInterface
{
    public class IPRangeComparer : Comparer<IPRange>
    {
        public override int Compare(IPRange x, IPRange y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            long xc = x.CompareFirstAddress;
            long yc = y.CompareFirstAddress;

            int r = _comparer.Compare(xc, yc);
            if (r == 0)
            {
                xc = x.CompareLastAddress;
                yc = y.CompareLastAddress;

                r = _comparer.Compare(xc, yc);
            }
            return r;
        }

        private static readonly Comparer<long> _comparer = Comparer<long>.Default;

        private static readonly IPRangeComparer _instance = new IPRangeComparer();

        public static IPRangeComparer Instance
        {
            get { return _instance; }
        }
    }
}
