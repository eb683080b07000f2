/*
 * Formats a byte count with binary units.
 */
namespace Framework.Util
{
    public class MathUtil
    {
        private static readonly string[] units = { "B", "KB", "MB", "GB" };

        //字节数转为B/KB/MB/GB文本
        public static string ByteToString(ulong bytes)
        {
            double size = bytes;
            int unit = 0;
            // The loop divides by 1024 until the value is below 1024 or the unit is GB. So 1536
            // bytes becomes "1.5KB", and 2^41 bytes stays in GB as "2048GB".
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // "0.##" keeps at most two decimals and drops trailing zeros.
            return size.ToString("0.##") + units[unit];
        }
    }
}
