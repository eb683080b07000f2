/*
 * The launch phase held in Global.CurrLaunchState, which starts at None.
 */
namespace Happy_BuYu
{
    public enum LaunchState
    {
        None,
        //资源更新中
        ResUpdate,
    }
}
