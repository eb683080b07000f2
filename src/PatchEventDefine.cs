/*
 * Messages for the patch flow, each with a static helper that builds one and sends it through
 * UniEvent. GameManager logs the tips of step changes and answers found files by starting the
 * download.
 */
using UniFramework.Event;

/// <summary>
/// 补丁流程事件
/// </summary>
public class PatchEventDefine
{
    /// <summary>
    /// 补丁流程步骤改变
    /// </summary>
    public class PatchStatesChange : IEventMessage
    {
        public string Tips;

        public static void SendEventMessage(string tips)
        {
            UniEvent.SendMessage(new PatchStatesChange { Tips = tips });
        }
    }
    /// <summary>
    /// 发现更新文件
    /// </summary>
    public class FoundUpdateFiles : IEventMessage
    {
        public int TotalCount;
        public long TotalSizeBytes;

        public static void SendEventMessage(int totalCount, long totalSizeBytes)
        {
            UniEvent.SendMessage(new FoundUpdateFiles { TotalCount = totalCount, TotalSizeBytes = totalSizeBytes });
        }
    }
}
