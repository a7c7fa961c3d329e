// Plain stand-in for Unity's downloads and asset bundles (not Unity): real HTTP through HttpClient, real files
// for file:// URLs and plain paths. Unity's bundle format is the engine's own and is not rebuilt: here a bundle
// is a zip archive whose entries are its assets, in archive order.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    class Download
    {
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        public long code;
        public string reason;
        public byte[] body = new byte[0];
        public string error;

        // With no network every HTTP download fails, as on a device that is offline.
        public static Task<Download> Start(string url, List<KeyValuePair<string, string>> form, int timeout, bool expectContinue)
        {
            // Reads the reachability flag to fail requests when offline, unlike Unity, whose
            // downloads are not stopped by internetReachability.
            bool offline = Application.internetReachability == NetworkReachability.NotReachable;
            return Task.Run(async () =>
            {
                Download result = new Download();
                try
                {
                    if (!url.Contains("://") || url.StartsWith("file:"))
                    {
                        result.body = File.ReadAllBytes(url.Contains("://") ? new Uri(url).LocalPath : url);
                        result.code = 200;
                        return result;
                    }
                    if (offline)
                    {
                        throw new HttpRequestException("Cannot resolve destination host");
                    }
                    HttpRequestMessage request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url);
                    if (form != null)
                    {
                        request.Content = new FormUrlEncodedContent(form);
                    }
                    request.Headers.ExpectContinue = expectContinue;
                    using (CancellationTokenSource cancel = new CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan))
                    using (HttpResponseMessage response = await client.SendAsync(request, cancel.Token))
                    {
                        result.code = (long)response.StatusCode;
                        result.reason = response.ReasonPhrase;
                        result.body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    result.error = "Request timeout";
                }
                catch (Exception e)
                {
                    result.error = e.Message;
                }
                return result;
            });
        }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }

    public class WWW
    {
        readonly Task<Download> download;
        AssetBundle bundle;
        bool bundleRead;

        public WWW(string url)
        {
            download = Download.Start(url, null, 0, false);
        }

        public WWW(string url, WWWForm form)
        {
            download = Download.Start(url, form.fields, 0, false);
        }

        public bool isDone
        {
            get { return download.IsCompleted; }
        }

        // Null on success; the transport failure, or the HTTP status from 400 up.
        public string error
        {
            get { return download.Result.error ?? (download.Result.code >= 400 ? download.Result.code + " " + download.Result.reason : null); }
        }

        public byte[] bytes
        {
            get { return download.Result.body; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        public AssetBundle assetBundle
        {
            get
            {
                if (!bundleRead)
                {
                    bundle = AssetBundle.Read(bytes);
                    bundleRead = true;
                }
                return bundle;
            }
        }

        // Nothing native to release here.
        public void Dispose()
        {
        }
    }

    public class AssetBundle : Object
    {
        readonly List<string> names = new List<string>();
        readonly List<Object> assets = new List<Object>();
        // Entry names of the bundles loaded and not yet unloaded.
        static readonly List<string> loaded = new List<string>();

        // Null for bytes that are no bundle, or whose entries are in a bundle still loaded. Entries ending in .png
        // or .jpg are textures, any other a TextAsset.
        internal static AssetBundle Read(byte[] bytes)
        {
            try
            {
                using (ZipArchive zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
                {
                    AssetBundle bundle = new AssetBundle();
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        if (entry.Name.Length == 0)
                        {
                            continue;
                        }
                        MemoryStream data = new MemoryStream();
                        using (Stream stream = entry.Open())
                        {
                            stream.CopyTo(data);
                        }
                        string extension = Path.GetExtension(entry.Name).ToLowerInvariant();
                        // Image entries become empty textures with no pixel data, unlike Unity,
                        // which loads the image into the texture.
                        Object asset = extension == ".png" || extension == ".jpg" ? new Texture2D() : (Object)new TextAsset(data.ToArray());
                        asset.name = Path.GetFileNameWithoutExtension(entry.Name);
                        bundle.names.Add(entry.FullName);
                        bundle.assets.Add(asset);
                    }
                    if (bundle.names.Any(loaded.Contains))
                    {
                        return null;
                    }
                    loaded.AddRange(bundle.names);
                    return bundle;
                }
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        /// <summary>
        /// The request is complete at once because the bundle is read synchronously, unlike Unity,
        /// where isDone stays false while loading.
        /// </summary>
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest(Read(binary));
        }

        public Object mainAsset
        {
            get { return assets.Count > 0 ? assets[0] : null; }
        }

        public string[] GetAllAssetNames()
        {
            return names.ToArray();
        }

        /// <summary>
        /// The lookup needs the exact full entry name, unlike Unity, which also matches a short
        /// name and ignores case.
        /// </summary>
        public Object LoadAsset(string name)
        {
            int index = names.IndexOf(name);
            return index < 0 ? null : assets[index];
        }

        /// <summary>
        /// The flag is ignored and only this bundle's names and asset list are cleared, unlike
        /// Unity, where true also destroys the objects already loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.RemoveAll(names.Contains);
            names.Clear();
            assets.Clear();
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle assetBundle) : base(null)
        {
            this.assetBundle = assetBundle;
        }

        public AssetBundle assetBundle { get; private set; }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal Task<Download> download;

        public string text
        {
            get { return Encoding.UTF8.GetString(download.Result.body); }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        readonly string url;
        public int timeout;
        public bool useHttpContinue;
        public DownloadHandler downloadHandler = new DownloadHandler();

        UnityWebRequest(string url)
        {
            this.url = url;
        }

        public static UnityWebRequest Get(string url)
        {
            return new UnityWebRequest(url);
        }

        public AsyncOperation Send()
        {
            downloadHandler.download = Download.Start(url, null, timeout, useHttpContinue);
            return new AsyncOperation(downloadHandler.download);
        }

        // Transport failures only; an HTTP status of any kind is in responseCode.
        public string error
        {
            get { return downloadHandler.download.Result.error; }
        }

        public long responseCode
        {
            get { return downloadHandler.download.Result.code; }
        }

        /// <summary>
        /// An empty body, unlike Unity, which releases the request's native resources on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
