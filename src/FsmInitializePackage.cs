/*
 * On entry, both YooAsset packages are created and initialized from the update server in turn.
 * Each success stores a YooAssetInfo under that package's blackboard key, which later states read;
 * a failure leaves the key null. With both keys set, the machine moves to
 * FsmCreatePackageDownloader. Otherwise the user is asked to retry, and a yes sends
 * UserTryInitialize, which GameManager turns into re-entering this state.
 */
using System.Collections;
using UniFramework.Machine;
using UnityEngine;
using YooAsset;

/// <summary>
/// 初始化资源包：从更新服务器读取DefaultPackage和SoundPackage的清单
/// </summary>
public class FsmInitializePackage : IStateNode
{
    private StateMachine _machine;

    void IStateNode.OnCreate(StateMachine machine)
    {
        _machine = machine;
    }
    void IStateNode.OnEnter()
    {
        PatchEventDefine.PatchStatesChange.SendEventMessage("初始化资源包！");
        GameManager.Instance.StartCoroutine(InitPackages());
    }
    void IStateNode.OnUpdate()
    {
    }
    void IStateNode.OnExit()
    {
    }

    IEnumerator InitPackages()
    {
        // The sound package is initialized even when the default one failed.
        yield return InitPackage("DefaultPackage", "DefaultPackageInfo");
        yield return InitPackage("SoundPackage", "SoundPackageInfo");
        // Success is judged by the blackboard alone, since InitPackage reports failure only
        // through a warning.
        if (_machine.GetBlackboardValue("DefaultPackageInfo") == null || _machine.GetBlackboardValue("SoundPackageInfo") == null)
        {
            AlertPanel.Show("资源包初始化失败，是否重试？", (int type) =>
            {
                if (type == 1)
                {
                    UserEventDefine.UserTryInitialize.SendEventMessage();
                }
            }, true);
            yield break;
        }
        _machine.ChangeState<FsmCreatePackageDownloader>();
    }

    IEnumerator InitPackage(string packageName, string blackboardKey)
    {
        // Clears the key first so that a value left by an earlier attempt cannot count as success
        // for this one.
        _machine.SetBlackboardValue(blackboardKey, null);
        var package = YooAssets.CreatePackage(packageName);
        // The package URL is remoteUpdateURL from launcher.json followed by /yoo/ and the package
        // name, so a base U gives U/yoo/SoundPackage.
        var operation = package.InitializeAsync(Happy_BuYu.Global.GetRemoteUpdateURL() + "/yoo/" + packageName);
        yield return operation;
        if (operation.Status != EOperationStatus.Succeed)
        {
            Debug.LogWarning(packageName + "初始化失败：" + operation.Error);
            yield break;
        }
        _machine.SetBlackboardValue(blackboardKey, new YooAssetInfo { packageName = packageName });
    }
}
