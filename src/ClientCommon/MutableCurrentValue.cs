/*
 * Writable current value: setting Value pushes the item into one BehaviorSubject, and both this
 * object's Observable and the read-only CurrentValue it hands out see the change because they wrap
 * that same subject.
 */
using System;
using System.Reactive.Subjects;

namespace Obvilin.ClientCommon
{
    public class MutableCurrentValue<T> : ICurrentValue<T>
    {
        private BehaviorSubject<T> _subject;
        private CurrentValue<T> _currentValue;

        public MutableCurrentValue(T initialValue)
        {
            _subject = new BehaviorSubject<T>(initialValue);
            _currentValue = new CurrentValue<T>(_subject);
        }

        public T Value
        {
            get
            {
                return _subject.Value;
            }
            set
            {
                _subject.OnNext(value);
            }
        }

        public IObservable<T> Observable
        {
            get { return _currentValue.Observable; }
        }

        /// <summary>
        /// Exposes the raw subject, so holders can also call OnNext, OnError or OnCompleted
        /// directly without going through the Value setter.
        /// </summary>
        public BehaviorSubject<T> Subject
        {
            get { return _subject; }
        }

        public CurrentValue<T> CurrentValue { get { return _currentValue; } }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return this.Observable.Subscribe(observer);
        }
    }
}
