/*
 * Fetches text, bytes, asset bundles and textures over HTTP or from local files, and hands each
 * result to a caller-supplied callback whose first argument is the requested path or URL. Most
 * public entry points start a private coroutine on the Driver passed to the constructor, so they
 * return at once and the callback fires in a later frame; LoadConfigContent uses Driver.Instance
 * instead. When a download is an asset bundle, the coroutine reads what it needs, calls back, then
 * unloads the bundle with Unload(false) so objects already loaded survive. DownloadGzipData
 * instead makes a blocking HttpWebRequest on the calling thread.
 */
namespace Init.Update
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using GameLoader.IO;
    using UnityEngine;
    using UnityEngine.Networking;

    internal class HttpWrappr
    {
        public static HttpWrappr instance;
        private Driver driver;
        private string url;

        /// <summary>
        /// The stored driver hosts the coroutines started by the LoadWww methods, and destroying it
        /// stops them before their callbacks run.
        /// </summary>
        public HttpWrappr(Driver driver)
        {
            this.driver = driver;
        }

        /// <summary>
        /// Uses the static Driver.Instance, not the driver given to the constructor, as the
        /// coroutine host; results arrive through the three outcomes of LoadFromWRequest.
        /// </summary>
        public void LoadConfigContent(string url, Action<string, string, string> callback)
        {
            Driver.Instance.StartCoroutine(this.LoadFromWRequest(url, callback));
        }

        /// <summary>
        /// Blocks until the whole response body is in memory and returns the raw bytes as received;
        /// nothing here decompresses them. Any failure, including a timeout or an HTTP error status
        /// that makes GetResponse throw, is logged and becomes null, so callers must check for
        /// null.
        /// </summary>
        public byte[] DownloadGzipData(string url)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Stream stream = null;
            MemoryStream memoryStream = null;
            try
            {
                GC.Collect();
                request = (HttpWebRequest) WebRequest.Create(url);
                // Both timeouts are in milliseconds, so a stalled connect or read gives up after
                // three seconds.
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.Proxy = null;
                request.KeepAlive = false;
                response = (HttpWebResponse) request.GetResponse();
                stream = response.GetResponseStream();
                memoryStream = new MemoryStream();
                int count = 0;
                byte[] buffer = new byte[4096];
                // Read returns 0 only at the end of the stream, so the loop copies every chunk of
                // up to 4096 bytes until the body is exhausted.
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memoryStream.Write(buffer, 0, count);
                }
                return memoryStream.ToArray();
            }
            catch (Exception exception)
            {
                Debug.LogError("DownloadGzipData Error:url=" + url + ",error=" + exception.Message);
                return null;
            }
            finally
            {
                // Runs on success and on failure alike, closing the buffer, the response stream
                // and the response, then aborting the request; each null check is needed because
                // an early exception leaves later objects unset.
                if (memoryStream != null)
                {
                    memoryStream.Close();
                }
                memoryStream = null;
                if (stream != null)
                {
                    stream.Close();
                }
                stream = null;
                if (response != null)
                {
                    response.Close();
                }
                response = null;
                if (request != null)
                {
                    request.Abort();
                }
                request = null;
            }
        }

        /// <summary>
        /// Decodes the blocking download as UTF-8. A null download makes GetString throw
        /// ArgumentNullException, which the catch reports as (url, null, message). An empty body
        /// instead retries through LoadWwwText, whose callback comes in a later frame.
        /// </summary>
        private void DownloadGzipString(string url, Action<string, string, string> callback)
        {
            try
            {
                string str = Encoding.UTF8.GetString(this.DownloadGzipData(url));
                if (!string.IsNullOrEmpty(str))
                {
                    if (callback != null)
                    {
                        callback(url, str, string.Empty);
                    }
                }
                else
                {
                    this.LoadWwwText(url, callback);
                }
            }
            catch (Exception exception)
            {
                GameLoader.DriverLogger.Error(string.Format("文件:{0} LoadBytes [Fail],reason:{1}", url, exception.Message), true);
                if (callback != null)
                {
                    callback(url, null, exception.Message);
                }
            }
        }

        /// <summary>
        /// Loads the bundle's assets one by one in the order GetAllAssetNames lists them and
        /// returns the first TextAsset, or null if there is none. Every asset checked before the
        /// match is also loaded.
        /// </summary>
        private TextAsset GetTextAsset(AssetBundle assetBundle)
        {
            string[] assetNames = assetBundle.GetAllAssetNames();
            for (int i = 0; i < assetNames.Length; i++)
            {
                UnityEngine.Object asset = assetBundle.LoadAsset(assetNames[i]);
                if (asset is TextAsset)
                {
                    return asset as TextAsset;
                }
            }
            return null;
        }

        /// <summary>
        /// The callback gets (path, content bytes, raw download bytes). With isBytes true, or when
        /// the download is not an asset bundle, both byte arguments are the raw download; otherwise
        /// the first is the bytes of the bundle's first TextAsset.
        /// </summary>
        private System.Collections.IEnumerator LoadBytes(string filePath, Action<string, byte[], byte[]> callback, bool isBytes)
        {
            WWW www = new WWW(filePath);
            yield return www;
            try
            {
                if (!isBytes)
                {
                    if (www.assetBundle)
                    {
                        TextAsset textAsset = this.GetTextAsset(www.assetBundle);
                        if (callback != null)
                        {
                            // A bundle without any TextAsset makes textAsset null and throws here, so
                            // the callback then receives nulls from the catch, which unloads the bundle.
                            callback(filePath, textAsset.bytes, www.bytes);
                        }
                        // Unload(false) frees the bundle but keeps objects already loaded from it,
                        // such as textAsset, and it runs only after the callback has used the
                        // bytes.
                        www.assetBundle.Unload(false);
                        // Clearing www marks success. If the callback itself throws first, www is
                        // still set, so the catch unloads the bundle and then calls the callback a
                        // second time with nulls.
                        www = null;
                    }
                    else
                    {
                        if (callback != null)
                        {
                            callback(filePath, www.bytes, www.bytes);
                        }
                        www = null;
                    }
                }
                else
                {
                    if (callback != null)
                    {
                        callback(filePath, www.bytes, www.bytes);
                    }
                    www = null;
                }
            }
            catch (Exception exception)
            {
                GameLoader.DriverLogger.Error(string.Format("文件:{0} LoadBytes [Fail],reason:{1}", filePath, exception.Message), true);
                if (www != null && www.assetBundle)
                {
                    www.assetBundle.Unload(false);
                }
                if (callback != null)
                {
                    callback(filePath, null, null);
                }
            }
        }

        private System.Collections.IEnumerator LoadBytesWithError(string filePath, Action<string, byte[], byte[], string> callback, bool isBytes)
        {
            WWW www = new WWW(filePath);
            yield return www;
            try
            {
                if (string.IsNullOrEmpty(www.error))
                {
                    if (!isBytes)
                    {
                        if (www.assetBundle)
                        {
                            TextAsset textAsset = this.GetTextAsset(www.assetBundle);
                            if (callback != null)
                            {
                                callback(filePath, textAsset.bytes, www.bytes, null);
                            }
                            www.assetBundle.Unload(false);
                            www = null;
                        }
                        else
                        {
                            if (callback != null)
                            {
                                callback(filePath, www.bytes, www.bytes, null);
                            }
                            www = null;
                        }
                    }
                    else
                    {
                        if (callback != null)
                        {
                            callback(filePath, www.bytes, www.bytes, null);
                        }
                        www = null;
                    }
                }
                else
                {
                    if (callback != null)
                    {
                        callback(filePath, www.bytes, www.bytes, www.error);
                    }
                    www = null;
                }
            }
            catch (Exception exception)
            {
                GameLoader.DriverLogger.Error(string.Format("Exception: 文件:{0} LoadBytesWithError [Fail],reason:{1}", filePath, exception.Message), true);
                if (www != null && www.assetBundle)
                {
                    www.assetBundle.Unload(false);
                }
                if (callback != null)
                {
                    callback(filePath, null, null, exception.ToString());
                }
                www = null;
            }
        }

        /// <summary>
        /// Passes only the raw bytes, with no asset bundle handling and no logging. A download
        /// error or any exception gives (path, null), and a callback that throws runs again with
        /// null.
        /// </summary>
        private System.Collections.IEnumerator LoadBytesForSpecial(string filePath, Action<string, byte[]> callback)
        {
            WWW www = new WWW(filePath);
            yield return www;
            try
            {
                if (www.error != null)
                {
                    if (callback != null)
                    {
                        callback(filePath, null);
                    }
                }
                else if (callback != null)
                {
                    callback(filePath, www.bytes);
                }
                www = null;
            }
            catch (Exception)
            {
                if (callback != null)
                {
                    callback(filePath, null);
                }
            }
        }

        /// <summary>
        /// The callback must not be null, since it is invoked with no check and no try block.
        /// Success gives (url, text, empty string) and failure gives (url, null, error).
        /// </summary>
        private System.Collections.IEnumerator LoadFromWWW(string url, Action<string, string, string> callback)
        {
            WWW www = new WWW(url);
            yield return www;
            if (www.error != null)
            {
                callback(url, null, www.error);
            }
            else
            {
                callback(url, www.text, string.Empty);
            }
        }

        /// <summary>
        /// The callback must not be null. A transport error gives (url, null, error), and status
        /// 200 gives the body text with an empty error. Any other status is an error, so a 404
        /// gives (url, null, "responseCode:404") and a 204 also counts as a failure. The using
        /// block disposes the request after the callback returns.
        /// </summary>
        private System.Collections.IEnumerator LoadFromWRequest(string url, Action<string, string, string> callback)
        {
            using (UnityWebRequest www = UnityWebRequest.Get(url))
            {
                // UnityWebRequest.timeout is in seconds, so this matches the three-second limits
                // on the blocking path.
                www.timeout = 3;
                www.useHttpContinue = true;
                yield return www.Send();
                if (www.error != null)
                {
                    callback(url, null, www.error);
                }
                else if (www.responseCode == 200L)
                {
                    callback(url, www.downloadHandler.text, string.Empty);
                }
                else
                {
                    callback(url, null, "responseCode:" + www.responseCode);
                }
            }
        }

        /// <summary>
        /// Returns the text of the bundle's main asset when the download is an asset bundle, and
        /// the plain response text otherwise. Failures are logged, and the callback gets (path,
        /// null, message).
        /// </summary>
        private System.Collections.IEnumerator LoadText(string filePath, Action<string, string, string> callback)
        {
            WWW www = new WWW(filePath);
            yield return www;
            try
            {
                if (www.assetBundle)
                {
                    if (callback != null)
                    {
                        // Throws when the bundle's main asset is not a TextAsset, and the catch
                        // unloads the bundle and reports it to the callback.
                        callback(filePath, (www.assetBundle.mainAsset as TextAsset).text, string.Empty);
                    }
                    www.assetBundle.Unload(false);
                    www = null;
                }
                else
                {
                    if (callback != null)
                    {
                        callback(filePath, www.text, string.Empty);
                    }
                    www = null;
                }
            }
            catch (Exception exception)
            {
                GameLoader.DriverLogger.Error(string.Format("文件:{0} LoadText [Fail],reason:{1}", filePath, exception.Message), true);
                if (www != null && www.assetBundle)
                {
                    www.assetBundle.Unload(false);
                }
                if (callback != null)
                {
                    callback(filePath, null, exception.Message);
                }
            }
        }

        /// <summary>
        /// Tries the bytes from FileUtils.LoadByteFile first and builds the bundle from memory
        /// asynchronously. When that returns null, it falls back to a WWW request on a file URL.
        /// Either way the callback gets the bundle's main asset as a Texture2D, or null.
        /// </summary>
        private System.Collections.IEnumerator LoadTexture2DInLocal(string filePath, Action<string, Texture2D> callback)
        {
            byte[] assetBytes = FileUtils.LoadByteFile(filePath);
            if (assetBytes != null)
            {
                AssetBundleCreateRequest abCreateRequest = AssetBundle.LoadFromMemoryAsync(assetBytes);
                yield return abCreateRequest;
                // A failed load gives a null assetBundle, and the callback then receives null.
                if (abCreateRequest.isDone && abCreateRequest.assetBundle)
                {
                    if (callback != null)
                    {
                        // The as-cast yields null when the main asset is not a Texture2D. The
                        // explicit cast in the fallback branch throws instead, and its catch also
                        // reports null.
                        callback(filePath, abCreateRequest.assetBundle.mainAsset as Texture2D);
                    }
                    abCreateRequest.assetBundle.Unload(false);
                }
                else if (callback != null)
                {
                    callback(filePath, null);
                }
            }
            else
            {
                filePath = (Application.isEditor ? "file:///" : "file://") + filePath;
                WWW www = new WWW(filePath);
                yield return www;
                try
                {
                    if (www.assetBundle)
                    {
                        if (callback != null)
                        {
                            callback(filePath, (Texture2D) www.assetBundle.mainAsset);
                        }
                        www.assetBundle.Unload(false);
                        www = null;
                    }
                    else
                    {
                        if (callback != null)
                        {
                            callback(filePath, null);
                        }
                        www = null;
                    }
                }
                catch (Exception exception)
                {
                    GameLoader.DriverLogger.Error(string.Format("文件:{0} LoadTexture2D [Fail],reason:{1}", filePath, exception.Message), true);
                    if (callback != null)
                    {
                        callback(filePath, null);
                    }
                }
            }
        }

        /// <summary>
        /// Each of these wrappers returns at once, and the matching coroutine runs on the stored
        /// driver and calls back in a later frame.
        /// </summary>
        public void LoadWwwData(string filePath, Action<string, byte[], byte[]> callback, bool isBytes)
        {
            this.driver.StartCoroutine(this.LoadBytes(filePath, callback, isBytes));
        }

        public void LoadWwwDataWithError(string filePath, Action<string, byte[], byte[], string> callback, bool isBytes)
        {
            this.driver.StartCoroutine(this.LoadBytesWithError(filePath, callback, isBytes));
        }

        public void LoadWwwDataForSpecial(string filePath, Action<string, byte[]> callback)
        {
            this.driver.StartCoroutine(this.LoadBytesForSpecial(filePath, callback));
        }

        private void LoadWwwText(string filePath, Action<string, string, string> callback)
        {
            this.driver.StartCoroutine(this.LoadText(filePath, callback));
        }

        public void LoadWwwTexture2DInLocal(string filePath, Action<string, Texture2D> callback)
        {
            this.driver.StartCoroutine(this.LoadTexture2DInLocal(filePath, callback));
        }
    }
}
