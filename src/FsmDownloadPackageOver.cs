/*
 * A pass-through state: entering it at once switches the machine to FsmClearPackageCache and does
 * nothing else.
 */
using UniFramework.Machine;
using UnityEngine;
using YooAsset;

internal class FsmDownloadPackageOver : IStateNode
{
    private StateMachine _machine;

    void IStateNode.OnCreate(StateMachine machine)
    {
        _machine = machine;
    }
    void IStateNode.OnEnter()
    {
        _machine.ChangeState<FsmClearPackageCache>();
    }
    void IStateNode.OnUpdate()
    {
    }
    void IStateNode.OnExit()
    {
    }
}
