/*
 * Extension methods that merge two to four ICurrentValue sources into one current value that
 * updates when any source emits. Each overload passes the sources' Observable streams to
 * Observable.CombineLatest and wraps the result in a FromObservableCurrentValue. That wrapper is
 * seeded from the sources' present Value, so the combined Value can be read before CombineLatest
 * first fires.
 */
using System;
using System.Reactive.Linq;

namespace Obvilin.ClientCommon
{
    public static class CombinedLatestValues
    {
        public static ICurrentValue<Tuple<T1, T2, T3, T4>> CombinedValues<T1, T2, T3, T4>(this ICurrentValue<T1> cv, ICurrentValue<T2> cv2, ICurrentValue<T3> cv3, ICurrentValue<T4> cv4)
        {
            return new FromObservableCurrentValue<Tuple<T1, T2, T3, T4>>(Observable.CombineLatest(cv.Observable, cv2.Observable, cv3.Observable, cv4.Observable, Tuple.Create), Tuple.Create(cv.Value, cv2.Value, cv3.Value, cv4.Value));
        }

        public static ICurrentValue<Tuple<T1, T2, T3>> CombinedValues<T1, T2, T3>(this ICurrentValue<T1> cv, ICurrentValue<T2> cv2, ICurrentValue<T3> cv3)
        {
            return new FromObservableCurrentValue<Tuple<T1, T2, T3>>(Observable.CombineLatest(cv.Observable, cv2.Observable, cv3.Observable, Tuple.Create), Tuple.Create(cv.Value, cv2.Value, cv3.Value));
        }

        public static ICurrentValue<Tuple<T1, T2>> CombinedValues<T1, T2>(this ICurrentValue<T1> cv, ICurrentValue<T2> cv2)
        {
            return new FromObservableCurrentValue<Tuple<T1, T2>>(Observable.CombineLatest(cv.Observable, cv2.Observable, Tuple.Create), Tuple.Create(cv.Value, cv2.Value));
        }

        public static ICurrentValue<TCombined> CombinedValues<T1, T2, TCombined>(this ICurrentValue<T1> cv, ICurrentValue<T2> cv2, Func<T1, T2, TCombined> combiner)
        {
            // The combiner runs once here on the present values to build the seed, then again on
            // every CombineLatest emission; for example, sources holding 2 and 3 with (a, b) => a
            // + b start the result at 5.
            return new FromObservableCurrentValue<TCombined>(Observable.CombineLatest(cv.Observable, cv2.Observable, combiner), combiner(cv.Value, cv2.Value));
        }
    }
}
