/*
 * Read-only current value backed by a BehaviorSubject: Value reads the subject's latest item, and
 * Observable exposes the subject through AsObservable, so holders can subscribe but cannot push
 * values through it.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Obvilin.ClientCommon
{
    public class CurrentValue<T> : ICurrentValue<T>
    {
        private readonly BehaviorSubject<T> _subject;
        private readonly IObservable<T> _observable;

        public IObservable<T> Observable
        {
            get { return _observable; }
        }

        public T Value
        {
            get { return _subject.Value; }
        }


        /// <summary>
        /// MutableCurrentValue passes its own subject here, so every value it pushes shows up in
        /// this object as well.
        /// </summary>
        internal CurrentValue(BehaviorSubject<T> subject)
        {
            _subject = subject;
            _observable = _subject.AsObservable();
        }

        public CurrentValue(T singleItem)
        {
            _subject = new BehaviorSubject<T>(singleItem);
            _observable = _subject.AsObservable(); ;
        }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return this.Observable.Subscribe(observer);
        }
    }
}
