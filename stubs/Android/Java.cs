// Stand-in for Mono.Android's Java.Lang, Java.Interop, Java.Util and Java.IO: the Java peer base class, UUID,
// Locale and plain files over the host's file system.
//
// Java.IO.File follows Java's rules: File(parent, child) joins the two with one separator (a leading '/' of the
// child does not make it absolute), CanonicalPath resolves "." and "..", Length() is 0 for a missing file.
using System;
using System.Globalization;
using System.IO;
using Android.Runtime;

namespace Java.Interop
{
    public interface IJavaPeerable
    {
    }
}

namespace Java.Lang
{
    public class Object : IJavaObject, Java.Interop.IJavaPeerable, IDisposable
    {
        Class javaClass;

        // The Java class of this peer; its Name is the .NET type's full name (as ComponentName.ClassName is).
        public Class Class
        {
            get { return javaClass ?? (javaClass = new Class(GetType())); }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public sealed class Class
    {
        internal Class(Type type)
        {
            Name = type.FullName;
        }

        public string Name { get; }
    }

    public class SecurityException : System.Exception
    {
        public SecurityException(string message)
            : base(message)
        {
        }
    }
}

namespace Java.Util
{
    public sealed class UUID : Java.Lang.Object
    {
        readonly Guid value;

        UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name)
        {
            // Guid.Parse also accepts forms that Java rejects, such as braces or 32 digits without
            // hyphens, and it fails with a FormatException where Java's UUID.fromString throws an
            // IllegalArgumentException.
            return new UUID(Guid.Parse(name));
        }

        public override string ToString()
        {
            return value.ToString("D");
        }
    }

    public sealed class Locale : Java.Lang.Object, Java.IO.ISerializable
    {
        readonly string tag;

        Locale(string tag)
        {
            this.tag = tag;
        }

        // The host's current culture, written as Java does ("en_US").
        public static Locale Default
        {
            // A .NET culture with a script, such as zh-Hans-CN, becomes zh_Hans_CN here, unlike
            // Java's Locale.toString, which writes zh_CN_#Hans.
            get { return new Locale(CultureInfo.CurrentCulture.Name.Replace('-', '_')); }
        }

        public override string ToString()
        {
            return tag;
        }
    }
}

namespace Java.IO
{
    public interface ISerializable : IJavaObject
    {
    }

    public class File : Java.Lang.Object, ISerializable
    {
        readonly string path;

        public File(string pathname)
        {
            path = Normalize(pathname ?? throw new ArgumentNullException(nameof(pathname)));
        }

        public File(File parent, string child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            if (parent == null)
            {
                path = Normalize(child);
            }
            else
            {
                path = Normalize(parent.path + Separator + child);
            }
        }

        public static string Separator
        {
            get { return "/"; }
        }

        public string AbsolutePath
        {
            get { return Path.IsPathRooted(path) ? path : Normalize(Directory.GetCurrentDirectory() + Separator + path); }
        }

        public string CanonicalPath
        {
            // Path.GetFullPath resolves "." and ".." only as text, whereas Java's getCanonicalPath
            // also resolves symbolic links.
            get { return Path.GetFullPath(AbsolutePath); }
        }

        public bool Exists()
        {
            return System.IO.File.Exists(path) || Directory.Exists(path);
        }

        public bool Delete()
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                    return true;
                }
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, false);
                    return true;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return false;
        }

        public long Length()
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0;
        }

        public override string ToString()
        {
            return path;
        }

        // Java collapses repeated separators and drops a trailing one.
        static string Normalize(string pathname)
        {
            // Backslashes become separators here, whereas Java on Android treats a backslash as an
            // ordinary character in a file name.
            var text = pathname.Replace('\\', '/');
            while (text.Contains("//"))
            {
                text = text.Replace("//", "/");
            }
            if (text.Length > 1 && text.EndsWith("/", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text;
        }
    }

    public class FileOutputStream : Java.Lang.Object
    {
        readonly FileStream stream;

        public FileOutputStream(File file)
        {
            stream = new FileStream(file.ToString(), FileMode.Create, FileAccess.Write);
        }

        public void Write(byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }

        public void Close()
        {
            stream.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            stream.Dispose();
        }
    }

    public class FileInputStream : Java.Lang.Object
    {
        readonly FileStream stream;

        public FileInputStream(File file)
        {
            stream = new FileStream(file.ToString(), FileMode.Open, FileAccess.Read);
        }

        // Reads up to buffer.Length bytes; -1 at the end of the file, as Java answers.
        public int Read(byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int read = stream.Read(buffer, total, buffer.Length - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            return total == 0 && buffer.Length > 0 ? -1 : total;
        }

        public void Close()
        {
            stream.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            stream.Dispose();
        }
    }
}
