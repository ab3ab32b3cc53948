// Stand-in for Xamarin.Forms (headless): Device, MessagingCenter, DependencyService, ExportRenderer, OnPlatform.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class Device
    {
        public const string Android = "Android";
        public const string iOS = "iOS";

        static readonly List<Uri> openedUris = new List<Uri>();
        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        public static string RuntimePlatform
        {
            get { return Android; }
        }

        // Stub-only: every address given to OpenUri, in order.
        public static IReadOnlyList<Uri> OpenedUris
        {
            get
            {
                lock (openedUris)
                {
                    return openedUris.ToList();
                }
            }
        }

        // There is no UI thread headless: the action runs at once on the calling thread.
        public static void BeginInvokeOnMainThread(Action action)
        {
            action();
        }

        public static Task InvokeOnMainThreadAsync(Action action)
        {
            try
            {
                action();
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
        {
            return funcTask();
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            return funcTask();
        }

        // Runs the callback every interval (on a pool thread) while it returns true.
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ =>
            {
                bool again;
                try
                {
                    again = callback();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Device.StartTimer callback failed: " + ex);
                    again = false;
                }
                lock (timers)
                {
                    if (again && timers.Contains(timer))
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        timers.Remove(timer);
                        timer.Dispose();
                    }
                }
            });
            lock (timers)
            {
                timers.Add(timer);
                timer.Change(interval, Timeout.InfiniteTimeSpan);
            }
        }

        // Stub-only: every pending StartTimer callback runs now, as if its interval had passed (a test need not wait it out).
        public static void FireTimers()
        {
            lock (timers)
            {
                foreach (var timer in timers)
                {
                    timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
                }
            }
        }

        public static void OpenUri(Uri uri)
        {
            lock (openedUris)
            {
                openedUris.Add(uri);
            }
            Console.WriteLine("[OpenUri] " + uri);
        }

        public static double GetNamedSize(NamedSize size, Type targetElementType)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Header:
                    return 14;
                case NamedSize.Title:
                    return 24;
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                default:
                    return 14;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement)
        {
            return GetNamedSize(size, targetElement?.GetType());
        }
    }

    public interface IMessagingCenter
    {
        void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class;

        void Send<TSender>(TSender sender, string message) where TSender : class;

        void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class;

        void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class;

        void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class;

        void Unsubscribe<TSender>(object subscriber, string message) where TSender : class;
    }

    // Publish/subscribe keyed by message text, sender type and argument type (exact types, as given in the type arguments).
    public class MessagingCenter : IMessagingCenter
    {
        sealed class Subscription
        {
            public object Subscriber;
            public object Source;
            public Action<object, object> Callback;
        }

        readonly Dictionary<(string, Type, Type), List<Subscription>> subscriptions = new Dictionary<(string, Type, Type), List<Subscription>>();

        public static IMessagingCenter Instance { get; } = new MessagingCenter();

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
        {
            Instance.Send(sender, message, args);
        }

        public static void Send<TSender>(TSender sender, string message) where TSender : class
        {
            Instance.Send(sender, message);
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
        {
            Instance.Subscribe(subscriber, message, callback, source);
        }

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
        {
            Instance.Subscribe(subscriber, message, callback, source);
        }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
        {
            Instance.Unsubscribe<TSender, TArgs>(subscriber, message);
        }

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
        {
            Instance.Unsubscribe<TSender>(subscriber, message);
        }

        void IMessagingCenter.Send<TSender, TArgs>(TSender sender, string message, TArgs args)
        {
            InnerSend(message, typeof(TSender), typeof(TArgs), sender, args);
        }

        void IMessagingCenter.Send<TSender>(TSender sender, string message)
        {
            InnerSend(message, typeof(TSender), null, sender, null);
        }

        void IMessagingCenter.Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source)
        {
            InnerSubscribe(subscriber, message, typeof(TSender), typeof(TArgs), source, (s, a) => callback((TSender)s, (TArgs)a));
        }

        void IMessagingCenter.Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source)
        {
            InnerSubscribe(subscriber, message, typeof(TSender), null, source, (s, a) => callback((TSender)s));
        }

        void IMessagingCenter.Unsubscribe<TSender, TArgs>(object subscriber, string message)
        {
            InnerUnsubscribe(subscriber, message, typeof(TSender), typeof(TArgs));
        }

        void IMessagingCenter.Unsubscribe<TSender>(object subscriber, string message)
        {
            InnerUnsubscribe(subscriber, message, typeof(TSender), null);
        }

        void InnerSubscribe(object subscriber, string message, Type senderType, Type argsType, object source, Action<object, object> callback)
        {
            if (subscriber == null || callback == null)
            {
                throw new ArgumentNullException(subscriber == null ? nameof(subscriber) : nameof(callback));
            }
            var key = (message, senderType, argsType);
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue(key, out var list))
                {
                    list = new List<Subscription>();
                    subscriptions[key] = list;
                }
                list.Add(new Subscription { Subscriber = subscriber, Source = source, Callback = callback });
            }
        }

        void InnerUnsubscribe(object subscriber, string message, Type senderType, Type argsType)
        {
            lock (subscriptions)
            {
                if (subscriptions.TryGetValue((message, senderType, argsType), out var list))
                {
                    list.RemoveAll(s => ReferenceEquals(s.Subscriber, subscriber));
                }
            }
        }

        void InnerSend(string message, Type senderType, Type argsType, object sender, object args)
        {
            if (sender == null)
            {
                throw new ArgumentNullException(nameof(sender));
            }
            List<Subscription> list;
            var key = (message, senderType, argsType);
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue(key, out list))
                {
                    return;
                }
                list = list.ToList();
            }
            foreach (var subscription in list)
            {
                bool active;
                lock (subscriptions)
                {
                    active = subscriptions[key].Contains(subscription);
                }
                if (active && (subscription.Source == null || ReferenceEquals(subscription.Source, sender)))
                {
                    subscription.Callback(sender, args);
                }
            }
        }
    }

    public enum DependencyFetchTarget
    {
        GlobalInstance,
        NewInstance
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        public Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly Dictionary<Type, Type> implementations = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> globalInstances = new Dictionary<Type, object>();

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            Type implementation;
            lock (implementations)
            {
                if (!implementations.TryGetValue(typeof(T), out implementation))
                {
                    return null;
                }
                if (fetchTarget == DependencyFetchTarget.GlobalInstance)
                {
                    if (!globalInstances.TryGetValue(implementation, out object instance))
                    {
                        instance = Activator.CreateInstance(implementation, true);
                        globalInstances[implementation] = instance;
                    }
                    return (T)instance;
                }
            }
            return (T)Activator.CreateInstance(implementation, true);
        }

        public static void Register<T>() where T : class
        {
            Register(typeof(T), typeof(T));
        }

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            Register(typeof(T), typeof(TImpl));
        }

        // Stub-only (Forms.Init calls it): registers each [assembly: Dependency(typeof(X))] of these assemblies
        // under X and every interface X implements.
        public static void Initialize(params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies.Where(a => a != null).Distinct())
            {
                foreach (var attribute in assembly.GetCustomAttributes<DependencyAttribute>())
                {
                    var implementor = attribute.Implementor;
                    Register(implementor, implementor);
                    foreach (var contract in implementor.GetInterfaces())
                    {
                        Register(contract, implementor);
                    }
                }
            }
        }

        static void Register(Type contract, Type implementation)
        {
            lock (implementations)
            {
                implementations[contract] = implementation;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            HandlerType = handler;
            TargetType = target;
        }

        public Type HandlerType { get; }
        public Type TargetType { get; }
    }

    // XAML <OnPlatform> / {OnPlatform}: the headless device is an Android phone.
    [ContentProperty("Platforms")]
    public class OnPlatform<T>
    {
        T android;
        bool hasAndroid;

        public T Default { get; set; }
        public T iOS { get; set; }
        public IList<On> Platforms { get; } = new List<On>();

        public T Android
        {
            get { return android; }
            set
            {
                android = value;
                hasAndroid = true;
            }
        }

        public static implicit operator T(OnPlatform<T> onPlatform)
        {
            var on = onPlatform.Platforms.FirstOrDefault(p => p.Platform != null && p.Platform.Contains(Device.Android));
            if (on != null)
            {
                return (T)ValueConversion.ConvertTo(on.Value, typeof(T));
            }
            return onPlatform.hasAndroid ? onPlatform.android : onPlatform.Default;
        }
    }

    [ContentProperty("Value")]
    public sealed class On
    {
        public IList<string> Platform { get; set; }
        public object Value { get; set; }
    }
}
