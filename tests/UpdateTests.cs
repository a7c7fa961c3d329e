/*
 * Drives the whole update through Scenario: each test edits CDN or local files, starts the Player
 * with chosen arguments, runs frames and checks what was written, requested, reported or shown.
 * Starting twice in one Scenario shows a second run reusing what the first left in the data
 * folder. Failure paths end in a confirmBox whose text the tests read and whose buttons they
 * click. The last test reaches the private UpdateMgr.Compare by reflection and checks
 * LogUploader.PackArray.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using GameLoader;
using Init.Update;
using UnityEngine;
using Xunit;

// The update jobs, each through the Driver as the Player starts it.
public class UpdateTests
{
    [Fact]
    public void FullUpdate_WritesGameLoaderAndVersion_ThenFindsItCurrent()
    {
        using (Scenario s = new Scenario())
        {
            s.Start();
            s.Run();
            Assert.Equal(s.Read("gameloader.bytes"), File.ReadAllText(s.GameLoader));
            Assert.Contains("<GameLoaderVersion>1.0.1</GameLoaderVersion>", File.ReadAllText(Path.Combine(s.Data, "RuntimeResource/Config/VersionInfo.xml")));
            // After a download, progress ends at 0.09; when the game loader is already current it
            // ends at 0.07.
            Assert.Equal(0.09f, s.driver.progressBar.progress);
            Assert.Equal("Download And Update GameLoader OK", s.driver.progressBar.tip);

            // Same data folder, so exactly one gameloader.bytes request across both runs shows the
            // second run skipped the download.
            s.Start();
            s.Run();
            Assert.Single(s.cdn.requests, r => r.Contains("gameloader.bytes"));
            Assert.Equal(0.07f, s.driver.progressBar.progress);
        }
    }

    [Fact]
    public void LocalCfgAndCommon_AreUsedInsteadOfDownloads()
    {
        using (Scenario s = new Scenario())
        {
            s.Write("../data/RuntimeResource/Config/cfg.xml", s.Read("cfg.xml"));
            // The local common.xml has 1.0.1 changed to 1.0.0; neither config file is then
            // requested and no game loader is written.
            s.Write("../data/RuntimeResource/Config/common.xml", s.Read("common.xml").Replace("1.0.1", "1.0.0"));
            s.Start();
            s.Run();
            Assert.DoesNotContain("cfg.xml", s.Requests);
            Assert.DoesNotContain("common.xml", s.Requests);
            Assert.False(File.Exists(s.GameLoader));
        }
    }

    [Theory]
    [InlineData("com.quavelix.utils.Config.pfChannel=7", "node=channel")]
    [InlineData("com.quavelix.utils.Config.pfChannel=8", "node=pf")]
    [InlineData("com.quavelix.utils.Config.fnGameId=2", "node=name")]
    public void PlatformConfig_TakesTheCfgUrlOfTheMostSpecificNode(string extra, string node)
    {
        // With no local system_config.xml, the launcher goes through platform.xml; each row adds
        // one start argument, and the node= value in a request shows which node supplied the cfg
        // URL.
        using (Scenario s = new Scenario(localSystemConfig: false))
        {
            // Sets cdnName back to the shipped host, replacing the one Scenario set.
            Driver.cdnName = "localhost:18081/";
            s.Start("Android", "com.quavelix.utils.Config.platformName=demo", "com.quavelix.utils.Config.fnGameId=1001", extra);
            s.Run();
            Assert.Contains("platform.xml", s.Requests);
            Assert.Contains(node, s.Requests);
            Assert.True(File.Exists(s.GameLoader));
        }
    }

    [Fact]
    public void PlatformConfig_WithNoNode_FallsBackToTheSystemCfg()
    {
        using (Scenario s = new Scenario(localSystemConfig: false))
        {
            Driver.cdnName = "localhost:18081/";
            s.Start("Android", "com.quavelix.utils.Config.platformName=other");
            s.Run();
            // A platform name with no matching node adds no node= query, and the update still
            // completes.
            Assert.DoesNotContain("node=", s.Requests);
            Assert.True(File.Exists(s.GameLoader));
        }
    }

    [Fact]
    public void LanguageList_IsDownloadedOnceWhenItsMd5Differs()
    {
        using (Scenario s = new Scenario())
        {
            s.Start();
            s.Run();
            // After the first run the parsed list and the file at Driver.langUrl both match the
            // CDN copy; the second run shows the same tip and makes no new language request.
            Assert.Equal("Checking the game version", Driver.langList[23]);
            Assert.Equal(s.Read("language.txt"), File.ReadAllText(Driver.langUrl));

            s.Start();
            s.Run();
            Assert.Equal("Checking the game version", s.driver.progressBar.tip);
            Assert.Single(s.cdn.requests, r => r.Contains("language.txt"));
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LanguageListMissingOnTheCdn_KeepsTheSavedList_AndTheUpdateGoesOn(bool openCDNBak)
    {
        using (Scenario s = new Scenario())
        {
            // The word replacement makes the saved list differ from the CDN sample; with the CDN
            // copy deleted, both backup settings must keep it and still write the game loader.
            string saved = File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "Resources/language.txt")).Replace("updates", "saved");
            s.Write("../data/RuntimeResource/Config/language.txt", saved);
            File.Delete(Path.Combine(s.Cdn, "language.txt"));
            Driver.openCDNBak = openCDNBak;
            s.Start();
            s.Run();
            Assert.Equal(saved, File.ReadAllText(Driver.langUrl));
            Assert.True(File.Exists(s.GameLoader));
        }
    }

    [Fact]
    public void ProgramVersionNode_SendsTheLauncherToItsCommonFile()
    {
        using (Scenario s = new Scenario())
        {
            s.Write("gameloader_v.bytes", "GameLoader for V1.0.0");
            // common_v.xml names gameloader_v.bytes and turns the MD5 check off, so this unhashed
            // text is accepted.
            s.Write("common_v.xml", s.Read("common.xml").Replace("gameloader.bytes", "gameloader_v.bytes").Replace("IsCheckGameLoaderMd5>1", "IsCheckGameLoaderMd5>0"));
            // A V1.0.0 element in common.xml points the launcher to common_v.xml.
            s.Write("common.xml", s.Read("common.xml").Replace("</root>", "<V1.0.0>http://localhost:18081/common_v.xml</V1.0.0></root>"));
            s.Start();
            s.Run();
            Assert.Equal("GameLoader for V1.0.0", File.ReadAllText(s.GameLoader));
        }
    }

    [Fact]
    public void MainCdnDown_FilesComeFromTheBackup()
    {
        using (Scenario s = new Scenario(mainUp: false))
        {
            s.Start();
            s.Run();
            Assert.Equal(s.Read("gameloader.bytes"), File.ReadAllText(s.GameLoader));
            // With no main server, the game loader request shows up only in the backup server's
            // log.
            Assert.Contains("gameloader.bytes", string.Join(" ", s.bak.requests));
        }
    }

    [Fact]
    public void GameLoaderMissingOnBothCdns_RetryDialog_AndReportsReachTheLogServer()
    {
        using (Scenario s = new Scenario())
        {
            string gameLoader = s.Read("gameloader.bytes");
            File.Delete(Path.Combine(s.Cdn, "gameloader.bytes"));
            s.Start();
            // Runs until the retry dialog shows, then until at least two reports reach the server;
            // codes 9996 and 9994 must both be among them.
            s.Run(() => s.driver.confirmBox.isShow);
            Assert.Equal("The network is unavailable, the download failed(C0002)", s.driver.confirmBox.text);
            s.Run(() => s.cdn.reports.Count >= 2);
            Assert.Contains(s.cdn.reports, r => r.StartsWith("code:9996,"));
            Assert.Contains(s.cdn.reports, r => r.StartsWith("code:9994,"));

            // The file is put back before Retry so the next attempt succeeds.
            s.Write("gameloader.bytes", gameLoader);
            s.driver.confirmBox.OnClick("Retry");
            s.Run();
            Assert.True(File.Exists(s.GameLoader));
        }
    }

    [Fact]
    public void NeedUploadLogZero_SendsNoReport()
    {
        using (Scenario s = new Scenario())
        {
            File.Delete(Path.Combine(s.Cdn, "gameloader.bytes"));
            s.Write("common.xml", s.Read("common.xml").Replace("<NeedUploadLog>1", "<NeedUploadLog>0"));
            s.Start();
            s.Run(() => s.driver.confirmBox.isShow);
            // Runs until MonoBehaviour.RunFrame returns 0, giving any report time to arrive before
            // asserting none did.
            s.Run(() => MonoBehaviour.RunFrame() == 0);
            Assert.Empty(s.cdn.reports);
        }
    }

    [Fact]
    public void Start_OfflineWithNoCdn_ShowsTheTipAndFailureDialog_CloseQuits()
    {
        using (Scenario s = new Scenario(mainUp: false, bakUp: false))
        {
            s.Start("offline");
            // With "offline" the tip is already set when Start returns, before any frame runs.
            Assert.Equal(Driver.langList[23], s.driver.progressBar.tip);
            s.Run(() => s.driver.confirmBox.isShow);
            Assert.Equal("Network error, the download failed(C0001)", s.driver.confirmBox.text);
            s.driver.confirmBox.OnClick("Close");
            Assert.True(Application.isQuitRequested);
            // After Close the quit flag is set and the next Frame returns false.
            Assert.False(Player.Program.Frame());
        }
    }

    [Fact]
    public void WrongGameLoaderMd5_ShowsTheCheckDialog_AndWritesNothing()
    {
        using (Scenario s = new Scenario())
        {
            // Prefixing 0 makes the MD5 value one character too long, so it can never match.
            s.Write("common.xml", s.Read("common.xml").Replace("<GameLoaderMd5>", "<GameLoaderMd5>0"));
            s.Start();
            s.Run(() => s.driver.confirmBox.isShow);
            Assert.Equal(Driver.langList[22], s.driver.confirmBox.text);
            Assert.False(File.Exists(s.GameLoader));
            Assert.False(File.Exists(Path.Combine(s.Data, "RuntimeResource/Config/VersionInfo.xml")));
        }
    }

    [Fact]
    public void UnusableSystemConfig_E0002_CloseQuits()
    {
        using (Scenario s = new Scenario())
        {
            // An empty system config produces the E0002 dialog within Start itself, with no frames
            // run.
            s.Write("../data/RuntimeResource/Config/system_config.xml", "");
            s.Start();
            Assert.EndsWith("(E0002)", s.driver.confirmBox.text);
            s.driver.confirmBox.OnClick("Close");
            Assert.True(Application.isQuitRequested);
        }
    }

    [Fact]
    public void CfgFailedOffline_DialogStays_UntilTheNetworkIsBack()
    {
        using (Scenario s = new Scenario())
        {
            s.Start("offline");
            s.Run(() => s.driver.confirmBox.isShow);
            // Twenty frames offline leave the dialog up and make no request; setting
            // internetReachability then lets the update go on with no click.
            for (int i = 0; i < 20; i++)
            {
                Player.Program.Frame();
            }
            Assert.True(s.driver.confirmBox.isShow);
            Assert.Empty(s.cdn.requests);

            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            s.Run();
            Assert.False(s.driver.confirmBox.isShow);
            Assert.Contains("cfg.xml", s.Requests);
            Assert.True(File.Exists(s.GameLoader));
        }
    }

    [Fact]
    public void Rules_VersionCompare_AndUploadKeyPacking()
    {
        MethodInfo compare = typeof(UpdateMgr).GetMethod("Compare", BindingFlags.NonPublic | BindingFlags.Static);
        // Compare takes both versions split on dots; part by part it is numeric, so 1.0.10 beats
        // 1.0.9 and 1.2.0 is below 1.10.0, yet "2.0" against "1.0.0" gives 0 despite the different
        // first part.
        int Compare(string a, string b) => (int)compare.Invoke(null, new object[] { a.Split('.'), b.Split('.') });
        Assert.Equal(1, Compare("1.0.10", "1.0.9"));
        Assert.Equal(-1, Compare("1.2.0", "1.10.0"));
        Assert.Equal(0, Compare("1.0.1", "1.0.1"));
        Assert.Equal(0, Compare("2.0", "1.0.0"));

        // Bytes are joined as decimal numbers with commas; an empty array gives an empty string.
        Assert.Equal("1,22,3", LogUploader.PackArray(new byte[] { 1, 22, 3 }));
        Assert.Equal("", LogUploader.PackArray(new byte[0]));
    }
}
