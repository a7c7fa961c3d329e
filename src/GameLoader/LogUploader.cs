/*
 * Posts error text to a remote endpoint as a form, signed with a digest of a server id, a force
 * flag, a timestamp and a key read from Driver.Instance. A lazily created single instance holds
 * the target address and an on/off switch. UploadBug checks both, then runs the upload as a
 * coroutine on Driver.Instance, while the static helpers format the parts that feed the digest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Init.Update;
using GameLoader.IO;

namespace GameLoader
{
    public class LogUploader
    {
        private LogUploader()
        {
            UploadLogUrl = "http://toolsweb.example/head/error.php";
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static LogUploader GetInstance()
        {
            if (s_instance == null)
            {
                s_instance = new LogUploader();
            }
            return s_instance;
        }

        /// <summary>
        /// Returns silently when uploads are off, the address is empty or no Driver instance
        /// exists; otherwise the request runs later in a coroutine, so the caller gets no result.
        /// </summary>
        public void UploadBug(string message)
        {
            if (!NeedUploadLog)
            {
                return;
            }
            
            if (!string.IsNullOrEmpty(UploadLogUrl) && Driver.Instance != null)
            {
                Driver.Instance.StartCoroutine(DoUploadBug(message, true));
            }
        }

        /// <summary>
        /// Builds the form only after the current frame ends; UploadBug always passes true, so
        /// force is "1".
        /// </summary>
        private IEnumerator DoUploadBug(string bug, bool isMustUpload)
        {
            yield return new WaitForEndOfFrame();

            WWWForm form = new WWWForm();
            string serverId = "0";
            string force = isMustUpload ? "1" : "0";
            string time = GetTimestamp().ToString();
            // The key is never posted and only enters the digest: server "0", force "1", time
            // "12345" and key bytes {7, 8} hash the text "01123457,8".
            string key = LogUploader.PackArray(GetUploadNumber(), LIST_SEPARATOR);
            string md5 = FileUtils.CreateMD5(LogUploader.StringConcat(serverId, force, time, key));
            form.AddField("serverId", serverId);
            form.AddField("bug", bug);
            form.AddField("force", force);
            form.AddField("time", time);
            form.AddField("verify", md5);

            WWW w = new WWW(UploadLogUrl, form);
            yield return w;

            if(w.error != null)
            {
                Debug.LogError("upload log error:" + w.error);
            }
            else
            {
                Debug.Log("upload log:" + w.text);
            }
            w.Dispose();
        }

        public byte[] GetUploadNumber()
        {
            return Driver.Instance.downloadKey;
        }

        /// <summary>
        /// Whole seconds from the start of 1970 to now, with both ends in local time; the cast
        /// drops the fraction.
        /// </summary>
        public static ulong GetTimestamp()
        {
            DateTime dateTime = DateTime.Now;
            DateTime dateTimeStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            return (ulong)(dateTime - dateTimeStart).TotalSeconds;
        }

        /// <summary>
        /// Writes each byte in decimal followed by the separator, then trims the last one, so {1,
        /// 20, 3} gives "1,20,3" and an empty array gives an empty string.
        /// </summary>
        public static string PackArray(byte[] array, char listSeparator = LIST_SEPARATOR)
        {
            List<byte> byteList = new List<byte>();
            byteList.AddRange(array);
            if (byteList.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < byteList.Count; i++)
            {
                stringBuilder.AppendFormat("{0}{1}", byteList[i], listSeparator);
            }
            stringBuilder.Remove(stringBuilder.Length - 1, 1);
            return stringBuilder.ToString();
        }

        public static string StringConcat(params object[] paras)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < paras.Length; i++) stringBuilder.Append(paras[i]);
            return stringBuilder.ToString();
        }

        private const char LIST_SEPARATOR = ',';
        private static LogUploader s_instance = null;
        public string UploadLogUrl;
        public bool NeedUploadLog = true;

    }
}
