using System;
using System.Reactive.Linq;
using System.Windows.Threading;

namespace Obvilin.RemoteStatus.Client
{
    /// <summary>
    /// The UI thread's dispatcher, set once at start-up, and the helpers that move work onto it.
    /// </summary>
    public static class GlobalUI
    {
        public static Dispatcher UIDispatcher { get; set; }

        /// <summary>
        /// A tick every 15 seconds, on a timer thread.
        /// </summary>
        public static readonly IObservable<long> FourTimesPerMinuteObservable = Observable.Interval(TimeSpan.FromSeconds(15));

        public static void BeginInvoke(Action action)
        {
            UIDispatcher.BeginInvoke(action);
        }

        public static IObservable<T> ObserveOnUIDispatcher<T>(this IObservable<T> source)
        {
            return source.ObserveOn(UIDispatcher);
        }
    }
}
