// Stand-in for the YooAsset package, plain: a package reads its manifest, a text file on the update
// server with a line "bundle|size|tag,tag" a bundle, and keeps its bundles in the cache folder
// Catchfish_Data/yoo/<package>/. A downloader fetches the listed bundles that the cache lacks.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace YooAsset
{
    public enum EOperationStatus
    {
        None,
        Succeed,
        Failed,
    }

    /// <summary>A coroutine yields an operation until its work has run.</summary>
    public class AsyncOperationBase : IEnumerator
    {
        protected IEnumerator work;
        public EOperationStatus Status { get; internal set; }
        public string Error { get; internal set; }

        public object Current => work?.Current;
        public bool MoveNext() => work != null && work.MoveNext();
        public void Reset() { }
    }

    public class YooAssets
    {
        static readonly Dictionary<string, ResourcePackage> packages = new Dictionary<string, ResourcePackage>();

        public static ResourcePackage CreatePackage(string packageName)
        {
            // Creating a name that already exists replaces the earlier package here; YooAsset
            // throws for an existing package name.
            return packages[packageName] = new ResourcePackage(packageName);
        }

        public static ResourcePackage GetPackage(string packageName) => packages[packageName];
    }

    public class ResourcePackage
    {
        readonly string packageName;
        internal string hostServer;
        internal List<string[]> bundles = new List<string[]>();

        internal ResourcePackage(string packageName)
        {
            this.packageName = packageName;
        }

        internal string CacheFolder => Application.dataPath + "/yoo/" + packageName + "/";

        /// <summary>Reads the manifest at hostServer/manifest.txt; the bundles lie beside it.</summary>
        public InitializationOperation InitializeAsync(string hostServer)
        {
            this.hostServer = hostServer;
            return new InitializationOperation(this);
        }

        public ResourceDownloaderOperation CreateResourceDownloader(string[] tags, int downloadingMaxNumber, int failedTryAgain, int timeout)
        {
            // downloadingMaxNumber and timeout are ignored in this stub, which fetches one bundle
            // at a time with no timeout; in YooAsset they cap the number of concurrent downloads
            // and set the request timeout.
            return new ResourceDownloaderOperation(this, bundles.Where(bundle => !IsCached(bundle) && (tags == null || bundle[2].Split(',').Intersect(tags).Any())), failedTryAgain);
        }

        public ResourceDownloaderOperation CreateResourceDownloader(int downloadingMaxNumber, int failedTryAgain, int timeout)
        {
            return CreateResourceDownloader(null, downloadingMaxNumber, failedTryAgain, timeout);
        }

        /// <summary>Deletes the cache files that the manifest no longer lists.</summary>
        public AsyncOperationBase ClearUnusedCacheFilesAsync()
        {
            // This stub deletes the files at once and returns an operation that has already
            // succeeded, whereas YooAsset does the clearing as the operation runs.
            if (Directory.Exists(CacheFolder))
            {
                foreach (string file in Directory.GetFiles(CacheFolder).Where(file => !bundles.Any(bundle => bundle[0] == Path.GetFileName(file))))
                    File.Delete(file);
            }
            return new AsyncOperationBase { Status = EOperationStatus.Succeed };
        }

        bool IsCached(string[] bundle)
        {
            FileInfo file = new FileInfo(CacheFolder + bundle[0]);
            return file.Exists && file.Length == long.Parse(bundle[1]);
        }
    }

    public class InitializationOperation : AsyncOperationBase
    {
        internal InitializationOperation(ResourcePackage package)
        {
            work = LoadManifest(package);
        }

        IEnumerator LoadManifest(ResourcePackage package)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(package.hostServer + "/manifest.txt"))
            {
                yield return request.SendWebRequest();
                Error = request.error;
                if (!string.IsNullOrEmpty(Error))
                {
                    Status = EOperationStatus.Failed;
                    yield break;
                }
                package.bundles = request.downloadHandler.text.Split('\n').Select(line => line.Trim().Split('|')).Where(bundle => bundle.Length == 3).ToList();
                Status = EOperationStatus.Succeed;
            }
        }
    }

    public class ResourceDownloaderOperation : AsyncOperationBase
    {
        readonly ResourcePackage package;
        readonly List<string[]> bundles;
        readonly int failedTryAgain;

        internal ResourceDownloaderOperation(ResourcePackage package, IEnumerable<string[]> bundles, int failedTryAgain)
        {
            this.package = package;
            this.bundles = bundles.ToList();
            this.failedTryAgain = failedTryAgain;
        }

        public int TotalDownloadCount => bundles.Count;
        public long TotalDownloadBytes => bundles.Sum(bundle => long.Parse(bundle[1]));

        public void BeginDownload()
        {
            work = Download();
        }

        IEnumerator Download()
        {
            foreach (string[] bundle in bundles)
            {
                for (int i = 0; ; i++)
                {
                    using (UnityWebRequest request = UnityWebRequest.Get(package.hostServer + "/" + bundle[0]))
                    {
                        request.downloadHandler = new DownloadHandlerFile(package.CacheFolder + bundle[0]);
                        yield return request.SendWebRequest();
                        if (string.IsNullOrEmpty(request.error))
                            break;
                        if (i >= failedTryAgain)
                        {
                            Error = request.error;
                            Status = EOperationStatus.Failed;
                            yield break;
                        }
                    }
                }
            }
            Status = EOperationStatus.Succeed;
        }
    }
}
