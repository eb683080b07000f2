/*
 * Loads launcher.json from the folder above the data folder on first use, and again whenever that
 * folder differs from the one last loaded. The public getters read through that cached object.
 * Helpers for epoch time, starting a process and opening the support link sit beside them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace Happy_BuYu
{
    /// <summary>
    /// 启动器全局配置
    /// The server URLs, agentId, LaunchVersion and the debug flags come from launcher.json in the resource root.
    /// </summary>
    public class Global
    {
        private const string settingsFileName = "launcher.json";

        /// <summary>
        /// Json.NET matches these fields to the JSON keys by name, and a missing key leaves null or
        /// false.
        /// </summary>
        private class Settings
        {
            public string interfaceURL;
            public string remoteUpdateURL;
            public string remoteDownloadURL;
            public string customerServiceURL;
            public string agentId;
            public string launchVersion;
            public bool isDebug;
            public bool isDebugYoo;
            public bool isDebugYunYing;
        }

        private static Settings settings;
        /// <summary>
        /// The folder the cached settings were read from. It is null at first, so the first access
        /// always loads.
        /// </summary>
        private static string settingsRoot;

        /// <summary>
        /// Set by GameManager in OnApplicationQuit.
        /// </summary>
        public static bool isQuitApp = false;
        public static LaunchState CurrLaunchState = LaunchState.None;

        /// <summary>
        /// A missing file throws FileNotFoundException and bad JSON throws from Json.NET. Because
        /// settingsRoot is set only after a successful parse, each later access tries the file
        /// again.
        /// </summary>
        private static Settings Config
        {
            get
            {
                // The root is recomputed on every access, so each setting read also reads
                // Application.dataPath.
                string root = GetReourceRoot();
                if (settingsRoot != root)
                {
                    settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(root + "/" + settingsFileName));
                    settingsRoot = root;
                }
                return settings;
            }
        }

        public static string agentId => Config.agentId;
        public static string LaunchVersion => Config.launchVersion;
        public static bool IsDebug => Config.isDebug;
        public static bool IsDebugYoo => Config.isDebugYoo;
        public static bool IsDebugYunYing => Config.isDebugYunYing;

        //安装目录：Catchfish_Data的上一级
        public static string GetReourceRoot()
        {
            // FullName of the parent folder, so a dataPath of X/Catchfish_Data gives X with the
            // platform's separators.
            return Directory.GetParent(Application.dataPath).FullName;
        }

        public static string GetInterfaceURL()
        {
            return Config.interfaceURL;
        }

        public static string GetRemoteUpdateURL()
        {
            return Config.remoteUpdateURL;
        }

        public static string GetRemoteDownloadURL()
        {
            return Config.remoteDownloadURL;
        }

        public static long GetTotalSeconds()
        {
            // Whole seconds since the Unix epoch in UTC, with any fraction dropped by the cast.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds;
        }

        //启动下载好的安装器
        public static void StartProcessByCmd(string path)
        {
            // The path goes straight to Process.Start with no arguments.
            Process.Start(path);
        }

        public static void OpenCustomerServiceAgent()
        {
            Application.OpenURL(Config.customerServiceURL);
        }
    }
}
