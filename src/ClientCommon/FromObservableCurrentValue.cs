/*
 * Turns any observable into a current value. The constructor seeds a BehaviorSubject with the
 * fallback and subscribes that subject to the source at once, so Value returns the fallback until
 * the source emits and the latest item afterwards. Dispose ends that subscription, and the subject
 * keeps the last value it received.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Obvilin.ClientCommon
{
    public class FromObservableCurrentValue<T> : ICurrentValue<T>, IDisposable
    {
        private readonly BehaviorSubject<T> _subject;
        private readonly IDisposable _disposable;
        private readonly IObservable<T> _currentValueObservable;

        public FromObservableCurrentValue(IObservable<T> observable, T fallback)
        {
            _subject = new BehaviorSubject<T>(fallback);
            // The subject itself is the observer here, so the source's completion or error is
            // forwarded to it and on to its subscribers.
            _disposable = observable.Subscribe(_subject);

            _currentValueObservable = _subject.AsObservable();
        }


        public T Value
        {
            get { return _subject.Value; }
        }

        public IObservable<T> Observable
        {
            get { return _currentValueObservable; }
        }


        #region IDisposable Members

        public void Dispose()
        {
            if (_disposable != null)
                _disposable.Dispose();
        }


        #endregion

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return this.Observable.Subscribe(observer);
        }
    }
}
