/*
 * Creates YooAsset resource downloaders for two packages and stores them on the state machine
 * blackboard. It then picks the next step from how much the downloaders must fetch. OnEnter starts
 * the coroutine through GameManager, because this state node is not a MonoBehaviour; OnUpdate and
 * OnExit do nothing.
 */
using UnityEngine;
using UniFramework.Machine;
using YooAsset;

/// <summary>
/// 创建补丁下载器
/// 主要是简化代码：下载器里面有一些获取VersionList.bytes和对比VersionList的操作，我们这里简化为直接获取下载器内下载文件的大小和数量，为了“下载进度提醒”
/// </summary>
public class FsmCreatePackageDownloader : IStateNode
{
    private StateMachine _machine;

    void IStateNode.OnCreate(StateMachine machine)
    {
        _machine = machine;
    }
    void IStateNode.OnEnter()
    {
        PatchEventDefine.PatchStatesChange.SendEventMessage("创建补丁下载器！");
        GameManager.Instance.StartCoroutine(CreateDownloader());
    }
    void IStateNode.OnUpdate()
    {
    }
    void IStateNode.OnExit()
    {
    }

    System.Collections.IEnumerator CreateDownloader()
    {
        yield return new WaitForSecondsRealtime(0.5f);
        // Both blackboard entries must already hold YooAssetInfo values, or these casts throw.
        var defaultPackage = YooAssets.GetPackage(((YooAssetInfo)_machine.GetBlackboardValue("DefaultPackageInfo")).packageName);
        var soundPackage = YooAssets.GetPackage(((YooAssetInfo)_machine.GetBlackboardValue("SoundPackageInfo")).packageName);

        // Both downloaders get these same values as the concurrent download limit and the retry
        // count for failed files, plus a timeout of 60.
        int downloadingMaxNum = 5000;
        int failedTryAgain = 3;

        //调用yooassets去下载DefaultPackage和SoundPackage
        //创建默认的下载器
        var downloader = defaultPackage.CreateResourceDownloader(Happy_BuYu.AppUpdate.moduleNameArray.ToArray(), downloadingMaxNum, failedTryAgain, 60);
        //创建音效的下载器
        var downloaderSound = soundPackage.CreateResourceDownloader(downloadingMaxNum, failedTryAgain, 60);

        // These keys are the only link to the downloaders for later code, so they must match
        // wherever the values are read.
        _machine.SetBlackboardValue("Downloader", downloader);
        _machine.SetBlackboardValue("DownloaderSound", downloaderSound);

        // If neither package has anything to fetch, the flow jumps to FsmUpdaterDone. Otherwise it
        // only announces the summed totals and does not change state here. For example, 3 files of
        // 2 MB plus 1 file of 1 MB are announced as 4 files and 3 MB.
        if (downloader.TotalDownloadCount == 0 && downloaderSound.TotalDownloadCount == 0)
        {
            Debug.Log("Not found any download files !");
            _machine.ChangeState<FsmUpdaterDone>();
        }
        else
        {
            // 发现新更新文件后，挂起流程系统
            // 注意：开发者需要在下载前检测磁盘空间不足
            int totalDownloadCount = downloader.TotalDownloadCount + downloaderSound.TotalDownloadCount;
            long totalDownloadBytes = downloader.TotalDownloadBytes + downloaderSound.TotalDownloadBytes;
            PatchEventDefine.FoundUpdateFiles.SendEventMessage(totalDownloadCount, totalDownloadBytes);
        }
    }
}
