/*
 * Each test drives the launcher end to end against a fresh Site, which is a served copy of the
 * sample plus an empty resource root. A test may edit a served answer, move a served file aside,
 * or supply standard-input answers, then runs the launcher one or more times and checks the files
 * left in the root. RunPatch also catches the FoundUpdateFiles messages that the patch flow raises
 * on UniEvent. Some tests pass a printed callback, which moves a served file away and back between
 * two requests of a single run to force exactly one failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Happy_BuYu;
using UniFramework.Event;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// These are paths relative to the served folder. Site.Edit asserts that the old text is
    /// present before replacing it, so a changed sample makes the test fail at the edit rather than
    /// pass without effect.
    /// </summary>
    const string LauncherInfo = "data/getNewLaunchPackageInfo.do";
    const string PreDownloadInfo = "version/getProDownloadVersion.do";

    /// <summary>
    /// Gives lowercase hex with the dashes removed, so BitConverter's "AB-CD" becomes "abcd", for
    /// comparison with the text the launcher stores.
    /// </summary>
    static string Md5(byte[] bytes) => BitConverter.ToString(MD5.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Existence is asserted first so that a missing file fails with its path as the message, not
    /// with an exception from ReadAllBytes.
    /// </summary>
    static void AssertSameFile(string expected, string actual)
    {
        Assert.True(File.Exists(actual), actual);
        Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
    }

    /// <summary>Runs the launcher and returns the FoundUpdateFiles messages of the patch flow.</summary>
    static List<PatchEventDefine.FoundUpdateFiles> RunPatch(Site site, string answers = "")
    {
        var found = new List<PatchEventDefine.FoundUpdateFiles>();
        // The cast holds because the listener is registered only for the FoundUpdateFiles type.
        Action<IEventMessage> listener = message => found.Add((PatchEventDefine.FoundUpdateFiles)message);
        UniEvent.AddListener(typeof(PatchEventDefine.FoundUpdateFiles), listener);
        try
        {
            site.Run(answers);
        }
        finally
        {
            // UniEvent's listeners outlive the test, so removing the listener in finally keeps
            // later runs from adding to a finished test's list, even when the launcher throws.
            UniEvent.RemoveListener(typeof(PatchEventDefine.FoundUpdateFiles), listener);
        }
        return found;
    }

    [Fact]
    public void SelfUpdateConfirmedSavesAndStartsTheInstallerAndQuits()
    {
        using (Site site = new Site())
        {
            // Raising the served version above 1.0.0 and setting update to 1 is what makes the
            // launcher offer its own update.
            site.Edit(LauncherInfo, "\"version\": \"1.0.0\", \"update\": 0, \"isDotUseYoo\": 0", "\"version\": \"1.0.1\", \"update\": 1, \"isDotUseYoo\": 1");
            string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Installer.exe");
            File.Copy(installer, site.Served + "/download/IxralixInstaller_Update_1001.exe1.0.1");

            // "1" confirms the update prompt; the next test answers "0" to cancel it.
            site.Run("1\n");

            AssertSameFile(installer, site.Root + "/IxralixInstaller_Update_1001.exe");
            // Confirming quits before any resource step, so no Catchfish_Data folder is ever
            // created.
            Assert.False(Directory.Exists(site.Root + "/Catchfish_Data"));
            Assert.Equal(new[] { "hall", "fish" }, AppUpdate.moduleNameArray);
        }
    }

    [Fact]
    public void SelfUpdateCancelledGoesOnWithTheLabels()
    {
        using (Site site = new Site())
        {
            site.Edit(LauncherInfo, "\"version\": \"1.0.0\", \"update\": 0", "\"version\": \"1.0.1\", \"update\": 1");
            File.WriteAllText(site.Served + "/download/IxralixInstaller_Update_1001.exe1.0.1", "installer");

            site.Run("0\n");

            Assert.False(File.Exists(site.Root + "/IxralixInstaller_Update_1001.exe"));
            Assert.True(File.Exists(site.Root + "/Catchfish_Data/app.info"));
            Assert.Equal(new[] { "base", "fish" }, AppUpdate.moduleNameArray);
        }
    }

    [Fact]
    public void CoreFilesAreDownloadedFromTheirServedNamesAndTheCatalogMd5IsKept()
    {
        using (Site site = new Site())
        {
            site.Run();

            // Core files are served under a ".waby123" name and saved under their local extension,
            // so app.waby123 becomes app.info and core.waby123 becomes core.json.
            AssertSameFile(site.Served + "/update/Catchfish_Data/app.waby123", site.Root + "/Catchfish_Data/app.info");
            AssertSameFile(site.Served + "/update/Catchfish_Data/Managed/core.waby123", site.Root + "/Catchfish_Data/Managed/core.json");
            // check_version_md5 holds the MD5 of catalog.dat exactly as served.
            Assert.Equal(Md5(File.ReadAllBytes(site.Served + "/update/catalog.dat")), File.ReadAllText(site.Root + "/check_version_md5"));
        }
    }

    [Fact]
    public void CoreFilesWithAMatchingMd5AreKeptAndChangedOnesDownloadedAgain()
    {
        using (Site site = new Site())
        {
            Site.Write(site.Root + "/Catchfish_Data/app.info", File.ReadAllBytes(site.Served + "/update/Catchfish_Data/app.waby123"));
            // With the served copy gone, any download of app.info would get a 404, so the run only
            // succeeds if the matching local file is kept.
            File.Delete(site.Served + "/update/Catchfish_Data/app.waby123");
            // Three bytes cannot match the catalog's MD5, so core.json must be fetched again.
            Site.Write(site.Root + "/Catchfish_Data/Managed/core.json", new byte[] { 1, 2, 3 });

            site.Run();

            AssertSameFile(site.Served + "/update/Catchfish_Data/Managed/core.waby123", site.Root + "/Catchfish_Data/Managed/core.json");
            Assert.True(File.Exists(site.Root + "/check_version_md5"));
        }
    }

    [Fact]
    public void WithoutACatalogTheErrorIsShownAndALocalCatalogStandsIn()
    {
        using (Site site = new Site())
        {
            string catalog = File.ReadAllText(site.Served + "/update/catalog.dat");
            File.Delete(site.Served + "/update/catalog.dat");

            Assert.Contains("配置文件获取失败", site.Run());
            // A failed catalog fetch leaves the root untouched.
            Assert.False(Directory.Exists(site.Root + "/Catchfish_Data"));

            // A catalog.dat in the root takes over when the server has none.
            File.WriteAllText(site.Root + "/catalog.dat", catalog);
            Assert.DoesNotContain("配置文件获取失败", site.Run());
            Assert.True(File.Exists(site.Root + "/Catchfish_Data/Managed/core.json"));
        }
    }

    [Fact]
    public void ResourceModulesAreDownloadedAndTheirCrcListsWritten()
    {
        using (Site site = new Site())
        {
            // With isDotUseYoo set to 1, each module named in moduleList is downloaded under
            // bundle/data in place of the YooAsset patch.
            site.Edit(LauncherInfo, "\"isDotUseYoo\": 0", "\"isDotUseYoo\": 1");

            site.Run();

            string modules = site.Root + "/Catchfish_Data/bundle/data/";
            foreach (string module in new[] { "hall", "fish" })
            {
                // Each .crc line is "name|hash". The served file is named name_hash and saved
                // locally as name, so hall.cfg_5b040ac1db1d999f68fd318c02f19059 becomes
                // hall/hall.cfg.
                string[] lines = File.ReadAllLines(site.Served + "/update/package/" + module + ".crc");
                // Blank lines are dropped and both lists are sorted, so only the set of lines is
                // compared.
                Assert.Equal(lines.OrderBy(line => line), File.ReadAllLines(modules + module + ".crc").Where(line => line != "").OrderBy(line => line));
                foreach (string[] file in lines.Select(line => line.Split('|')))
                    AssertSameFile(site.Served + "/update/package/" + module + "/" + file[0] + "_" + file[1], modules + module + "/" + file[0]);
            }
        }
    }

    [Fact]
    public void AModuleFileThatFailsOnceIsDownloadedAgainBeforeItsCrcListIsSaved()
    {
        using (Site site = new Site())
        {
            site.Edit(LauncherInfo, "\"isDotUseYoo\": 0", "\"isDotUseYoo\": 1");
            string served = site.Served + "/update/package/hall/hall.cfg_5b040ac1db1d999f68fd318c02f19059";
            // Holding the file aside makes the first request for it answer 404.
            File.Move(served, served + ".held");

            // The file is put back when the first failure line is printed, so the retry finds it.
            site.Run(printed: line => { if (line.StartsWith("下载失败(0次)")) File.Move(served + ".held", served); });

            AssertSameFile(served, site.Root + "/Catchfish_Data/bundle/data/hall/hall.cfg");
            Assert.Equal(File.ReadAllLines(site.Served + "/update/package/hall.crc").OrderBy(line => line),
                File.ReadAllLines(site.Root + "/Catchfish_Data/bundle/data/hall.crc").Where(line => line != "").OrderBy(line => line));
            // The pre-download file shows that the run went on after the module step.
            Assert.True(File.Exists(site.Root + "/Catchfish_Data/yoo/default_1"));
        }
    }

    [Fact]
    public void AnEmptyModuleListCompletesAtOnceAndThePreDownloadFollows()
    {
        using (Site site = new Site())
        {
            // moduleList becomes empty while isDotUseYoo is set to 1.
            site.Edit(LauncherInfo, "\"isDotUseYoo\": 0, \"moduleList\": \"hall|fish\"", "\"isDotUseYoo\": 1, \"moduleList\": \"\"");

            site.Run();

            // No module is downloaded, so no bundle folder is created, yet the pre-download zip is
            // still saved.
            Assert.False(Directory.Exists(site.Root + "/Catchfish_Data/bundle"));
            AssertSameFile(site.Served + "/download/prozip/default_1.zip", site.Root + "/Catchfish_Data/yoo/default_1");
        }
    }

    [Fact]
    public void YooAssetPatchDownloadsTheLabelledBundlesClearsTheCacheAndEndsInThePreDownload()
    {
        using (Site site = new Site())
        {
            string cache = site.Root + "/Catchfish_Data/yoo/";
            // unused.bundle is not in the manifest, so clearing the cache must delete it.
            Site.Write(cache + "DefaultPackage/unused.bundle", new byte[] { 1 });

            var found = RunPatch(site);

            var message = Assert.Single(found);
            Assert.Equal(3, message.TotalCount);
            // 37 is the sum of the size fields of the three bundles fetched from the two packages.
            Assert.Equal(37, message.TotalSizeBytes);
            foreach (string bundle in new[] { "DefaultPackage/hall.bundle", "DefaultPackage/fish.bundle", "SoundPackage/music.bundle" })
                AssertSameFile(site.Served + "/update/yoo/" + bundle, cache + bundle);
            // boss.bundle is not fetched by the patch; it appears only when the pre-download zip
            // is unpacked.
            Assert.False(File.Exists(cache + "DefaultPackage/boss.bundle"));
            Assert.False(File.Exists(cache + "DefaultPackage/unused.bundle"));
            Assert.True(File.Exists(cache + "default_1"));
        }
    }

    [Fact]
    public void WithNothingToDownloadThePatchGoesStraightToThePreDownload()
    {
        using (Site site = new Site())
        {
            // The exact served bytes give each bundle the manifest's length, so nothing is left to
            // download and no FoundUpdateFiles message is raised.
            foreach (string bundle in new[] { "DefaultPackage/hall.bundle", "DefaultPackage/fish.bundle", "SoundPackage/music.bundle" })
                Site.Write(site.Root + "/Catchfish_Data/yoo/" + bundle, File.ReadAllBytes(site.Served + "/update/yoo/" + bundle));

            Assert.Empty(RunPatch(site));
            Assert.True(File.Exists(site.Root + "/Catchfish_Data/yoo/default_1"));
        }
    }

    [Fact]
    public void AFailedPatchDownloadIsRetriedThroughTheUserEvent()
    {
        using (Site site = new Site())
        {
            // fish.bundle now always fails. Answering "1" retries, and the second message counts
            // only fish.bundle because the other two are cached by then. The second failure finds
            // no further answer, so the run ends before the pre-download.
            File.Delete(site.Served + "/update/yoo/DefaultPackage/fish.bundle");

            var found = RunPatch(site, "1\n");

            Assert.Equal(new[] { 3, 1 }, found.Select(message => message.TotalCount));
            Assert.False(File.Exists(site.Root + "/Catchfish_Data/yoo/default_1"));
        }
    }

    [Fact]
    public void PreDownloadResumesAPartialZipAndUnpacksItAtTheNextStart()
    {
        using (Site site = new Site())
        {
            string zip = site.Served + "/download/prozip/default_1.zip";
            string partial = site.Root + "/Catchfish_Data/yoo/default_1";
            // The first 100 bytes stand for an interrupted download that the launcher must
            // complete rather than restart.
            Site.Write(partial, File.ReadAllBytes(zip).Take(100).ToArray());

            site.Run();
            AssertSameFile(zip, partial);

            // isUnZip set to 1 makes the next start unpack the saved zip into the cache.
            site.Edit(PreDownloadInfo, "\"isUnZip\": 0", "\"isUnZip\": 1");
            site.Run();
            Assert.Equal("boss bundle\n", File.ReadAllText(site.Root + "/Catchfish_Data/yoo/DefaultPackage/boss.bundle"));
        }
    }

    [Fact]
    public void APreDownloadThatFailsIsRetriedAndResumed()
    {
        using (Site site = new Site())
        {
            string zip = site.Served + "/download/prozip/default_1.zip";

            site.Run(printed: line =>
            {
                // The zip is moved away once the first request is printed and restored at the
                // warning, so only the first attempt fails.
                if (line.StartsWith("第一次request"))
                    File.Move(zip, zip + ".held");
                else if (line.StartsWith("Warning: 预下载包出错"))
                    File.Move(zip + ".held", zip);
            });

            AssertSameFile(zip, site.Root + "/Catchfish_Data/yoo/default_1");
        }
    }

    [Fact]
    public void APreDownloadModuleOutsideTheZipFolderIsSkipped()
    {
        using (Site site = new Site())
        {
            // A module name of "../evil" would resolve outside the zip folder. Copying the zip to
            // download/evil_1.zip means the server would answer it, so the assertion tests that
            // the name is skipped, not that the download missed.
            site.Edit(PreDownloadInfo, "\"downloadMoudle\": \"default\"", "\"downloadMoudle\": \"../evil|default\"");
            File.Copy(site.Served + "/download/prozip/default_1.zip", site.Served + "/download/evil_1.zip");

            site.Run();

            Assert.False(File.Exists(site.Root + "/Catchfish_Data/evil_1"));
            Assert.True(File.Exists(site.Root + "/Catchfish_Data/yoo/default_1"));
        }
    }

    [Fact]
    public void MyPlayerPrefsReadsBackWhatIsSetAndTheDefaultForAMissingKey()
    {
        // A fresh key each run keeps values stored by earlier runs from satisfying the default
        // checks.
        string key = "test_" + Guid.NewGuid().ToString("N");

        Assert.Equal("none", MyPlayerPrefs.GetString(key, "none"));
        Assert.Equal(7, MyPlayerPrefs.GetInt(key + "_int", 7));
        MyPlayerPrefs.SetString(key, "value");
        MyPlayerPrefs.SetInt(key + "_int", 42);
        Assert.Equal("value", MyPlayerPrefs.GetString(key, "none"));
        Assert.Equal(42, MyPlayerPrefs.GetInt(key + "_int", 7));
        // A value written through UnityEngine.PlayerPrefs must also be read back by MyPlayerPrefs.
        UnityEngine.PlayerPrefs.SetString(key + "_prefs", "saved");
        Assert.Equal("saved", MyPlayerPrefs.GetString(key + "_prefs", "none"));
    }
}
