/*
 * Last patch state: it announces that the update is finished and starts PreDownloadManger, which
 * is found in the scene or created there.
 */
using Common.Util;
using UniFramework.Machine;

/// <summary>
/// 资源更新完毕，开始预下载
/// </summary>
internal class FsmUpdaterDone : IStateNode
{
    void IStateNode.OnCreate(StateMachine machine)
    {
    }
    void IStateNode.OnEnter()
    {
        PatchEventDefine.PatchStatesChange.SendEventMessage("资源更新完毕！");
        MonoSingleton<PreDownloadManger>.GetInstance().StartDownload();
    }
    void IStateNode.OnUpdate()
    {
    }
    void IStateNode.OnExit()
    {
    }
}
