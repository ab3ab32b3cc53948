// Stand-in for Mono.Android's Android.Runtime (JNI handle marker types, resource-id fix-up) and Android.Util
// (Log, written to the console as "D/tag: message"; DisplayMetrics of the host's screen).
//
// Stub-only API: AndroidHost.DisplayMetrics (Host.cs) is the one screen every Resources answers with.
using System;

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public interface IJavaObject
    {
    }

    public static class ResourceIdManager
    {
        // The generated Resource classes call this from their static constructors; ids are already final here.
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        static readonly object gate = new object();

        public static int Debug(string tag, string msg)
        {
            return Write("D", tag, msg);
        }

        public static int Debug(string tag, string format, params object[] args)
        {
            return Write("D", tag, Format(format, args));
        }

        public static int Info(string tag, string msg)
        {
            return Write("I", tag, msg);
        }

        public static int Warn(string tag, string msg)
        {
            return Write("W", tag, msg);
        }

        public static int Error(string tag, string msg)
        {
            return Write("E", tag, msg);
        }

        public static int Error(string tag, string format, params object[] args)
        {
            return Write("E", tag, Format(format, args));
        }

        /// <summary>
        /// A bad format string gives the format followed by the arguments, where Mono.Android's Log
        /// hands it to string.Format and throws.
        /// </summary>
        static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " " + string.Join(" ", args);
            }
        }

        static int Write(string level, string tag, string msg)
        {
            var line = level + "/" + tag + ": " + msg;
            lock (gate)
            {
                Console.WriteLine(line);
            }
            return line.Length;
        }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }

        public int HeightPixels { get; set; }

        public float Density { get; set; }
    }
}
