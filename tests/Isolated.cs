/*
 * Runs a test body from a second copy of the test assembly, loaded into its own
 * AssemblyLoadContext together with its dependencies. Run finds the body's method in that copy by
 * metadata token and invokes it there. Context resolves dependencies through the test assembly's
 * dependency file, except xunit, which stays with the runner. The assembly attribute runs tests
 * one at a time.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaTix.Tests
{
    // Runs a test body with the app, its stand-ins and the server loaded afresh, so that the app's static state
    // (database, services, Application.Current, MessagingCenter, the Android host) starts new for every test.
    public static class Isolated
    {
        public static async Task Run(Func<Task> body)
        {
            var method = body.Method;
            // A lambda that captures variables keeps them in fields of its declaring type. The
            // copy invoked in the new context would never see those values, so such bodies are
            // refused.
            if (method.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length > 0)
            {
                throw new ArgumentException("the test body must not capture variables");
            }
            var context = new Context(typeof(Isolated).Assembly.Location);
            var assembly = context.LoadFromAssemblyPath(typeof(Isolated).Assembly.Location);
            // Both loads come from the same file, so the body's metadata token names the same
            // method in the copy.
            var copy = (MethodInfo)assembly.ManifestModule.ResolveMethod(method.MetadataToken);
            // For an instance method, the copy's static "<>9" field supplies the instance when it
            // exists; otherwise a new instance of the copy's declaring type is made.
            object target = copy.IsStatic ? null : copy.DeclaringType.GetField("<>9", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                ?? Activator.CreateInstance(copy.DeclaringType);
            try
            {
                await (Task)copy.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the body's own exception with its original stack, so a failing
                // assertion reports itself rather than the reflection wrapper.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        sealed class Context : AssemblyLoadContext
        {
            readonly AssemblyDependencyResolver resolver;

            public Context(string path) : base("test")
            {
                resolver = new AssemblyDependencyResolver(path);
            }

            protected override Assembly Load(AssemblyName name)
            {
                // Null defers to the default context, so Assert and its exception types are the
                // runner's own and failures are recognised.
                if (name.Name.StartsWith("xunit"))
                {
                    return null;
                }
                var path = resolver.ResolveAssemblyToPath(name);
                // Names the dependency file cannot resolve also fall back to the default context.
                return path == null ? null : LoadFromAssemblyPath(path);
            }

            protected override IntPtr LoadUnmanagedDll(string name)
            {
                var path = resolver.ResolveUnmanagedDllToPath(name);
                // Unmanaged libraries resolve the same way; IntPtr.Zero falls back to the default
                // lookup.
                return path == null ? IntPtr.Zero : LoadUnmanagedDllFromPath(path);
            }
        }
    }
}
