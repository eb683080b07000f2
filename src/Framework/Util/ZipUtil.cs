/*
 * Opens the archive, then extracts its entries in order, reports the fraction done after each one
 * and stops at the first exception.
 */
using System;
using System.Collections;
using Ionic.Zip;

namespace Framework.Util
{
    public class ZipUtil
    {
        /// <summary>
        /// 解压（DotNetZip），一帧解压一个文件
        /// </summary>
        public static IEnumerator UnZipFileCoro(string zipFile, string folder, string password, bool overwrite, Action<float> progress, Action<string> error)
        {
            ZipFile zip;
            try
            {
                // A missing or unreadable archive goes to error, and the routine ends before
                // anything is extracted.
                zip = ZipFile.Read(zipFile);
            }
            catch (Exception ex)
            {
                error?.Invoke(ex.Message);
                yield break;
            }
            // The archive is disposed when the routine runs to its end, including the yield break
            // after a failed entry.
            using (zip)
            {
                // The same password is used for every entry extracted below.
                zip.Password = password;
                int done = 0;
                foreach (ZipEntry entry in zip)
                {
                    try
                    {
                        // With overwrite false, an existing file is skipped without an error and
                        // extraction goes on.
                        entry.Extract(folder, overwrite ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.DoNotOverwrite);
                    }
                    catch (Exception ex)
                    {
                        error?.Invoke(ex.Message);
                        yield break;
                    }
                    // The count covers every entry, folders included, so 3 of 4 reports 0.75.
                    // Files extracted before a failing entry stay on disk, and an empty archive
                    // ends without any progress call.
                    progress?.Invoke(++done * 1f / zip.Count);
                    yield return null;
                }
            }
        }
    }
}
