// Stand-in for the Android OS's activity and service lifecycles (part of AndroidHost, Host.cs).
//
// Lifecycles: Context.StartActivity creates the activity and runs OnCreate(null), OnStart, OnResume (the one below
// is paused first and stopped after; a NoHistory one is then destroyed; ClearTop finishes the existing instance
// and those above it). StartService creates the service once (OnCreate) and runs OnStartCommand each time;
// BindService creates it if needed (AutoCreate), runs OnBind once (OnRebind after an OnUnbind that returned true)
// and calls the connection's OnServiceConnected; UnbindService of the last client runs OnUnbind; StopService or
// StopSelf, once no client is bound, runs OnDestroy. As on Android, these requests are queued and run one after
// the other: a request made from inside a lifecycle method runs after that method returns; a request from outside
// runs before the call returns (an exception thrown by the app's code comes out of that call).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Util;

namespace Android
{
    public static partial class AndroidHost
    {
        // ---- activities ----

        internal static void StartActivity(Context from, Intent intent)
        {
            var type = intent.ComponentType ?? FindComponent(typeof(Activity), intent.Action);
            if (type == null || !typeof(Activity).IsAssignableFrom(type))
            {
                lock (gate)
                {
                    externalIntents.Add(intent);
                }
                Log.Info("ActivityManager", "START u0 {act=" + intent.Action + " dat=" + intent.Data + " typ=" + intent.Type + "} (another app)");
                return;
            }
            Post(() => PerformLaunch(intent, type));
        }

        static void PerformLaunch(Intent intent, Type type)
        {
            // A ClearTop launch always finishes the existing instance and creates a new one.
            // Android instead keeps that instance and delivers the intent to OnNewIntent when
            // SingleTop is also set.
            if ((intent.Flags & ActivityFlags.ClearTop) != 0)
            {
                List<Activity> cleared;
                lock (gate)
                {
                    int index = activities.FindLastIndex(a => a.GetType() == type);
                    cleared = index < 0 ? new List<Activity>() : activities.Skip(index).Reverse().ToList();
                }
                foreach (var old in cleared)
                {
                    old.Finishing = true;
                    if (old.State == ActivityState.Resumed)
                    {
                        old.PerformPause();
                    }
                    if (old.State == ActivityState.Paused || old.State == ActivityState.Started)
                    {
                        old.PerformStop();
                    }
                    Destroy(old);
                }
            }

            var previous = TopActivity;
            if (previous != null && previous.State == ActivityState.Resumed)
            {
                previous.PerformPause();
            }

            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            // NoHistory is taken only from the ActivityAttribute, whereas Android also applies it
            // when the intent carries ActivityFlags.NoHistory.
            activity.NoHistory = attribute != null && attribute.NoHistory;
            lock (gate)
            {
                activities.Add(activity);
            }
            Log.Info("ActivityManager", "START u0 {cmp=" + PackageName + "/" + type.FullName + "}");
            activity.PerformCreate(null);
            if (!activity.Finishing)
            {
                activity.PerformStart();
            }
            if (!activity.Finishing)
            {
                activity.PerformResume();
            }
            if (activity.Finishing)
            {
                FinishNow(activity);
                return;
            }
            if (previous != null && previous.State == ActivityState.Paused)
            {
                previous.PerformStop();
                if (previous.NoHistory || previous.Finishing)
                {
                    Destroy(previous);
                }
            }
        }

        internal static void RequestFinish(Activity activity)
        {
            Post(() => FinishNow(activity));
        }

        static void FinishNow(Activity activity)
        {
            if (activity.State == ActivityState.Destroyed || activity.State == ActivityState.New)
            {
                return;
            }
            bool wasTop = TopActivity == activity;
            if (activity.State == ActivityState.Resumed)
            {
                activity.PerformPause();
            }
            Activity below = null;
            if (wasTop)
            {
                lock (gate)
                {
                    int index = activities.IndexOf(activity);
                    below = index > 0 ? activities[index - 1] : null;
                }
                if (below != null)
                {
                    if (below.State == ActivityState.Stopped)
                    {
                        below.PerformStart();
                    }
                    below.PerformResume();
                }
            }
            if (activity.State == ActivityState.Paused || activity.State == ActivityState.Started || activity.State == ActivityState.Created)
            {
                activity.PerformStop();
            }
            Destroy(activity);
        }

        static void Destroy(Activity activity)
        {
            if (activity.State == ActivityState.Destroyed)
            {
                return;
            }
            activity.PerformDestroy();
            lock (gate)
            {
                activities.Remove(activity);
            }
        }

        internal static void DispatchLifecycle(Action<Application.IActivityLifecycleCallbacks> call)
        {
            var app = Application;
            if (app == null)
            {
                return;
            }
            foreach (var callback in app.LifecycleCallbacks)
            {
                call(callback);
            }
        }

        // ---- services ----

        internal static ComponentName StartService(Intent intent)
        {
            var type = ServiceType(intent);
            if (type == null)
            {
                return null;
            }
            Post(() =>
            {
                var service = RunningOrCreate(type, true);
                service.Started = true;
                service.StartId++;
                service.OnStartCommand(intent, 0, service.StartId);
            });
            return new ComponentName(PackageName, type.FullName);
        }

        internal static bool StopService(Intent intent)
        {
            var type = ServiceType(intent);
            if (type == null)
            {
                return false;
            }
            bool running;
            lock (gate)
            {
                running = services.Any(s => s.GetType() == type);
            }
            Post(() =>
            {
                var service = Running(type);
                if (service != null)
                {
                    service.Started = false;
                    DestroyIfIdle(service);
                }
            });
            return running;
        }

        internal static void StopSelf(Service service)
        {
            Post(() =>
            {
                service.Started = false;
                DestroyIfIdle(service);
            });
        }

        internal static bool BindService(Intent intent, IServiceConnection connection, Bind flags)
        {
            var type = ServiceType(intent);
            if (type == null)
            {
                return false;
            }
            Post(() =>
            {
                var service = RunningOrCreate(type, (flags & Bind.AutoCreate) != 0);
                if (service == null)
                {
                    // Without AutoCreate and with no running instance, the connection is dropped
                    // and never connected, even though the call already returned true. Android
                    // keeps such a binding and connects it once the service is started.
                    return;
                }
                service.Connections.Add(connection);
                // OnBind runs once per service, for the first intent only, and every later client
                // gets that same binder. Android calls OnBind again for an intent that is not
                // filter-equal to one already bound.
                if (!service.BinderFetched)
                {
                    service.BindIntent = intent;
                    service.Binder = service.OnBind(intent);
                    service.BinderFetched = true;
                }
                else if (service.Connections.Count == 1 && service.WantsRebind)
                {
                    service.WantsRebind = false;
                    service.OnRebind(intent);
                }
                if (service.Binder != null)
                {
                    connection.OnServiceConnected(new ComponentName(PackageName, type.FullName), service.Binder);
                }
            });
            return true;
        }

        internal static void UnbindService(IServiceConnection connection)
        {
            Post(() =>
            {
                Service service;
                lock (gate)
                {
                    service = services.FirstOrDefault(s => s.Connections.Contains(connection));
                }
                if (service == null)
                {
                    // A connection that is unknown or already unbound is ignored here, whereas
                    // Android's unbindService throws an IllegalArgumentException (Service not
                    // registered).
                    return;
                }
                service.Connections.Remove(connection);
                if (service.Connections.Count == 0)
                {
                    service.WantsRebind = service.OnUnbind(service.BindIntent);
                    DestroyIfIdle(service);
                }
            });
        }

        static Type ServiceType(Intent intent)
        {
            var type = intent.ComponentType ?? FindComponent(typeof(Service), intent.Action);
            if (type == null || !typeof(Service).IsAssignableFrom(type))
            {
                Log.Warn("ActivityManager", "Unable to start service " + (intent.Action ?? intent.ComponentType?.FullName) + ": not found");
                return null;
            }
            return type;
        }

        static Service Running(Type type)
        {
            lock (gate)
            {
                return services.FirstOrDefault(s => s.GetType() == type);
            }
        }

        static Service RunningOrCreate(Type type, bool create)
        {
            var service = Running(type);
            if (service != null || !create)
            {
                return service;
            }
            service = (Service)Activator.CreateInstance(type);
            lock (gate)
            {
                services.Add(service);
            }
            Log.Info("ActivityManager", "Start service " + PackageName + "/" + type.FullName);
            service.OnCreate();
            return service;
        }

        static void DestroyIfIdle(Service service)
        {
            if (service.Started || service.Connections.Count > 0)
            {
                return;
            }
            lock (gate)
            {
                if (!services.Remove(service))
                {
                    return;
                }
            }
            if (service.Foreground)
            {
                service.StopForeground(true);
            }
            service.OnDestroy();
        }
    }
}
