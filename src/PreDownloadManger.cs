/*
 * Runs a zip-based pre-download of resource modules. GetVersionInfo asks the server for a version,
 * a module list, and flags for download, extraction and silent mode. When extraction is requested,
 * it unpacks finished zips before it returns. StartDownload then fetches each module's zip with
 * resumable ranged requests. JudgePackageIsComplete is the shared size check: it sets totaleSize
 * and isComplate, which DownloadFile and StartUnZip read right after waiting on it. GetVersionInfo
 * must run first, because every later step uses the version, module list and flags it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Common.Util;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System.IO;
using Framework.Util;

/// <summary>
/// 静默更新管理
/// </summary>
public class PreDownloadManger : MonoSingleton<PreDownloadManger>
{
    private bool isDownLoadZip = false;//是否需要下载压缩包
    private bool isStartUnZip = false;//是否开启解压
    private bool isComplate = false;//判断当前模块是否下载完成
    /// <summary>
    /// Remote zip size from the last HEAD check. It is reset to 0 before each check and stays 0 if
    /// every attempt fails.
    /// </summary>
    private long totaleSize = 0;//压缩包大小
    /// <summary>
    /// Set only when every version-info request fails.
    /// </summary>
    private bool isError;
    /// <summary>
    /// Forced to true when GetVersionInfo begins, then replaced by the server flag. If every
    /// request fails, it stays true.
    /// </summary>
    public bool IsSilentDownLoadZip { get; private set; } = false;//是否静默更新
    InstallerEventDelegate.LoadProgress progressFun;
    List<string> listDownloadMoudle = new List<string>();//需要下载的模块
    private string version { get; set; }
    /// <summary>
    /// Shared by every retry loop in this class; each loop resets it to 5 before it starts.
    /// </summary>
    private int retryCount = 5;
    private string unZipKey = "ZIP_PASSWORD_PLACEHOLDER";

    //default、scene、sound是区分场景的zip包，内部含有资源清单和资源包，可以近似看作一个unity包
    //PS:默认场景的资源比较大，其他并不多少

    private readonly string downloadUrl = "/prozip/";
    /// <summary>
    /// Zips are saved here as module_version. The .zip extension is added only once a file is ready
    /// to extract. The extraction target is the same folder without the trailing slash.
    /// </summary>
    private readonly string fileSaveZipPath = Happy_BuYu.Global.GetReourceRoot() + "/Catchfish_Data/yoo/";
    private readonly string fileSaveUnZipPath = Happy_BuYu.Global.GetReourceRoot() + "/Catchfish_Data/yoo";

    private class ResponseInfo
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public string version;
        /// <summary>
        /// 是否解压
        /// </summary>
        public int isUnZip;
        /// <summary>
        /// 是否需要下载压缩包
        /// </summary>
        public int isDownLoadZip;
        /// <summary>
        /// 是否静默更新
        /// </summary>
        public int isSilentDownLoadZip;
        /// <summary>
        /// 下载模块
        /// </summary>
        public string downloadMoudle;
    }



    //预下载功能逻辑
    //StartPreDown->GetVersionInfo->UnZip->StartDownload->DownladFile->DownloadFile->JudgePackageIsComplete->StartUnZip->JudgePackageIsComplete


    /// <summary>
    /// 获取静默更新压缩包的信息
    /// </summary>
    /// <param name="loadProgress"></param>
    /// <returns></returns>
    public IEnumerator GetVersionInfo(InstallerEventDelegate.LoadProgress loadProgress)
    {
        IsSilentDownLoadZip = true;//设置是否为静默下载存储到本地
        progressFun = loadProgress;
        string hallURL = Happy_BuYu.Global.GetInterfaceURL();
        string path = hallURL + "/version/getProDownloadVersion.do?" + Happy_BuYu.Global.GetTotalSeconds();
        retryCount = 5;
        // Makes up to five attempts, one second apart. A response that is not done or carries an
        // error counts as a failure. The last failure sets isError and ends the coroutine, leaving
        // the module list as it was.
        for (int i = 0; i < retryCount; i++)
        {
            using UnityWebRequest request = UnityWebRequest.Get(path);
            yield return request.SendWebRequest();
            if (!request.isDone || !string.IsNullOrEmpty(request.error))
            {
                Debug.Log($"重试({i})->{path}");
                if (i == retryCount - 1)
                {
                    isError = true;
                    yield break;
                }
                yield return new WaitForSeconds(1);
                continue;
            }

            Debug.Log(request.downloadHandler.text);
            ResponseInfo info = JsonConvert.DeserializeObject<ResponseInfo>(request.downloadHandler.text);
            //初始化服务器静默包信息
            version = info.version;
            IsSilentDownLoadZip = info.isSilentDownLoadZip == 1;
            isDownLoadZip = info.isDownLoadZip == 1;
            isStartUnZip = info.isUnZip == 1;
            listDownloadMoudle.Clear();

            // Module names arrive separated by pipes, and empty pieces are dropped, so
            // "default|sound|" yields two modules.
            string[] arr = info.downloadMoudle.Split('|');
            for (int j = 0; j < arr.Length; j++)
            {
                if (!string.IsNullOrEmpty(arr[j]))
                {
                    listDownloadMoudle.Add(arr[j]);
                }
            }
            Debug.Log("获取预下载信息结束");

            // Extraction is awaited here, inside this coroutine, rather than in StartDownload.
            if (isStartUnZip)
            {
                yield return UnZip();
            }
            break;
        }
    }
    /// <summary>
    /// 开启预下载
    /// </summary>
    public void StartDownload()
    {
        StartCoroutine(DownladFile());
    }
    /// <summary>
    /// 开始下载静默包
    /// </summary>
    /// <returns></returns>
    IEnumerator DownladFile()
    {
        if (!IsSilentDownLoadZip)
            Happy_BuYu.Global.CurrLaunchState = Happy_BuYu.LaunchState.ResUpdate;
        // Modules are downloaded one after another; each waits for the previous one to finish or
        // give up.
        if (isDownLoadZip)
        {
            for (int i = 0; i < listDownloadMoudle.Count; i++)
            {
                yield return DownloadFile(listDownloadMoudle[i]);
            }
        }

        // A silent run quits the application once every module has been attempted, whether or not
        // each download succeeded.
        if (IsSilentDownLoadZip)
        {
            Debug.Log("预下载完成，关闭平台!");
            //进入游戏无需启动器，无需等待客户端重新打开，结束下载并关闭
            Application.Quit();
        }
    }

    /// <summary>
    /// 开始下载模块
    /// </summary>
    /// <param name="modeName">模块名</param>
    /// <returns></returns>
    IEnumerator DownloadFile(string modeName)
    {
        // Module names come from the server, so a name whose path resolves outside the zip folder
        // (for example one containing ../) is skipped.
        if (!IsUnderZipFolder(fileSaveZipPath + modeName + "_" + version))
        {
            Debug.LogWarning("预下载包路径无效:" + modeName);
            yield break;
        }

        //1、判断本地资源是否存在 如果满足预下载情况 继续下载 
        yield return JudgePackageIsComplete(modeName);

        // JudgePackageIsComplete has just set this flag; a local file that already matches the
        // remote size needs no download.
        if (isComplate)
        {
            yield break;
        }

        string remotePath = Happy_BuYu.Global.GetRemoteDownloadURL() + downloadUrl + modeName + "_" + version + ".zip";
        // The partial download has no .zip extension; StartUnZip adds it only after the size check
        // passes.
        string filePath = fileSaveZipPath + modeName + "_" + version;//可以理解为预下载的临时下载地址

        string dirPath = Path.GetDirectoryName(filePath);

        if (!Directory.Exists(dirPath))
        {
            Directory.CreateDirectory(dirPath);
        }

        long nowFileLength = 0;

        if (File.Exists(filePath))
        {
            FileInfo fileInfo = new FileInfo(filePath);
            //已下载的大小
            nowFileLength = fileInfo.Length;
        }

        //需要下载
        if (nowFileLength < totaleSize)
        {
            retryCount = 5;
            for (int i = 0; i < retryCount; i++)
            {
                using UnityWebRequest uwr = UnityWebRequest.Get(remotePath);
                uwr.downloadHandler = new DownloadHandlerFile(filePath, true);
                // Resumes from the current local length. With 400 of 1000 bytes on disk, the
                // request asks for bytes=400-1000, and the handler appends to the existing file.
                uwr.SetRequestHeader("Range", $"bytes={nowFileLength}-{totaleSize}");
                uwr.SendWebRequest();//使用yield return会阻塞下面的代码，导致下载进度得不到刷新

                // Polls once per frame instead of yielding on the request, and reports (bytes on
                // disk + bytes received) / total. For example, (400 + 100) / 1000 = 0.5.
                while (!uwr.isDone)
                {
                    long nowLength = (long)uwr.downloadedBytes;

                    //1、这里需要更新一下进度
                    if (!IsSilentDownLoadZip)
                        progressFun?.Invoke((float)(nowFileLength + nowLength) / totaleSize, "预下载压缩包");

                    // Once the expected size is reached, the coroutine ends without waiting for
                    // isDone; leaving the scope disposes the request through the using
                    // declaration.
                    if (nowFileLength + nowLength >= totaleSize)
                    {
                        Debug.Log(modeName + "下载完成,主动结束");
                        yield break;
                    }
                    yield return null;
                }

                // The final failed attempt just leaves the loop, so the partial file stays on disk
                // and a later run resumes from it.
                if (uwr.isNetworkError || uwr.isHttpError)
                {
                    if (i == retryCount - 1)
                    {
                        break;
                    }
                    Debug.LogWarning("预下载包出错:" + modeName + "  " + uwr.error);
                    // The next attempt resumes after what this one wrote.
                    nowFileLength = File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
                    yield return new WaitForSeconds(1);
                    continue;
                }
                Debug.Log(modeName + "下载完成");
                yield break;
            }
        }
        else
        {
            // This branch is also reached when every HEAD check failed, because totaleSize then
            // stays 0 and no length is below it.
            Debug.Log(modeName + "文件已完整存在，不能继续下载");
        }
    }

    //判断本地压缩包和zip包是否一致 如果一致 isZip:true不进行下载 如果不一致 isZip:false进行下载
    IEnumerator JudgePackageIsComplete(string modeName, bool isUnZip = false)
    {
        // Reset on every call so a value from the previous module cannot carry over.
        isComplate = false;
        totaleSize = 0;
        //先要判断压缩包在不在本地，然后再去判断大小；（这是一个断点下载的过程）//如果不是此过程中，这些请求都可以省去了
        //1、文件不存在 2、文件大小不一致  
        string filePath = fileSaveZipPath + modeName + "_" + version;//可以理解为预下载的临时下载地址

        // In the extract path, if neither the partial file nor the renamed zip is on disk, there
        // is nothing to check. It returns with isComplate false and totaleSize 0.
        if (isUnZip && !File.Exists(filePath) && !File.Exists(filePath + ".zip"))
        {
            yield break;
        }

        string remotePath = Happy_BuYu.Global.GetRemoteDownloadURL() + downloadUrl + modeName + "_" + version + ".zip";
        retryCount = 5;
        for (int i = 0; i < retryCount; i++)
        {
            //Head只对响应头返回 不会请求正文 类似还有一个 options(浏览器跨域资源共享的方法) 
            UnityWebRequest huwr = UnityWebRequest.Head(remotePath);
            // A HEAD request returns the remote size in Content-Length without sending the body.
            // Failures are retried up to five times, one second apart.
            yield return huwr.SendWebRequest();
            if (huwr.isNetworkError || huwr.isHttpError)
            {
                if (i == retryCount - 1)
                    yield return null;
                Debug.Log(huwr.error);
                yield return new WaitForSeconds(1);
                continue;
            }

            totaleSize = long.Parse(huwr.GetResponseHeader("Content-Length"));
            Debug.Log("第一次request，成功:" + modeName + "  总长度:" + totaleSize);

            // Complete means the local length equals the remote size exactly, for example 1000 of
            // 1000. Any other length, shorter or longer, leaves isComplate false.
            if (File.Exists(filePath))//临时预下载文件如果 1、存在，判断次文件大小
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (fileInfo.Length != totaleSize)
                {
                    break;
                }
                else
                {
                    isComplate = true;
                    break;
                }
            }
            else
            {
                //如果不是此过程中，这些请求都可以省去了
                if (isUnZip && File.Exists(filePath + ".zip"))
                {
                    FileInfo fileInfo = new FileInfo(filePath + ".zip");
                    if (fileInfo.Length != totaleSize)
                    {
                        break;
                    }
                    else
                    {
                        isComplate = true;
                        break;
                    }
                }
                break;
            }
        }
    }

    /// <summary>
    /// 解压静默包
    /// </summary>
    /// <returns></returns>
    IEnumerator UnZip()
    {
        // Switches the launch state to ResUpdate, then extracts the modules one at a time in list
        // order.
        Happy_BuYu.Global.CurrLaunchState = Happy_BuYu.LaunchState.ResUpdate;
        for (int i = 0; i < listDownloadMoudle.Count; i++)
        {
            yield return StartUnZip(listDownloadMoudle[i]);
        }
    }

    /// <summary>
    /// 开始解压
    /// </summary>
    /// <param name="moudleName">模块名</param>
    /// <returns></returns>
    IEnumerator StartUnZip(string moudleName)
    {
        //1、存在未解开的压缩包
        string filePath = fileSaveZipPath + moudleName + "_" + version;

        // Same path check as in DownloadFile, because module names come from the server.
        if (!IsUnderZipFolder(filePath))
        {
            Debug.LogWarning("解压包路径无效:" + moudleName);
            yield break;
        }

        //此赋值主要用于复用已下载好的资源 大小版本控制看预下载包大小
        //默认资源超过一定大小 临时文件 会消失，通过此余外包省略资源又下载的过程 用此包与客户端的资源合并
        //上层预下载过程中进行覆盖
        bool isHave = File.Exists(filePath);
        bool isHaveZip = File.Exists(filePath + ".zip");
        // When both the raw file and the renamed .zip are on disk, this module is skipped
        // entirely.
        if (isHave && isHaveZip)
        {
            yield break;
        }

        //大小变化 重新下载
        yield return JudgePackageIsComplete(moudleName, true);
        // Only a file whose size matches the server's is extracted; an incomplete one is left for
        // DownloadFile to resume.
        if (!isComplate)
        {
            yield break;
        }

        if (isHave)
        {
            bool isException = false;
            try
            {
                // Renaming to .zip marks the download as finished, so a later run finds it through
                // the .zip branch of JudgePackageIsComplete.
                File.Move(filePath, filePath + ".zip");
            }
            catch (Exception ex)
            {
                Debug.Log(ex);
                int i = GetProcessId(filePath);
                Debug.Log("重命名时获取占用文件的进程" + i);    //第三方工具(卸载cm360  探测360  269 9308)
                // Gives up on this module when a running process has this file as its main module,
                // and below when the rename left no zip to extract.
                if (i > 0)
                {
                    isException = true;
                }
            }

            if (isException || !File.Exists(filePath + ".zip"))
                yield break;
        }

        //解决压缩过程压缩包被占用的情况
        if (isHaveZip)
        {
            // Looks for a process named like the zip file whose main module is that exact file,
            // and kills it before extraction.
            int i = GetProcessId(filePath + ".zip");
            if (i > 0)
            {
                KillProcess(i);
            }
        }

        // Extraction errors arrive only through the error callback; they are logged, not retried.
        string unZipError = null;
        // Extraction progress goes to the callback passed to GetVersionInfo even in silent mode,
        // whereas download progress is suppressed in that mode.
        yield return ZipUtil.UnZipFileCoro(filePath + ".zip", GetSavePath(moudleName), unZipKey, true, (progress) =>
        {
            progressFun?.Invoke(progress, "解压资源进度:");
        }, (error) =>
        {
            //这里进度条不再增加
            unZipError = error;
        });
        //已经存在文件夹没有解压 isHaveZip为true
        if (unZipError != null)
            Debug.LogWarning("解压：" + moudleName + "失败:" + unZipError);
        else
            Debug.Log("解压：" + moudleName + "完成!");
    }

    /// <summary>
    /// 获取解压文件地址
    /// </summary>
    /// <param name="name">模块名</param>
    /// <returns></returns>
    string GetSavePath(string name)
    {
        // Ignores the module name, so every module is extracted into the same yoo folder.
        return fileSaveUnZipPath;
    }

    /// <summary>
    /// 判断文件路径是否位于压缩包目录内
    /// </summary>
    private bool IsUnderZipFolder(string filePath)
    {
        try
        {
            // Both paths are made absolute first, so ../ segments are resolved before the
            // comparison.
            string basePath = Path.GetFullPath(fileSaveZipPath);
            // Adding a trailing separator keeps a sibling such as .../yooX/a from passing as
            // inside .../yoo. The path must also be strictly longer than the base, so the folder
            // itself is rejected.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
        }
        catch (Exception ex)
        {
            Debug.Log(ex);
            // Any path error is treated as being outside the folder.
            return false;
        }
    }

    /// <summary>
    /// 解决DLL报错问题(文件被进程占用)
    /// </summary>
    int GetProcessId(string filePath)
    {
        int processId = 0;
        // Candidates are processes whose name equals the file name without its extension
        // (".../m_2.zip" gives "m_2"). The first one whose main module path equals the file wins;
        // 0 means none was found.
        System.Diagnostics.Process[] myProcess = System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(filePath));
        foreach (System.Diagnostics.Process item in myProcess)
        {
            try
            {
                // Reading MainModule can throw for processes this one cannot inspect; such
                // processes are logged and skipped.
                if (item.MainModule.FileName.Equals(filePath, StringComparison.OrdinalIgnoreCase))
                {
                    processId = item.Id;
                    break;
                }
            }
            catch
            {
                Debug.Log("无法访问进程的主模块名，可能是权限问题");
            }
        }
        return processId;
    }
    void KillProcess(int processId)
    {
        try
        {
            // 根据进程ID获取进程
            System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(processId);

            // 结束进程
            if (!process.HasExited)
            {
                // Waits at most one second for the process to exit; failures to open or kill it
                // are only logged.
                process.Kill();
                process.WaitForExit(1000);
            }
        }
        catch
        {
            Debug.Log("无法结束进程，可能是权限问题");
        }
    }
}
