// Stand-in for UniRx: frame-based observables run by UnityEngine.Engine's frame step, Subscribe
// with an action, and BehaviorSubject. Not UniRx itself.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniRx
{
    public static class Observable
    {
        /// <summary>Emits 0 once, the given number of frames later.</summary>
        public static IObservable<long> TimerFrame(int dueTimeFrameCount) => new FrameSource<long>(observer =>
        {
            var left = dueTimeFrameCount;
            return () =>
            {
                if (--left > 0)
                    return true;
                // Emits the 0 with no OnCompleted after it, whereas UniRx's TimerFrame completes
                // once its single value is sent.
                observer.OnNext(0L);
                return false;
            };
        });

        /// <summary>Polls every frame: emits the first value, then each change; ends with the source object.</summary>
        public static IObservable<TProperty> ObserveEveryValueChanged<TSource, TProperty>(this TSource source, Func<TSource, TProperty> propertySelector)
            where TSource : class => new FrameSource<TProperty>(observer =>
        {
            var first = true;
            var last = default(TProperty);
            return () =>
            {
                if (source is UnityEngine.Object o && !o)
                    return false;
                var value = propertySelector(source);
                if (first || !EqualityComparer<TProperty>.Default.Equals(value, last))
                {
                    first = false;
                    last = value;
                    observer.OnNext(value);
                }
                return true;
            };
        });

        public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) => source.Subscribe(new Observer<T>(onNext));
    }

    public class BehaviorSubject<T> : IObservable<T>, IObserver<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public BehaviorSubject(T defaultValue) { Value = defaultValue; }

        public T Value { get; private set; }

        public void OnNext(T value)
        {
            Value = value;
            foreach (var observer in observers.ToArray())
                observer.OnNext(value);
        }

        /// <summary>
        /// Both do nothing in this stub; UniRx's BehaviorSubject forwards errors and completion to
        /// its observers and then ends.
        /// </summary>
        public void OnError(Exception error) { }
        public void OnCompleted() { }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            observers.Add(observer);
            observer.OnNext(Value);
            return new Subscription(() => observers.Remove(observer));
        }
    }

    internal sealed class FrameSource<T> : IObservable<T>
    {
        private readonly Func<IObserver<T>, Func<bool>> start;

        public FrameSource(Func<IObserver<T>, Func<bool>> start) { this.start = start; }

        public IDisposable Subscribe(IObserver<T> observer)
        {
            var live = true;
            var poll = start(observer);
            Engine.AddUpdate(() => live && poll());
            return new Subscription(() => live = false);
        }
    }

    internal sealed class Observer<T> : IObserver<T>
    {
        private readonly Action<T> onNext;

        public Observer(Action<T> onNext) { this.onNext = onNext; }

        public void OnNext(T value) => onNext(value);
        public void OnError(Exception error) => throw error;
        public void OnCompleted() { }
    }

    internal sealed class Subscription : IDisposable
    {
        private readonly Action dispose;

        public Subscription(Action dispose) { this.dispose = dispose; }

        public void Dispose() => dispose();
    }
}
