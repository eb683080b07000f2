/*
 * Checks and repairs the launcher's core resources before the game starts. StartVerify sets the
 * local and remote roots and starts StartCheck. StartCheck first runs AppUpdate.Check and stops if
 * a new installer is being installed. It then fetches "catalog.dat" with retries, falling back to
 * a local copy, and compares its MD5 with the one cached from the last full success to decide
 * whether existing files need hashing. CheckChangeFiles parses the catalog lines "name|hash|size",
 * queues missing or mismatched files and downloads them with up to 16 concurrent LoadRemoteFile
 * coroutines that share counters. When every file succeeds it records the catalog MD5.
 * Pre-download and the completed callback follow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Common.Util;
using UnityEngine;
using UnityEngine.Networking;

namespace Happy_BuYu
{
    /// <summary>
    /// Pairs a local destination path with the remote URL it is fetched from.
    /// </summary>
    public class WillLoadRemoteFileInfo
    {
        public string localFile;

        public string remoteFile;

        public WillLoadRemoteFileInfo(string localFile, string remoteFile)
        {
            this.localFile = localFile;
            this.remoteFile = remoteFile;
        }
    }

    public class FilesUseable : MonoSingleton<FilesUseable>
    {
        private const string remoteCatalogFileName = "catalog.dat";
        /// <summary>
        /// In non-debug builds this suffix replaces the file extension in remote URLs.
        /// </summary>
        private const string formalSuffix = ".waby123";

        private string localRootPath = "";
        private string remoteRootPath = "";
        private const int retryCount = 5;
        /// <summary>
        /// The first line of this file holds the catalog MD5 from the last run in which every
        /// download succeeded.
        /// </summary>
        private string lastCheckMd5CacheFile = "";
        private string remoteFileMd5 = "";

        /// <summary>
        /// Defaults to true and is cleared only when the cached MD5 matches the remote catalog.
        /// While false, existing files are not hashed.
        /// </summary>
        private bool hasFilesUpdate = true;
        int maxLoadCount = 16;

        /// <summary>
        /// Counters shared with the LoadRemoteFile coroutines: loadingCount is the number in
        /// flight, completeCount the successes and errorCount the files that failed every retry.
        /// </summary>
        int totalCount = 1;
        int completeCount = 1;
        string remoteText;
        public bool isLoadError = false;
        int loadingCount;
        int errorCount;

        ulong totalBytes = 0;
        ulong loadedBytes = 0;


        private InstallerEventDelegate.LoadProgress loadProgressCallback;
        private InstallerEventDelegate.LoadCompeted loadCompetedCallback;
        private InstallerEventDelegate.LoadError loadErrorCallback;


        public void StartVerify(InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadCompeted loadCompeted, InstallerEventDelegate.LoadError loadError)
        {
            loadProgressCallback = loadProgress;
            loadCompetedCallback = loadCompeted;
            loadErrorCallback = loadError;
            hasFilesUpdate = true;
            localRootPath = Global.GetReourceRoot() + "/";
            remoteRootPath = Global.GetRemoteUpdateURL() + "/";

            lastCheckMd5CacheFile = localRootPath + "check_version_md5";

            StartCoroutine(StartCheck());
        }

        /// <summary>
        /// If no catalog text could be obtained, the check stops without the completed callback,
        /// because CheckConfigFile has already reported the error.
        /// </summary>
        private IEnumerator StartCheck()
        {
            yield return AppUpdate.Check(loadProgressCallback, loadErrorCallback);

            if (AppUpdate.hasNewAppVersion)
            {
                yield break;
            }

            //检测配置文件
            yield return CheckConfigFile();
            UnityEngine.Debug.Log("--------5--------:");
            if (string.IsNullOrEmpty(remoteText))
                yield break;
            yield return CheckChangeFiles();

            //预下载
            yield return MonoSingleton<PreDownloadManger>.GetInstance().GetVersionInfo(loadProgressCallback);

            Global.CurrLaunchState = LaunchState.None;
            loadCompetedCallback?.Invoke();
        }

        private IEnumerator CheckConfigFile()
        {
            // Appends the current seconds so each request URL differs over time.
            string filesDatPath = remoteRootPath + remoteCatalogFileName + "?" + Global.GetTotalSeconds();
            bool isError = false;
            UnityEngine.Debug.Log("load remote catalog file path ->" + filesDatPath);
            // The break after the using block leaves the loop after a success; failures either
            // retry or set isError and break.
            for (int i = 0; i < retryCount; i++)
            {
                if (Global.isQuitApp)
                    yield break;
                UnityEngine.Debug.Log("--------1--------");
                using (UnityWebRequest request = UnityWebRequest.Get(filesDatPath))
                {
                    UnityEngine.Debug.Log("--------2--------");
                    yield return request.SendWebRequest();
                    UnityEngine.Debug.Log("--------3--------");
                    if (!request.isDone || !string.IsNullOrEmpty(request.error))
                    {
                        UnityEngine.Debug.Log($"重试({i})->" + filesDatPath);
                        if (i == retryCount - 1)
                        {
                            isError = true;
                            break;
                        }
                        else
                        {
                            yield return new WaitForSeconds(1);
                            continue;
                        }
                    }
                    else
                    {
                        string text = request.downloadHandler.text;
                        UnityEngine.Debug.Log("--------4--------:" + text);
                        remoteFileMd5 = MD5Util.GetMD5String(text);
                        string localMd5 = "";
                        if (File.Exists(lastCheckMd5CacheFile))
                        {
                            string[] checkMd5Text = File.ReadAllLines(lastCheckMd5CacheFile);
                            if (checkMd5Text.Length > 0)
                            {
                                localMd5 = checkMd5Text[0];
                                // Stays true when the cache file is missing or empty, which forces
                                // every existing file to be hashed.
                                hasFilesUpdate = !remoteFileMd5.Equals(localMd5);
                            }
                        }
                        remoteText = request.downloadHandler.text;
                        isError = false;
                    }
                }
                break;
            }
            // If every fetch failed, the catalog is read from localRootPath + "catalog.dat"
            // instead.
            if(isError)
            {
                UnityEngine.Debug.Log("catalog file load error -> read local catalog file content-----");
                
                filesDatPath = localRootPath + remoteCatalogFileName;
                if(File.Exists(filesDatPath))
                {
                    remoteText = File.ReadAllText(filesDatPath);
                    UnityEngine.Debug.Log("read local catalog file content successed---------");
                }
            }
            // Reports an error only when neither the remote nor the local catalog gave any text.
            if (string.IsNullOrEmpty(remoteText))
            {
                if(loadErrorCallback != null)
                loadErrorCallback("配置文件获取失败，请尝试重启客户端或联系客服");
            }
        }

        private IEnumerator CheckChangeFiles()
        {
            // Removes '\r' so that CRLF catalogs split into clean lines.
            string[] lines = remoteText.Replace("\r", "").Split('\n');
            List<WillLoadRemoteFileInfo> willLoadFiles = new List<WillLoadRemoteFileInfo>();
            int len = lines.Length;
            string cacheKeyName = "TodayCache_Num";
            
            // The stored value is the number of days since the Unix epoch of the last scan. It
            // sets how many lines are checked per frame.
            int loadedDaysTime = MyPlayerPrefs.GetInt(cacheKeyName, 0);
            int totalDays = (int)(System.DateTime.UtcNow - new System.DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalDays;
            UnityEngine.Debug.Log("totalDays->" + totalDays);
            // Base 3 on a same-day rerun, else 1, then multiplied by 12 when files must be hashed,
            // or by 64 otherwise. A same-day run with an unchanged catalog checks 192 lines per
            // frame, and a first run of the day that needs hashing checks 12.
            int speed = loadedDaysTime == totalDays ? 3 : 1;
            if (hasFilesUpdate)
            {
                speed *= 12;
            }
            else
            {
                speed *= 64;
            }
            for (int i = 0; i < len; i++)
            {
                if (Global.isQuitApp)
                    yield break;
                loadProgressCallback.Invoke(i * 1.0f / len, $"核心资源本地文件校验中（{i}/{len}）");
                if (i % speed == 0)
                    yield return null;
                string line = lines[i];
                if (string.IsNullOrEmpty(line))
                    continue;
                string [] temp= line.Split('|');
                if (temp.Length < 3)
                    continue;
                string crc = temp[1];
                string fileName = temp[0];
                string localFilePath = localRootPath + fileName;
                // An existing file is accepted without hashing when the catalog is unchanged.
                // Otherwise its MD5 must equal field 1.
                if (File.Exists(localFilePath))
                {
                    if(!hasFilesUpdate)
                        continue;
                    var localMd5 = MD5Util.GetFileMd5(localFilePath);
                    if (crc.Equals(localMd5))
                    {
                        continue;
                    }
                }
                string fileRemoteFullPath;
                // Debug flags fetch the plain path. Otherwise the text after the last '.' is
                // replaced by formalSuffix, so "data/a b.bytes" becomes "data/a%20b" followed by
                // the suffix.
                if (Global.IsDebug || Global.IsDebugYoo || Global.IsDebugYunYing)
                {
                    fileRemoteFullPath = remoteRootPath + fileName.Replace(" ", "%20");
                }
                else
                {
                    string wholeFileName = fileName.Replace(" ", "%20");
                    int index = wholeFileName.LastIndexOf('.');
                    if(index > -1)
                    {
                        wholeFileName = wholeFileName.Substring(0, index);
                        fileRemoteFullPath = remoteRootPath + wholeFileName + formalSuffix;
                    }
                    else
                        fileRemoteFullPath = remoteRootPath + wholeFileName;
                }
                

                willLoadFiles.Add(new WillLoadRemoteFileInfo(localFilePath, fileRemoteFullPath));

                // The size is added only when field 2 parses as an unsigned number.
                if (ulong.TryParse(temp[2], out ulong fileSize))
                {
                    totalBytes += fileSize;
                }
            }

            UnityEngine.Debug.Log("--------6--------:");
            loadProgressCallback.Invoke(1, $"核心资源本地文件校验中（{len}/{len}）");
            // Stored after the scan, so later runs on the same day use faster pacing.
            MyPlayerPrefs.SetInt(cacheKeyName, totalDays);
            yield return new WaitForSeconds(Time.deltaTime * 0.5f);
            totalCount = willLoadFiles.Count;
            completeCount = 0;
            if (totalCount > 0)
            {
                loadProgressCallback.Invoke(0, $"核心资源文件下载中({0}/{totalCount})");
            }
            // Runs until every queued file has either succeeded or failed.
            while (completeCount + errorCount < totalCount)
            {
                if (Global.isQuitApp)
                    yield break;
                // Fills the free slots. The start value is read once, so with 10 files in flight
                // up to 6 new coroutines start; each raises loadingCount as soon as it starts.
                for (int i = loadingCount; i < maxLoadCount; i++)
                {
                    if (willLoadFiles.Count == 0)
                        break;
                    WillLoadRemoteFileInfo fileInfo = willLoadFiles[0];
                    willLoadFiles.RemoveAt(0);
                    StartCoroutine(LoadRemoteFile(fileInfo));
                }
                // The first final failure reports the error and ends this loop, but downloads
                // already started keep running.
                if (isLoadError && loadErrorCallback != null)
                {
                    loadErrorCallback("部分文件更新失败，请尝试重启客户端或联系客服");
                    yield break;
                }
                yield return null;
                // Progress counts both successes and failures; 30 done and 2 failed of 64 reports
                // 0.5.
                loadProgressCallback.Invoke((completeCount + errorCount) * 1f / totalCount, $"已下载：({completeCount}/{totalCount})");
            }
            Debug.Log($"complete check and load resource（totalCount->{totalCount}>errorCount: {errorCount}");
            if (totalCount > 0)
            {
                loadProgressCallback.Invoke(1, $"核心资源文件下载中({completeCount}/{totalCount})");
            }
            yield return new WaitForSeconds(0.2f);
            if (errorCount > 0 && loadErrorCallback != null)
            {
                loadErrorCallback("部分文件更新失败，请尝试重启客户端或联系客服");
                yield break;
            }
            // The catalog MD5 is written only when every file succeeded, so any failure forces a
            // full re-check next time.
            if (completeCount >= totalCount)
            {
                IOHelper.WriteFileReset(lastCheckMd5CacheFile, remoteFileMd5);
            }
        }

        /// <summary>
        /// Makes up to five attempts, each with a new time-stamped URL and a one-second pause after
        /// a failure. It writes the body over any existing file and updates the shared counters on
        /// success or after the last failure.
        /// </summary>
        private IEnumerator LoadRemoteFile(WillLoadRemoteFileInfo info)
        {
            loadingCount++;
            bool isSuccess = false;
            for (int i = 1; i <= retryCount; i++)
            {
                if(Global.isQuitApp)
                    yield break;

                string url = info.remoteFile + "?" + Global.GetTotalSeconds();
                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    yield return request.SendWebRequest();
                    if (!request.isDone || !string.IsNullOrEmpty(request.error))
                    {
                        Debug.Log($"下载失败({i}次)->" + info.remoteFile);
                        if (i == retryCount)
                        {
                            isLoadError = true;
                            break;
                        }
                        else
                        {
                            yield return new WaitForSeconds(1);
                            continue;
                        }
                    }
                    else
                    {
                        string path = info.localFile;
                        // Creates the folder up to the last '/'; localFile always has one because
                        // localRootPath ends with "/".
                        IOHelper.CreateDirectory(path.Substring(0, path.LastIndexOf("/")));
                        if (File.Exists(path))
                            File.Delete(path);
                        using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
                        {
                            fileStream.Write(request.downloadHandler.data, 0, request.downloadHandler.data.Length);
                            fileStream.Close();
                        }
                        // Checks that the file exists after writing; if not, the attempt is
                        // retried like a failed download.
                        if (!File.Exists(path))
                        {
                            Debug.Log($"保存失败({i}次)->" + info.remoteFile);
                            if (i == retryCount)
                            {
                                isLoadError = true;
                                break;
                            }
                            else
                            {
                                yield return new WaitForSeconds(1);
                                continue;
                            }
                        }
                        completeCount += 1;
                        loadingCount -= 1;
                        isSuccess = true;
                        // Counts the bytes actually received, not the catalog size.
                        loadedBytes += request.downloadedBytes;
                    }
                }
                break;
            }
            // Reached after the last attempt fails, or when the loop exits early because the
            // application is quitting.
            if (!isSuccess)
            {
                errorCount += 1;
                loadingCount -= 1;
            }
        }
    }
}
