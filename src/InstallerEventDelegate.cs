/// <summary>
/// Delegate types for load progress (a fraction plus tip text), completion, error messages and
/// alert types.
/// </summary>
public class InstallerEventDelegate
{
    //进度
    public delegate void LoadProgress(float percent, string tips);
    //完成
    public delegate void LoadCompeted();
    //出错
    public delegate void LoadError(string msg);
    //提示
    public delegate void AlertCallBack(int type);
}
