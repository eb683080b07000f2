/*
 * Defines parameterless event messages for user actions in the patch flow. Each class's static
 * SendEventMessage creates a new instance and posts it through UniEvent. Listeners therefore tell
 * these actions apart only by message type, since none of them carries data.
 */
using UniFramework.Event;
using UnityEngine;

/// <summary>
/// 游戏事件
/// 直接定义多少类，用法就是message.Sender.xxx
/// </summary>
public class UserEventDefine
{
    /// <summary>
    /// 请求尝试初始化资源包
    /// </summary>
    public class UserTryInitialize : IEventMessage
    {
        public static void SendEventMessage()
        {
            UniEvent.SendMessage(new UserTryInitialize());
        }
    }
    public class UserBeginDownloadWebFiles : IEventMessage
    {
        public static void SendEventMessage()
        {
            UniEvent.SendMessage(new UserBeginDownloadWebFiles());
        }
    }
    public class UserTryUpdatePackageVersion : IEventMessage
    {
        public static void SendEventMessage()
        {
            UniEvent.SendMessage(new UserTryUpdatePackageVersion());
        }
    }
    public class UserTryUpdatePatchManifest : IEventMessage
    {
        public static void SendEventMessage()
        {
            UniEvent.SendMessage(new UserTryUpdatePatchManifest());
        }
    }
    public class UserTryDownloadWebFiles : IEventMessage
    {
        public static void SendEventMessage()
        {
            UniEvent.SendMessage(new UserTryDownloadWebFiles());
        }
    }
}
