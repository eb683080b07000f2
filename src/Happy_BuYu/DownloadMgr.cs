/*
 * Downloads game resources for a list of modules, and only for files that have changed. StartLoad
 * stores the callbacks, sets the remote and local roots, loads the cached module-to-MD5 map and
 * starts ChceckLoad. ChceckLoad runs three phases in order. First it fetches each module's ".crc"
 * manifest and keeps only modules whose manifest MD5 differs from the cache. Next it compares each
 * kept manifest line with the locally saved manifest and with the files on disk to build the
 * download list. Last it downloads each module with up to 16 concurrent coroutines and saves the
 * updated manifest. The coroutines share byte counters, an in-flight request list and an error
 * flag, and the completed callback fires only when no file failed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Text;
using System.IO;
using System;
using Common.Util;
using Framework.Util;

namespace Happy_BuYu
{
    public class DownloadMgr : MonoSingleton<DownloadMgr>
    {
        /// <summary>
        /// Per-module state. Both CheckLoadInfoFiles and the scheduler in LoadSingModuleFiles, with
        /// its LoadSingleFile coroutines, read and update it.
        /// </summary>
        class ModuleResInfo
        {
            public string moduleName;
            public string fileName;//crc文件
            public string remoteRoot;//crc文件远程存放文件夹
            public string localRoot;//资源文件存放路径
            public string remoteConfText = "";
            public string localConfText = "";

            public string localConfFile = "";
            /// <summary>
            /// Manifest lines, each parsed as "path|crc|size" by CheckLoadInfoFiles.
            /// </summary>
            public string[] remoteLines = new string[0];

            public int totalFileCount = 0;
            public ulong totalBytes = 0;
            public ulong preloadFileTotalBytes = 0;
            public ulong loadBytes = 0;
            /// <summary>
            /// willLoadTotal, completedCount and parallelCount drive the scheduler loop. The loop
            /// ends when completedCount reaches willLoadTotal, and parallelCount counts the
            /// requests in flight.
            /// </summary>
            public int willLoadTotal = 0;
            public int competedErrorCount = 0;
            public int completedCount = 0;//下载完成数量
            public int parallelCount = 0; //并行下载数量

            public string MD5 = "";
            public List<FileResInfo> fileResInfos = new List<FileResInfo>();
            public List<FileResInfo> preloadFileResInfos = new List<FileResInfo>();

            public bool completed = false;

            /// <summary>
            /// Manifest lines for files that are confirmed present or freshly downloaded. This is
            /// the partial manifest written when the module did not finish cleanly.
            /// </summary>
            public StringBuilder localStr;

            /// <summary>
            /// Writes the full remote manifest only when the module is marked completed with no
            /// errors; otherwise it writes localStr, so the next run treats only the recorded lines
            /// as up to date. localStr must already be set by CheckLoadInfoFiles, or ToString is
            /// called on null.
            /// </summary>
            public void WriteSaveConf()
            {
                if (this.completed && this.competedErrorCount == 0)
                {
                    File.WriteAllText(this.localConfFile, this.remoteConfText);
                }
                else
                {
                    File.WriteAllText(this.localConfFile, this.localStr.ToString());
                }
            }
        }

        /// <summary>
        /// One manifest entry to download. request is set while the download is in flight, so the
        /// speed calculation can read downloadedBytes.
        /// </summary>
        class FileResInfo
        {
            public ModuleResInfo moduleResInfo;
            public UnityWebRequest request;
            public string line;
            public string path;
            public string crc;
            public ulong size;
        }

        /// <summary>
        /// Downloads currently in flight across all LoadSingleFile coroutines. Each entry is added
        /// for each attempt and removed on failure or when the file finishes.
        /// </summary>
        private List<FileResInfo> fileResInfos = new List<FileResInfo>();
        private List<ModuleResInfo> moduleResInfos = new List<ModuleResInfo>();
        private InstallerEventDelegate.LoadProgress loadProgressCallback;
        private InstallerEventDelegate.LoadCompeted loadCompetedCallback;
        private string[] moduleNamesArray;


        private string resRoot;//保存根目录
        private string remoteRoot;//远程根目录
        private int totalFileCount = 0;//游戏文件总数量
        private int currentCheckedCount = 0;//当前已检查数量
        private ulong totalBytes = 0;
        private ulong preloadFileTotalBytes = 0;
        private ulong loadedBytes = 0;

        /// <summary>
        /// Number of attempts per file before the whole load is treated as failed.
        /// </summary>
        private int retryCount = 5;

        /// <summary>
        /// Set when a file fails every retry. It stops the scheduler and the module loop and
        /// suppresses the completed callback.
        /// </summary>
        private bool isError = false;//错误结束
        private bool isErrorStop = false;//短暂停止循环

        //缓存模块MD5key
        private Dictionary<string, string> cacheModuleMD5Key = new Dictionary<string, string>();
        //下载预加载文件列表
        private List<string> preloadList = new List<string>();



        /// <summary>
        /// Stops every coroutine on this component, including the scheduler and any running file
        /// downloads.
        /// </summary>
        public void StopLoad()
        {
            StopAllCoroutines();
        }

        public void StartLoad(List<string> moduleNamesArray, InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadCompeted loadCompeted)
        {
            loadProgressCallback = loadProgress;
            loadCompetedCallback = loadCompeted;
            this.moduleNamesArray = moduleNamesArray.ToArray();

            // An empty module list completes at once without any network access.
            if(moduleNamesArray == null || moduleNamesArray.Count == 0)
            {
                CallLoadCompleted();
                return;
            }


            remoteRoot = Global.GetRemoteUpdateURL() + "/package/";
            resRoot = Global.GetReourceRoot() + "/Catchfish_Data/bundle/data/";
            ReadLocalModuleKey();
            StartCoroutine(ChceckLoad());
        }

        /// <summary>
        /// Each line is "name|md5". Lines with fewer than two parts are skipped, and a later
        /// duplicate name overwrites an earlier one; "core|abc" stores "abc" under "core".
        /// </summary>
        void ReadLocalModuleKey()
        {
            string path = this.resRoot + "module";
            if (File.Exists(path))
            {
                string[] result = File.ReadAllLines(path);
                foreach (var item in result)
                {
                    if (string.IsNullOrEmpty(item))
                    {
                        continue;
                    }

                    string[] contentKey = item.Split('|');
                    if (contentKey.Length < 2) continue;
                    this.cacheModuleMD5Key[contentKey[0]] = contentKey[1];
                }
            }
        }

        /// <summary>
        /// The order matters: the manifests must be fetched before files can be compared, and the
        /// comparison must finish before downloads are scheduled.
        /// </summary>
        private IEnumerator ChceckLoad()
        {
            yield return CheckLoadConf();//获取远程资源配置文件

            yield return CheckUpdateFiles();//检查所有远程游戏文件 生成须下载列表
            yield return LoadModulePreLoadFiles();
            if (isError)
            {
                yield break;
            }
            CallLoadCompleted();
        }

        /// <summary>
        /// Fetches each distinct module's manifest from remoteRoot + name + ".crc". A failed fetch
        /// skips the module without marking it in loadInfoDict, so a repeated name later in the
        /// list is tried again.
        /// </summary>
        private IEnumerator CheckLoadConf()
        {
            Dictionary<string, bool> loadInfoDict = new Dictionary<string, bool>();
            int moduleNameCount = moduleNamesArray.Length;
            CallLoadProgress(0, $"获取资源网络配置中(0/{moduleNameCount})");
            moduleResInfos.Clear();
            for (int i = 0; i < moduleNameCount; i++)
            {
                if (Global.isQuitApp)
                    break;
                // The fraction counts modules started; the 2nd of 4 modules reports 0.5.
                CallLoadProgress((i + 1f) / moduleNameCount, $"获取资源网络配置中({i + 1}/{moduleNameCount})");
                string moduleName = moduleNamesArray[i];
                if (!loadInfoDict.ContainsKey(moduleName))
                {
                    ModuleResInfo info = new ModuleResInfo();
                    info.moduleName = moduleName;
                    info.fileName = moduleName + ".crc";
                    info.remoteRoot = remoteRoot + moduleName + "/";
                    info.localRoot = resRoot + moduleName + "/";
                    //加载远程文件表
                    using (UnityWebRequest request = UnityWebRequest.Get(remoteRoot + info.fileName))
                    {
                        yield return request.SendWebRequest();
                        if (!request.isDone || request.isHttpError || !string.IsNullOrEmpty(request.error))
                        {
                            UnityEngine.Debug.Log("资源crc未找到：" + (remoteRoot + info.fileName));
                            continue;
                        }
                        info.remoteConfText = request.downloadHandler.text;
                        info.remoteLines = info.remoteConfText.Split('\n');
                        info.MD5 = MD5Util.GetMD5String(info.remoteConfText);
                        // The count includes empty split pieces: a manifest of three entries
                        // ending in "\n" counts 4. The sum covers every fetched module, including
                        // the unchanged ones dropped below.
                        info.totalFileCount = info.remoteLines.Length;
                        totalFileCount += info.totalFileCount;
                    }
                    loadInfoDict[moduleName] = true;

                    //If there is no md5 code, you must download the updated file, or if the md5 code does not match the local read, you must download the updated file
                    if (string.IsNullOrEmpty(info.MD5) || !cacheModuleMD5Key.ContainsKey(moduleName) || cacheModuleMD5Key[moduleName] != info.MD5)
                    {
                        string localConfFile = resRoot + info.fileName;
                        if (File.Exists(localConfFile))
                        {
                            info.localConfText = File.ReadAllText(localConfFile);
                        }
                        info.localConfFile = localConfFile;
                        moduleResInfos.Add(info);
                        yield return null;
                    }
                }
            }

        }

        /// <summary>
        /// Checks each kept module in turn and adds its byte totals to the overall totals that the
        /// download phase uses for progress.
        /// </summary>
        private IEnumerator CheckUpdateFiles()
        {
            CallLoadProgress(0, $"本地资源校对中 ({0}/{totalFileCount})");
            yield return null;
            UnityEngine.Debug.Log("totalBytes " +(totalBytes));
            foreach (var info in moduleResInfos)
            {
                if (Global.isQuitApp)
                    break;
                yield return CheckLoadInfoFiles(info);
                totalBytes += info.totalBytes;
                preloadFileTotalBytes += info.preloadFileTotalBytes;
            }
        }

        /// <summary>
        /// A remote line is skipped only if the identical whole line is in the local manifest and
        /// the file exists under localRoot. Otherwise it is queued, so a changed crc or size field
        /// forces a download; "a.ab|111|20" locally against "a.ab|222|20" remotely is queued.
        /// </summary>
        private IEnumerator CheckLoadInfoFiles(ModuleResInfo moduleResInfo)
        {
            string[] remoteLines = moduleResInfo.remoteLines;

            string[] localLines = moduleResInfo.localConfText.Split('\n');

            Dictionary<string, bool> localLineDict = new Dictionary<string, bool>();
            foreach (var line in localLines)
            {
                localLineDict[line] = true;
            }

            StringBuilder localStr = new StringBuilder(moduleResInfo.remoteConfText.Length);
            // tempId grows only for lines found in the local manifest, but the frame yield below
            // is reached only by queued lines. A queued line therefore yields when the running
            // match count plus one is a multiple of 16.
            var tempId = 1;
            var item = "";
            for (int i = 0; i < remoteLines.Length; i++)
            {
                if (Global.isQuitApp)
                    yield break;
                currentCheckedCount++;
                item = remoteLines[i];
                if (string.IsNullOrWhiteSpace(item))//为空跳过
                    continue;
                string[] temp = item.Split('|');
                if (localLineDict.ContainsKey(item))
                {
                    tempId += 1;
                    if (File.Exists(moduleResInfo.localRoot  + temp[0]))
                    {
                        localStr.Append(item);
                        localStr.Append("\n");
                        continue;
                    }
                }
                FileResInfo tempItemFile = new FileResInfo();
                tempItemFile.moduleResInfo = moduleResInfo;
                tempItemFile.line = item;
                tempItemFile.path = temp[0];
                // Field 1 becomes part of the download URL, and field 2 is the size in bytes used
                // for totals and progress.
                tempItemFile.crc = temp[1];
                tempItemFile.size = ulong.Parse(temp[2]);
                moduleResInfo.fileResInfos.Add(tempItemFile);

                moduleResInfo.totalBytes += tempItemFile.size;

                if (tempId % 16 == 0)
                {
                    yield return null;
                }

                // Progress covers lines across all modules checked so far; 50 of 200 lines reports
                // 0.25.
                CallLoadProgress((currentCheckedCount + 0f) / totalFileCount, $"本地资源校对中 ({currentCheckedCount}/{totalFileCount})");
            }
            // Kept for WriteSaveConf and extended by LoadSingleFile as downloads succeed.
            moduleResInfo.localStr = localStr;
        }

        /// <summary>
        /// Downloads each module's regular file list, since LoadSingModuleFiles is called with its
        /// default false. It writes that module's manifest after the module finishes, and on
        /// isError it stops before writing the failed module's manifest.
        /// </summary>
        private IEnumerator LoadModulePreLoadFiles()
        {
            string totalSizeStr = MathUtil.ByteToString(totalBytes);
            CallLoadProgress(0, "核心资源下载：0MB/" + totalSizeStr + "  速度：0MB/s");
            foreach (var info in moduleResInfos)
            {
                if (Global.isQuitApp)
                    yield break;
                yield return LoadSingModuleFiles(info);
                if (isError)
                {
                    yield break;
                }
                info.WriteSaveConf();
            }
            CallLoadProgress(1, "核心资源下载完成");
        }

        /// <summary>
        /// 开始下载资源
        /// </summary>
        /// <param name="moduleResInfo"></param>
        /// <param name="bPreLoadFile">true 仅下载预加载资源;false 下载除预加载资源</param>
        /// <returns></returns>
        private IEnumerator LoadSingModuleFiles(ModuleResInfo moduleResInfo, bool bPreLoadFile = false)
        {
            // Cap on concurrent downloads within one module.
            int parallelCount = 16;//并行下载数量
            int loadIndex = 0;

            List<FileResInfo> files = bPreLoadFile ? moduleResInfo.preloadFileResInfos : moduleResInfo.fileResInfos;
            int fileCount = files.Count;
            moduleResInfo.willLoadTotal = files.Count;
            moduleResInfo.completedCount = 0;

            float timestamp = Time.realtimeSinceStartup;
            ulong downloadBytesSize = 0;
            ulong downloadSpeed = 0;
            ulong totalBytes = this.totalBytes;
            if (bPreLoadFile) totalBytes = this.preloadFileTotalBytes;
            string totalSizeStr = MathUtil.ByteToString(totalBytes);
            UnityEngine.Debug.Log("下载资源总大小："+ totalSizeStr);
            // Each frame starts at most one new file while below the cap, so the number of
            // concurrent downloads rises by at most one per frame.
            while (moduleResInfo.completedCount < moduleResInfo.willLoadTotal)
            {
                if (loadIndex < fileCount && moduleResInfo.parallelCount < parallelCount)
                {
                    StartCoroutine(LoadSingleFile(files[loadIndex]));
                    // Catches an error already set by an earlier download coroutine.
                    if (isError)
                        yield break;
                    loadIndex++;
                }

                // calculate download speed
                ulong currMultiLoadedBytes = loadedBytes;
                foreach (var info in fileResInfos)
                {
                    if (info.request != null && string.IsNullOrEmpty(info.request.error))
                    {
                        currMultiLoadedBytes += info.request.downloadedBytes;
                    }
                }

                // Recomputed about once a second, or whenever nothing has been counted yet.
                // Example: 3 MB more over 1.5 s gives 2 MB/s.
                if (Time.realtimeSinceStartup - timestamp >= 1 || downloadBytesSize == 0)
                {
                    downloadSpeed = (ulong)((currMultiLoadedBytes - downloadBytesSize) / (Time.realtimeSinceStartup - timestamp));
                    timestamp = Time.realtimeSinceStartup;
                    downloadBytesSize = currMultiLoadedBytes;
                }

                if (totalBytes != 0)
                {
                    string byteSize = MathUtil.ByteToString(downloadBytesSize);
                    string byteSpeed = MathUtil.ByteToString(downloadSpeed);
                    // Remaining time is the bytes left divided by the speed: 10 MB left at 2 MB/s
                    // gives 5 s, and a speed of 0 shows 0.
                    ulong remainSeconds = downloadSpeed > 0 ? (totalBytes - downloadBytesSize) / downloadSpeed : 0;
                    if(bPreLoadFile)
                    CallLoadProgress(currMultiLoadedBytes * 1f / totalBytes, $"核心资源下载：{byteSize}/{totalSizeStr}  速度：{byteSpeed}/s  剩余时间：{remainSeconds}s");
                    else
                        CallLoadProgress(currMultiLoadedBytes * 1f / totalBytes, $"完整资源下载：{byteSize}/{totalSizeStr}  速度：{byteSpeed}/s  剩余时间：{remainSeconds}s");
                }
                yield return null;
            }

        }

        /// <summary>
        /// The URL is the module's remote root, the path with spaces as %20, then "_" and the crc.
        /// Path "ui/a b.ab" with crc "123" ends in "ui/a%20b.ab_123". The body is streamed straight
        /// to the local file by DownloadHandlerFile.
        /// </summary>
        private IEnumerator LoadSingleFile(FileResInfo info)
        {
            var url = info.moduleResInfo.remoteRoot + info.path.Replace(" ", "%20") + "_" + info.crc;
            string newFilePath = info.moduleResInfo.localRoot + "/" + info.path;
            for (int i = 0; i < retryCount; i++)
            {
                if(Global.isQuitApp)
                    yield break;
                using (UnityWebRequest request = UnityWebRequest.Get(url))
                {
                    request.downloadHandler = new DownloadHandlerFile(newFilePath);
                    info.request = request;
                    // parallelCount is raised before the request and lowered after it, so the
                    // scheduler's cap counts only requests in flight.
                    info.moduleResInfo.parallelCount++;
                    fileResInfos.Add(info);
                    yield return request.SendWebRequest();

                    // Counted on success or on the last attempt, so the scheduler loop still ends
                    // when a file finally fails.
                    if (string.IsNullOrEmpty(request.error) || i == retryCount - 1)
                        info.moduleResInfo.completedCount++;
                    info.moduleResInfo.parallelCount--;

                    if (!string.IsNullOrEmpty(request.error))//下载出错
                    {
                        fileResInfos.Remove(info);
                        isErrorStop = true;
                        UnityEngine.Debug.Log("下载失败" + $"({i}次)->" + url);

                        // Final failure: sets isError and shows an alert, and choosing option 1
                        // opens customer service and quits.
                        if (i == retryCount - 1)
                        {
                            isError = true;
                            
                            AlertPanel.Show("文件下载失败，请检查网络或联系客服", (int type) => {
                                if (type == 1)
                                {
                                    Global.OpenCustomerServiceAgent();
                                    Application.Quit();
                                }
                            },false);
                            yield break;
                        }
                        else
                        {
                            // Waits one second, then retries with a new request.
                            yield return new WaitForSeconds(1);
                            continue;
                        }
                    }

                    if (request.isDone && string.IsNullOrEmpty(request.error))//文件下载成功
                    {
                        if (File.Exists(newFilePath))
                        {
                            info.moduleResInfo.localStr.Append(info.line + "\n");

                            // Saves a partial manifest every 8 completions, so an interrupted run
                            // keeps its progress.
                            if (info.moduleResInfo.completedCount % 8 == 0)
                            {
                                info.moduleResInfo.WriteSaveConf();
                            }
                        }
                    }

                    fileResInfos.Remove(info);
                    // Adds the manifest size, not the measured bytes, to the finished-bytes
                    // counter used by progress.
                    loadedBytes += info.size;
                    request.Dispose();
                    yield break;
                }
            }
        }



        /// <summary>
        /// Invokes the progress callback only if one was supplied.
        /// </summary>
        private void CallLoadProgress(float percent, string tips)
        {
            if (loadProgressCallback != null)
            {
                loadProgressCallback.Invoke(percent, tips);
            }
        }

        private void CallLoadCompleted()
        {
            if (loadCompetedCallback != null)
            {
                loadCompetedCallback.Invoke();
            }
        }



    }
}
