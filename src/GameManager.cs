/*
 * Awake publishes the component as Instance, which the state nodes use to run their coroutines.
 * Start subscribes one handler to five event types and starts file verification. When verification
 * completes, AppUpdate chooses between DownloadMgr and a state machine built here for the YooAsset
 * flow, and both paths end by starting PreDownloadManger. Messages from the states and from user
 * choices come back through OnHandleEventMessage as state changes, and Update ticks the machine.
 */
using System;
using Common.Util;
using Happy_BuYu;
using UniFramework.Event;
using UniFramework.Machine;
using UnityEngine;

/// <summary>
/// 启动器入口：校验核心文件，然后按AppUpdate的设置下载资源模块（DownloadMgr）或运行YooAsset补丁流程，最后预下载
/// </summary>
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so every state node's coroutine can run on it, and a second GameManager would
    /// replace it.
    /// </summary>
    public static GameManager Instance;

    /// <summary>
    /// The same list adds the listener in Start and removes it in OnApplicationQuit, so an event
    /// type added here is covered by both.
    /// </summary>
    private static readonly Type[] eventTypes =
    {
        typeof(PatchEventDefine.PatchStatesChange),
        typeof(PatchEventDefine.FoundUpdateFiles),
        typeof(UserEventDefine.UserBeginDownloadWebFiles),
        typeof(UserEventDefine.UserTryDownloadWebFiles),
        typeof(UserEventDefine.UserTryInitialize),
    };

    private StateMachine _machine;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        foreach (Type eventType in eventTypes)
        {
            UniEvent.AddListener(eventType, OnHandleEventMessage);
        }
        FilesUseable.GetInstance().StartVerify(OnLoadProgress, OnVerifyCompleted, OnLoadError);
    }

    void Update()
    {
        // Null until OnVerifyCompleted builds the machine, and it stays null on the DownloadMgr
        // path.
        _machine?.Update();
    }

    void OnApplicationQuit()
    {
        // Read through Global by other code once the app is quitting.
        Global.isQuitApp = true;
        foreach (Type eventType in eventTypes)
        {
            UniEvent.RemoveListener(eventType, OnHandleEventMessage);
        }
    }

    private void OnLoadProgress(float percent, string tips)
    {
        Debug.Log($"[{percent * 100:0}%] {tips}");
    }

    private void OnLoadError(string msg)
    {
        // The dialog has no callback, so its answer is ignored and nothing is started from here
        // after an error.
        AlertPanel.Show(msg, null, false);
    }

    private void OnVerifyCompleted()
    {
        if (AppUpdate.isDotUseYooDownload)
        {
            DownloadMgr.GetInstance().StartLoad(AppUpdate.moduleNameArray, OnLoadProgress, OnResourcesReady);
            return;
        }
        // Nodes are registered by type before Run, and every later ChangeState names one of these
        // six types.
        _machine = new StateMachine(this);
        _machine.AddNode<FsmInitializePackage>();
        _machine.AddNode<FsmCreatePackageDownloader>();
        _machine.AddNode<FsmDownloadPackageFiles>();
        _machine.AddNode<FsmDownloadPackageOver>();
        _machine.AddNode<FsmClearPackageCache>();
        _machine.AddNode<FsmUpdaterDone>();
        _machine.Run<FsmInitializePackage>();
    }

    private void OnResourcesReady()
    {
        MonoSingleton<PreDownloadManger>.GetInstance().StartDownload();
    }

    private void OnHandleEventMessage(IEventMessage message)
    {
        if (message is PatchEventDefine.PatchStatesChange statesChange)
        {
            Debug.Log(statesChange.Tips);
        }
        else if (message is PatchEventDefine.FoundUpdateFiles)
        {
            // Found update files starts the download at once without a prompt, and the count and
            // size carried by the message are not used.
            UserEventDefine.UserBeginDownloadWebFiles.SendEventMessage();
        }
        else if (message is UserEventDefine.UserBeginDownloadWebFiles)
        {
            // These three transitions go through the machine, which exists only on the YooAsset
            // path.
            _machine.ChangeState<FsmDownloadPackageFiles>();
        }
        else if (message is UserEventDefine.UserTryDownloadWebFiles)
        {
            // A download retry goes back to building the downloaders rather than straight to
            // downloading.
            _machine.ChangeState<FsmCreatePackageDownloader>();
        }
        else if (message is UserEventDefine.UserTryInitialize)
        {
            // An initialization retry re-enters FsmInitializePackage from whatever state is
            // current.
            _machine.ChangeState<FsmInitializePackage>();
        }
    }
}
