/*
 * Runs both managers against live services: it caches and reads back a typed object and a plain
 * string, then creates a blob container, uploads two files (one into a virtual directory), lists,
 * deletes and finally removes the container. The optional first argument gives the Redis host and
 * the optional second the storage connection string; without them the Redis default is used
 * together with the local storage emulator. Each storage step prints the manager's return value,
 * so the run shows which calls succeeded.
 */
namespace CalriNix.Example
{
    using System;
    using System.IO;
    using System.Text;
    using System.Web;
    using CalriNix.Cache;
    using CalriNix.Storage;

    /// <summary>
    /// Marked serializable so that it can be stored as a cached object and read back as the same
    /// type.
    /// </summary>
    [Serializable]
    public class Note
    {
        public string Text;
        public int Count;
    }

    // The uploaded file that a web app hands in, here over a MemoryStream.
    public class MemoryFile : HttpPostedFileBase
    {
        public MemoryFile(string contentType, string text)
        {
            ContentType = contentType;
            InputStream = new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        public override string ContentType { get; }

        public override Stream InputStream { get; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var cache = new CacheManager(args.Length > 0 ? args[0] : "127.0.0.1:6379");
            // The last argument is minutes; the cache tests expect the key to expire after about
            // five minutes.
            cache.Set("example:note", new Note { Text = "hello", Count = 3 }, 5);
            var note = cache.Get<Note>("example:note");
            Console.WriteLine("cached for 5 minutes: {0} x{1}", note.Text, note.Count);
            // Reads a key this program never sets, so the output depends on what another client
            // has stored.
            Console.WriteLine("greeting: {0}", cache.Get("greeting"));

            var blobs = new BlobManager(args.Length > 1 ? args[1] : "UseDevelopmentStorage=true");
            Console.WriteLine("container created: {0}", blobs.CreateContainer("example"));
            Console.WriteLine("uploaded: {0}", blobs.PutBlob("example", "a", new MemoryFile("image/png", "first")));
            Console.WriteLine("uploaded: {0}", blobs.PutBlob("example", "b", new MemoryFile("image/png", "second"), "dir"));
            Console.WriteLine("container lists: {0}", string.Join(" ", blobs.GetBlobUrlList("example")));
            Console.WriteLine("dir lists: {0}", string.Join(" ", blobs.GetBlobUrlList("example", "dir")));
            // The blob is named "a.png" because PutBlob stored "a" under that name, adding ".png".
            Console.WriteLine("a.png deleted: {0}", blobs.DeleteBlob("example", "a.png"));
            Console.WriteLine("dir emptied: {0}", blobs.DeleteAllBlob("example", "dir"));
            Console.WriteLine("blobs left: {0}", blobs.GetBlobList("example").Count);
            Console.WriteLine("container deleted: {0}", blobs.DeleteContainer("example"));
        }
    }
}
