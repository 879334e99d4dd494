/*
 * Integration tests for BlobManager that run against the local storage emulator. xUnit creates a
 * new instance for each test, so every test gets its own container named with a fresh GUID, and
 * Dispose removes it afterwards. Names flattens a listing into one string of blob names and
 * directory prefixes, and UploadThree sets up a common layout of one blob at the root and two
 * under "dir".
 */
namespace CalriNix.Tests
{
    using System;
    using System.Linq;
    using CalriNix.Example;
    using CalriNix.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using Xunit;

    public class BlobManagerTests : IDisposable
    {
        private readonly BlobManager blobs = new BlobManager("UseDevelopmentStorage=true");
        private readonly string name = "calrinix-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            blobs.DeleteContainer(name);
        }

        /// <summary>
        /// Listing items are either blobs or virtual directories; blobs give their full name and
        /// directories their prefix ending in "/". A top-level listing of UploadThree's files gives
        /// "dir/ a.png".
        /// </summary>
        private string Names(string dir = null)
        {
            var items = dir == null ? blobs.GetBlobList(name) : blobs.GetBlobList(name, dir);
            return string.Join(" ", items.Select(item => item is CloudBlob blob ? blob.Name : ((CloudBlobDirectory)item).Prefix));
        }

        /// <summary>
        /// Leaves a.png at the root and b.png and c.png under "dir".
        /// </summary>
        private void UploadThree()
        {
            blobs.PutBlob(name, "a", new MemoryFile("image/png", "a"));
            blobs.PutBlob(name, "b", new MemoryFile("image/png", "b"), "dir");
            blobs.PutBlob(name, "c", new MemoryFile("image/png", "c"), "dir");
        }

        [Fact]
        public void Containers_CreateGetAndDelete()
        {
            Assert.True(blobs.CreateContainer(name));
            // Creating a container that already exists returns false.
            Assert.False(blobs.CreateContainer(name));
            Assert.Equal(name, blobs.GetContainer(name).Name);
            Assert.True(blobs.DeleteContainer(name));
            Assert.Null(blobs.GetContainer(name));
            // Deleting a container that is already gone still returns true.
            Assert.True(blobs.DeleteContainer(name));
        }

        [Fact]
        public void PutBlob_CreatesContainerAndStoresFile()
        {
            // The stored name gets ".png" even though the file is JPEG, and the content type comes
            // from the file.
            Assert.Equal("http://mediastore.example/" + name + "/photo.png", blobs.PutBlob(name, "photo", new MemoryFile("image/jpeg", "bytes")));
            Assert.Equal("http://mediastore.example/" + name + @"/dir\photo.png", blobs.PutBlob(name, "photo", new MemoryFile("image/png", "more"), "dir"));
            // With no file nothing is stored and an empty string comes back.
            Assert.Equal("", blobs.PutBlob(name, "none", null));

            var container = blobs.GetContainer(name);
            var blob = container.GetBlockBlobReference("photo.png");
            Assert.Equal("bytes", blob.DownloadText());
            Assert.Equal("image/jpeg", blob.Properties.ContentType);
            Assert.Equal("more", container.GetBlockBlobReference("dir/photo.png").DownloadText());
        }

        [Fact]
        public void Listing_ContainerAndDirectory_NullWhenMissing()
        {
            UploadThree();
            Assert.Equal("dir/ a.png", Names());
            Assert.Equal("dir/b.png dir/c.png", Names("dir"));
            Assert.EndsWith("/" + name + "/dir/b.png", blobs.GetBlobUrlList(name, "dir")[0]);
            // Two entries at the top level: the "dir" directory and a.png.
            Assert.Equal(2, blobs.GetBlobUrlList(name).Count);
            Assert.Null(blobs.GetBlobList("calrinix-missing"));
            Assert.Null(blobs.GetBlobUrlList("calrinix-missing", "dir"));
        }

        [Fact]
        public void DeleteBlob_RemovesIt_FalseWhenContainerMissing()
        {
            UploadThree();
            Assert.True(blobs.DeleteBlob(name, "a.png"));
            Assert.True(blobs.DeleteBlob(name, "b.png", "dir"));
            Assert.Equal("dir/c.png", Names("dir"));
            // "dir" is still listed because c.png remains in it.
            Assert.Equal("dir/", Names());
            Assert.False(blobs.DeleteBlob("calrinix-missing", "a.png"));
        }

        [Fact]
        public void DeleteAllBlob_EmptiesDirectoryOnly_FalseWhenContainerMissing()
        {
            UploadThree();
            blobs.PutBlob(name, "d", new MemoryFile("image/png", "d"), "dir2");
            Assert.True(blobs.DeleteAllBlob(name, "dir"));
            // "dir" disappears from the listing once its blobs are gone, while dir2 and the root
            // blob remain.
            Assert.Equal("dir2/ a.png", Names());
            Assert.False(blobs.DeleteAllBlob("calrinix-missing", "dir"));
        }
    }
}
