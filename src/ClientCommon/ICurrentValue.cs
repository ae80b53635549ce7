using System;

namespace Obvilin.ClientCommon
{
    /// <summary>
    /// A value that is always known and can be watched: Value is the latest one, and subscribing
    /// gives it at once and then every change.
    /// </summary>
    public interface ICurrentValue<T> : IObservable<T>
    {
        T Value { get; }

        IObservable<T> Observable { get; }
    }
}
