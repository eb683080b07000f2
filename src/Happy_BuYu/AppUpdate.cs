/*
 * Decides whether a newer launcher installer must be fetched, and fills the module list that the
 * resource download code reads. Check first awaits CheckRemoteConfig, which asks the interface
 * server for launcher info. That call also stores the server reply and picks either the module
 * list or the label list into moduleNameArray. If the server allows updates and its version
 * differs from Global.LaunchVersion, Check sends a HEAD request to learn the installer's size and
 * asks the user through VersionPanel. If the user accepts, Check downloads the installer into the
 * resource root, starts it and quits the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Networking;
using Ionic.Zip;
using Newtonsoft.Json;
using Framework.Util;

namespace Happy_BuYu
{
    public class AppUpdate
    {
        /// <summary>
        /// Set to true only by CheckRemoteConfig. Check puts it back to false whenever it aborts,
        /// so a false value tells callers to go on with the normal resource checks.
        /// </summary>
        public static bool hasNewAppVersion = false;
        private const string exeAppFileName = "IxralixInstaller_Update_";
        static string saveFile;
        /// <summary>
        /// The last parsed server reply; Check reads its version to build the installer URL.
        /// </summary>
        static ResponseInfo responseInfo;
        //是否使用YooAsset作为下载
        public static bool isDotUseYooDownload = false;

        /// <summary>
        /// Cleared and refilled by CheckRemoteConfig with the non-empty '|' segments of the chosen
        /// list.
        /// </summary>
        public static List<string> moduleNameArray = new List<string>();

        public static IEnumerator Check(InstallerEventDelegate.LoadProgress loadProgress, InstallerEventDelegate.LoadError loadError)
        {
            // Reset first so the result of an earlier call does not carry over.
            hasNewAppVersion = false;
            saveFile = Global.GetReourceRoot() + "/" + exeAppFileName + Global.agentId + ".exe";
            yield return CheckRemoteConfig();
            if (hasNewAppVersion)
            {
                // The version is appended directly after ".exe" with no separator; version "1.2"
                // gives a URL ending in ".exe1.2".
                string appURL = Global.GetRemoteDownloadURL() + "/" + exeAppFileName + Global.agentId + ".exe" + responseInfo.version;
                using UnityWebRequest headRequest = UnityWebRequest.Head(appURL);
                UnityEngine.Debug.Log("新launch下载地址:" + appURL);
                // A HEAD request fetches only the headers, which is enough to learn the download
                // size before asking the user.
                yield return headRequest.SendWebRequest();
                if (!string.IsNullOrEmpty(headRequest.error))
                {
                    UnityEngine.Debug.Log("未找到安装包:" + appURL + "  " + headRequest.error);
                    hasNewAppVersion = false;
                    yield break;
                }

                long totalLength = long.Parse(headRequest.GetResponseHeader("Content-Length"));

                UnityEngine.Debug.Log("----------1-----1----");
                int waitType = 0;
                string mbSize = MathUtil.ByteToString((ulong)totalLength);
                // Panel result 1 means proceed (waitType 1) and 0 means cancel (waitType 2); any
                // other value leaves waitType at 0, so the wait loop keeps polling.
                VersionPanel.Show("检测到安装器有" + mbSize + "内容更新，下载完成后将会自动安装更新且重启程序!", (int type) =>
                {
                    if (type == 1)
                    {
                        waitType = 1;
                    } else if (type == 0)
                    {
                        waitType = 2;
                    }
                },false);
                UnityEngine.Debug.Log("----------1-----2----");

                // Polls once per frame until the panel callback has answered.
                while (waitType == 0)
                {
                    yield return null;
                }
                UnityEngine.Debug.Log("----------1-----3----");
                if (waitType == 2)
                {
                    hasNewAppVersion = false;
                    yield break;
                }
                UnityEngine.Debug.Log("----------1-----4----");

                //加载文件
                yield return LoadFile.Load(appURL, saveFile, loadProgress, loadError, totalLength);
                //如果加载文件出错 则停止更新
                if(LoadFile.isLoadError)
                {
                    hasNewAppVersion = false;
                    yield break;
                }
                // Starts the downloaded installer and quits; hasNewAppVersion stays true, so the
                // caller stops its own work.
                Global.StartProcessByCmd(saveFile);
                Application.Quit();
            }
        }


        static IEnumerator CheckRemoteConfig()
        {
            string agentId = Global.agentId;
            string checkVersionUrl = Global.GetInterfaceURL() + "/data/getNewLaunchPackageInfo.do?pid=" + agentId;
            using WWW www = new WWW(checkVersionUrl);

            while (!www.isDone)
            {
                yield return null;
            }

            // Any exception while parsing or splitting the reply ends the check quietly and leaves
            // hasNewAppVersion false.
            try
            {
                if (!string.IsNullOrEmpty(www.error))
                {
                    yield break;
                }


                // The response text is URL-unescaped before JSON deserialization.
                responseInfo = JsonConvert.DeserializeObject<ResponseInfo>(UnityEngine.WWW.UnEscapeURL(www.text));
                // The flag is only ever set to true here, so once set it stays set for the rest of
                // the run.
                if (responseInfo.isDotUseYoo == 1)
                {
                    isDotUseYooDownload = true;
                }
                UnityEngine.Debug.Log("moduleList::" + responseInfo.moduleList);
                UnityEngine.Debug.Log("labelList::" + responseInfo.labelList);
                string[] tempArray;
                if (isDotUseYooDownload)
                {
                    tempArray = responseInfo.moduleList.Split('|');
                }
                else
                {
                    tempArray = responseInfo.labelList.Split('|');
                }
                moduleNameArray.Clear();
                for (int i = 0; i < tempArray.Length; i++)
                {
                    if (!string.IsNullOrEmpty(tempArray[i]))
                    {
                        moduleNameArray.Add(tempArray[i]);
                    }

                }
                //是否boss后台控制更新
                if (responseInfo.update == 0)
                {
                    yield break;
                }

                string localPackageVersion = Global.LaunchVersion;

                UnityEngine.Debug.Log("localPackageVersion->" + localPackageVersion + "   lastVersion->" + responseInfo.version);
                // A plain string comparison: any difference, including an older remote version,
                // counts as a new version.
                if (localPackageVersion == responseInfo.version)
                {
                    yield break;
                }

                UnityEngine.Debug.Log("需要下载新launch");
                hasNewAppVersion = true;
            }
            catch (Exception)
            {
                yield break;
            }
        }

       


    }
}
