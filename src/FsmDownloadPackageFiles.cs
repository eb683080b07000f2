/*
 * On entry, two downloaders taken from the blackboard run one after the other on GameManager's
 * coroutine. Only when both succeed does the machine move to FsmDownloadPackageOver. Otherwise the
 * user is asked to retry, and a yes sends UserTryDownloadWebFiles, which GameManager turns into a
 * return to FsmCreatePackageDownloader.
 */
using System.Collections;
using UniFramework.Machine;
using UnityEngine;
using YooAsset;

/// <summary>
/// 下载补丁文件：DefaultPackage和SoundPackage的下载器
/// </summary>
public class FsmDownloadPackageFiles : IStateNode
{
    private StateMachine _machine;

    void IStateNode.OnCreate(StateMachine machine)
    {
        _machine = machine;
    }
    void IStateNode.OnEnter()
    {
        PatchEventDefine.PatchStatesChange.SendEventMessage("开始下载补丁文件！");
        GameManager.Instance.StartCoroutine(BeginDownload());
    }
    void IStateNode.OnUpdate()
    {
    }
    void IStateNode.OnExit()
    {
    }

    IEnumerator BeginDownload()
    {
        // Both keys must hold downloaders before this state is entered; a missing key gives null
        // and BeginDownload then throws.
        var downloader = (ResourceDownloaderOperation)_machine.GetBlackboardValue("Downloader");
        var downloaderSound = (ResourceDownloaderOperation)_machine.GetBlackboardValue("DownloaderSound");
        // The sound download starts only after the default one finishes, even if that one failed,
        // so both errors reach the warning together.
        downloader.BeginDownload();
        yield return downloader;
        downloaderSound.BeginDownload();
        yield return downloaderSound;

        if (downloader.Status != EOperationStatus.Succeed || downloaderSound.Status != EOperationStatus.Succeed)
        {
            Debug.LogWarning("补丁文件下载失败：" + downloader.Error + downloaderSound.Error);
            AlertPanel.Show("补丁文件下载失败，是否重试？", (int type) =>
            {
                if (type == 1)
                {
                    UserEventDefine.UserTryDownloadWebFiles.SendEventMessage();
                }
            }, true);
            // Leaves without a state change, so after a cancel the flow stays in this state with
            // nothing running.
            yield break;
        }
        _machine.ChangeState<FsmDownloadPackageOver>();
    }
}
