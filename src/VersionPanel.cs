/// <summary>
/// 启动器版本更新面板
/// </summary>
public class VersionPanel
{
    /// <summary>
    /// Only forwards to AlertPanel, so it prompts on the console the same way.
    /// </summary>
    public static void Show(string text, InstallerEventDelegate.AlertCallBack callBack, bool showCancel)
    {
        AlertPanel.Show(text, callBack, showCancel);
    }
}
