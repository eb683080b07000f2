namespace Happy_BuYu
{
    /// <summary>
    /// 启动器信息（data/getNewLaunchPackageInfo.do）
    /// </summary>
    public class ResponseInfo
    {
        /// <summary>
        /// 启动器最新版本号
        /// </summary>
        public string version;
        /// <summary>
        /// 是否更新启动器
        /// </summary>
        public int update;
        /// <summary>
        /// 1：用模块列表下载（DownloadMgr）；否则用YooAsset标签下载
        /// </summary>
        public int isDotUseYoo;
        public string moduleList;
        public string labelList;
    }
}
