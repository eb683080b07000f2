/// <summary>
/// 状态机黑板里的资源包信息
/// </summary>
public class YooAssetInfo
{
    public string packageName;
}
