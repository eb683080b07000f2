/*
 * On entry, a coroutine on GameManager clears unused cache files, first for the default package
 * and then for the sound package, before moving to FsmUpdaterDone.
 */
using System.Collections;
using UniFramework.Machine;
using YooAsset;

/// <summary>
/// 清理未使用的缓存文件
/// </summary>
internal class FsmClearPackageCache : IStateNode
{
    /// <summary>
    /// Kept from OnCreate so the coroutine can read the blackboard and change state.
    /// </summary>
    private StateMachine _machine;

    void IStateNode.OnCreate(StateMachine machine)
    {
        _machine = machine;
    }
    void IStateNode.OnEnter()
    {
        PatchEventDefine.PatchStatesChange.SendEventMessage("清理未使用的缓存文件！");
        GameManager.Instance.StartCoroutine(ClearCache());
    }
    void IStateNode.OnUpdate()
    {
    }
    void IStateNode.OnExit()
    {
    }

    IEnumerator ClearCache()
    {
        // Needs a YooAssetInfo under both blackboard keys, stored by FsmInitializePackage. A null
        // value throws here before the state change, and the result of clearing is never checked.
        yield return YooAssets.GetPackage(((YooAssetInfo)_machine.GetBlackboardValue("DefaultPackageInfo")).packageName).ClearUnusedCacheFilesAsync();
        yield return YooAssets.GetPackage(((YooAssetInfo)_machine.GetBlackboardValue("SoundPackageInfo")).packageName).ClearUnusedCacheFilesAsync();
        _machine.ChangeState<FsmUpdaterDone>();
    }
}
