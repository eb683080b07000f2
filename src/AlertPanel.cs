/*
 * Prints the prompt and the allowed choices, then reads one console line and passes the number to
 * the callback.
 */
using System;

/// <summary>
/// 提示面板：没有界面，打印提示并从标准输入读取选择（1确定，0取消），输入结束即为0
/// </summary>
public class AlertPanel
{
    public static void Show(string text, InstallerEventDelegate.AlertCallBack callBack, bool showCancel)
    {
        Console.WriteLine(text);
        Console.WriteLine(showCancel ? "[1 确定 / 0 取消]" : "[1 确定]");
        // A line that is not an integer, or the end of input (a null line), leaves type at 0,
        // which callers treat as cancel.
        int.TryParse(Console.In.ReadLine(), out int type);
        callBack?.Invoke(type);
    }
}
