/*
 * A coroutine streams the URL straight into the file and reports a progress fraction once per
 * frame while the request runs.
 */
using System.Collections;
using UnityEngine.Networking;

namespace Framework.Util
{
    /// <summary>
    /// 下载文件，带进度；失败时isLoadError为true并回调错误
    /// </summary>
    public class LoadFile
    {
        /// <summary>
        /// Shared by every call and reset at the start of each Load, so its value reflects
        /// whichever download set it last.
        /// </summary>
        public static bool isLoadError = false;

        public static IEnumerator Load(string url, string path, InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadError loadError, long totalLength)
        {
            isLoadError = false;
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.downloadHandler = new DownloadHandlerFile(path);
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    // Progress is bytes received over the caller's expected size, so 512 of 2048
                    // bytes reports 0.25. A totalLength of 0 or less keeps it at 0, and it is not
                    // clamped if more bytes arrive than expected.
                    loadProgress?.Invoke(totalLength > 0 ? request.downloadedBytes * 1f / totalLength : 0, "下载中");
                    yield return null;
                }
                if (!string.IsNullOrEmpty(request.error))
                {
                    isLoadError = true;
                    loadError?.Invoke("下载失败：" + request.error);
                    yield break;
                }
                // Reached only on success, because a failure leaves earlier without a final
                // progress call.
                loadProgress?.Invoke(1, "下载完成");
            }
        }
    }
}
