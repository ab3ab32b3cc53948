// Stand-in for Plugin.Media: the camera "takes" the picture files that a test or the example supplies.
//
// Stub-only API (for tests and the example):
//   CrossMedia.Pictures.Enqueue(path)   the next TakePhotoAsync copies this file into the app's picture folder
//                                       (<Folder>/<options.Directory>/<options.Name>) and returns it. With nothing
//                                       queued the user cancels the camera: TakePhotoAsync returns null.
//   CrossMedia.Folder                   where pictures are stored; default <LocalApplicationData>/Pictures.
//   CrossMedia.Taken                    paths of the pictures taken so far.
//   The picture is stored as supplied (PhotoSize does not resize it).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small,
        Medium
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }
        public string Name { get; set; }
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            // Read whole, so that callers who never dispose the stream leave no file open.
            return new MemoryStream(File.ReadAllBytes(Path), false);
        }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        static readonly List<string> taken = new List<string>();

        public static MediaImplementation Current { get; } = new MediaImplementation();

        public static ConcurrentQueue<string> Pictures { get; } = new ConcurrentQueue<string>();

        public static string Folder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pictures");

        public static IReadOnlyList<string> Taken
        {
            get { lock (taken) { return taken.ToArray(); } }
        }

        internal static void AddTaken(string path)
        {
            lock (taken)
            {
                taken.Add(path);
            }
        }
    }

    public class MediaImplementation
    {
        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public bool IsCameraAvailable => true;

        public bool IsTakePhotoSupported => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (!CrossMedia.Pictures.TryDequeue(out var source))
            {
                Console.WriteLine("[camera] cancelled (no picture supplied)");
                return Task.FromResult<MediaFile>(null);
            }

            var folder = string.IsNullOrEmpty(options.Directory) ? CrossMedia.Folder : Path.Combine(CrossMedia.Folder, options.Directory);
            Directory.CreateDirectory(folder);
            var name = string.IsNullOrEmpty(options.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
            var target = Path.Combine(folder, name);
            // Like the camera app, never overwrite an earlier picture: IMG.jpg, IMG_1.jpg, ...
            for (int i = 1; File.Exists(target); i++)
            {
                target = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "_" + i + Path.GetExtension(name));
            }
            File.Copy(source, target);
            CrossMedia.AddTaken(target);
            Console.WriteLine("[camera] took " + target);
            return Task.FromResult(new MediaFile(target));
        }
    }
}
