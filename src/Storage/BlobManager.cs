/*
 * Wraps an Azure Blob Storage account to manage containers and the blobs inside them. Most
 * operations first check that a container exists by listing every container in the account. They
 * return null, false or an empty string instead of throwing, and treat any exception as failure.
 * Uploads create the container on demand, name the blob from an optional directory plus the file
 * name with a .png suffix, and return a URL built from the container and blob name. Deletes work
 * on one blob or on everything under a directory.
 */
namespace CalriNix.Storage
{
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.WindowsAzure.Storage;
    using Microsoft.WindowsAzure.Storage.Blob;
    using System.Web;

    public class BlobManager
    {
        private readonly CloudStorageAccount blobAccount;
        private readonly CloudBlobClient blobClient;

        public BlobManager(string connString)
        {
            blobAccount = CloudStorageAccount.Parse(connString);
            blobClient = blobAccount.CreateCloudBlobClient();
        }

        public CloudBlobContainer GetContainer(string containerName)
        {
            // Returns null for a missing container rather than a reference, so callers must check
            // the result before using it.
            if (!DoesContainerExist(containerName))
                return null;

            return blobClient.GetContainerReference(containerName);
        }

        public bool CreateContainer(string containerName)
        {
            bool isSucc = true;

            try
            {
                var container = blobClient.GetContainerReference(containerName);
                // New containers get container-level public access, so their blobs and their
                // listing can be read anonymously.
                container.Create(BlobContainerPublicAccessType.Container);
            }
            catch
            {
                isSucc = false;
            }

            return isSucc;
        }

        public bool DeleteContainer(string containerName)
        {
            bool isSucc = true;
            // A container that is already absent counts as a successful delete.
            if (!DoesContainerExist(containerName))
                return isSucc;

            try
            {
                var cloudBlobContainer = GetContainer(containerName);
                cloudBlobContainer.Delete();
            }
            catch
            {
                isSucc = false;
            }

            return isSucc;
        }

        private bool DoesContainerExist(string containerName)
        {
            bool isExist = true;

            try
            {
                // Compares names exactly against every container in the account; if the listing
                // itself throws, the container is reported as missing, so callers return null or
                // try to create it.
                IEnumerable<CloudBlobContainer> containers = blobClient.ListContainers();
                isExist = containers.Any(one => one.Name == containerName);
            }
            catch
            {
                isExist = false;
            }

            return isExist;
        }

        private CloudBlobDirectory GetDirectory(CloudBlobContainer container, string dirName)
        {
            if (container == null)
                return null;

            return container.GetDirectoryReference(dirName);
        }

        private bool DoesDirectoryExist(CloudBlobContainer container, string dirName)
        {
            bool isSucc = true;
            try
            {
                isSucc = container.GetDirectoryReference(dirName) != null;
            }
            catch
            {
                isSucc = false;
            }
            return isSucc;
        }

        public List<IListBlobItem> GetBlobList(string containerName)
        {
            if (!DoesContainerExist(containerName))
                return null;

            CloudBlobContainer container = GetContainer(containerName);
            // Passing false turns flat listing off, so only the top level is returned and nested
            // blobs show up as directory items rather than as individual blobs.
            return container.ListBlobs(null, false).ToList();
        }

        public List<string> GetBlobUrlList(string containerName)
        {
            if (!DoesContainerExist(containerName))
                return null;

            CloudBlobContainer container = GetContainer(containerName);
            List<string> urlList = new List<string>();
            // Directory entries from this non-flat listing are included too, each adding its own
            // URI to the list.
            foreach (IListBlobItem item in container.ListBlobs())
            {
                urlList.Add(item.Uri.ToString());
            }

            return urlList;

        }

        public List<IListBlobItem> GetBlobList(string containerName, string dirName)
        {
            if (!DoesContainerExist(containerName))
                return null;

            CloudBlobContainer container = GetContainer(containerName);
            if (!DoesDirectoryExist(container, dirName))
                return null;

            CloudBlobDirectory dir = GetDirectory(container, dirName);

            return dir.ListBlobs().ToList();
        }

        public List<string> GetBlobUrlList(string containerName, string dirName)
        {
            if (!DoesContainerExist(containerName))
                return null;

            CloudBlobContainer container = GetContainer(containerName);
            if (!DoesDirectoryExist(container, dirName))
                return null;

            CloudBlobDirectory dir = GetDirectory(container, dirName);
            List<string> urlList = new List<string>();
            foreach (IListBlobItem item in dir.ListBlobs())
            {
                urlList.Add(item.Uri.ToString());
            }
            return urlList;

        }

        public string PutBlob(string containerName, string fileName, HttpPostedFileBase content, string dirName = null)
        {
            string blobUri = string.Empty;
            try
            {
                if (!DoesContainerExist(containerName))
                    CreateContainer(containerName);

                // With a directory the name becomes dir\file; for example dirName "logo" and
                // fileName "a" give the blob "logo\a.png" once the suffix below is added.
                string blobName = (dirName == null ? fileName : string.Format(@"{0}\{1}", dirName, fileName));

                CloudBlobContainer container = GetContainer(containerName);

                // ".png" is appended whatever the upload is, but the posted content type is still
                // copied onto the blob.
                CloudBlockBlob blob = container.GetBlockBlobReference(blobName + ".png");
                blob.Properties.ContentType = content.ContentType;
                blob.UploadFromStream(content.InputStream);

                // The URL is built from a fixed host plus the container and blob name, not from
                // the blob's own URI; any failure above returns an empty string instead.
                blobUri = string.Format("http://mediastore.example/{0}/{1}", containerName, blob.Name);
            }
            catch
            {
                blobUri = string.Empty;
            }

            return blobUri;
        }

        public bool DeleteBlob(string containerName, string blobName, string dirName = null)
        {
            bool isSucc = true;

            try
            {
                CloudBlobContainer container = GetContainer(containerName);

                // blobName must include any suffix, such as the .png that PutBlob adds. With a
                // directory, the blob is looked up under that directory's prefix. DeleteIfExists
                // lets a missing blob still count as success.
                if (string.IsNullOrEmpty(dirName))
                {
                    container.GetBlockBlobReference(blobName).DeleteIfExists();
                }
                else
                {
                    container.GetDirectoryReference(dirName).GetBlockBlobReference(blobName).DeleteIfExists();
                }
            }
            catch
            {
                isSucc = false;
            }

            return isSucc;
        }

        public bool DeleteAllBlob(string containerName, string dirName)
        {
            try
            {
                var container = GetContainer(containerName);
                // A null dirName lists from the container root. Flat listing (true) walks every
                // nested level, so all blobs under the prefix are deleted. A missing container
                // makes both lookups return null, and the resulting exception makes the method
                // return false.
                var blobList = GetDirectory(container, dirName ?? string.Empty).ListBlobs(true);
                // Each item is cast to CloudBlockBlob; a blob of another type throws, which stops
                // the loop and returns false with the remaining blobs left in place.
                foreach (CloudBlockBlob item in blobList)
                {
                    container.GetBlockBlobReference(item.Name).DeleteIfExists();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
