/*
 * Thin wrappers over System.IO for creating a folder and replacing a text file's contents.
 */
using System.IO;

namespace Common.Util
{
    public class IOHelper
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        //覆盖写入文件
        public static void WriteFileReset(string path, string text)
        {
            // Creates the file or truncates an existing one, but the folder must already exist.
            File.WriteAllText(path, text);
        }
    }
}
