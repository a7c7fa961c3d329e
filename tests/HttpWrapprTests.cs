/*
 * Runs the HttpWrappr loaders against a running launcher. Each test builds a Scenario whose CDN
 * folder holds a zip made by Bundle, runs the Player until it would stop, then makes loader calls
 * whose callbacks Scenario.Wait turns into return values. Bundles, plain files, missing files and
 * an unreachable port show what each loader passes as data, raw bytes, error text or null. The
 * last test serves the game loader itself as a zip and checks what reaches streaming assets.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using GameLoader.IO;
using Init.Update;
using UnityEngine;
using Xunit;

// HttpWrappr's loaders through HttpWrappr.instance as the Driver sets it, after the launcher's own update.
public class HttpWrapprTests
{
    /// <summary>
    /// Builds an in-memory zip with one entry per name, each holding "asset " plus the name;
    /// Bundle("icon.png") gives an entry icon.png reading "asset icon.png".
    /// </summary>
    static byte[] Bundle(params string[] names)
    {
        MemoryStream data = new MemoryStream();
        using (ZipArchive zip = new ZipArchive(data, ZipArchiveMode.Create))
        {
            foreach (string name in names)
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                {
                    writer.Write("asset " + name);
                }
            }
        }
        // Called after the using block because the archive writes its central directory only on
        // dispose; MemoryStream.ToArray still works once the stream is closed.
        return data.ToArray();
    }

    /// <summary>
    /// Writes bundle.ab before Start so it is served from the first request, and runs frames until
    /// the Player has no more work, so the launcher's own update is over before any test call.
    /// </summary>
    static Scenario Started()
    {
        Scenario s = new Scenario();
        File.WriteAllBytes(Path.Combine(s.Cdn, "bundle.ab"), Bundle("icon.png", "logic.bytes"));
        s.Start();
        s.Run();
        return s;
    }

    [Fact]
    public void LoadWwwData_GivesTheBundlesTextAsset_OrThePlainBytesTwice()
    {
        using (Scenario s = Started())
        {
            string bundleUrl = "http://localhost:" + s.port + "/bundle.ab";
            string plainUrl = "http://localhost:" + s.port + "/cfg.xml";
            // The callback gets the entry logic.bytes as data and the whole downloaded file as
            // raw, so the first entry, icon.png, is not the one chosen.
            byte[][] bundle = s.Wait<byte[][]>(done => HttpWrappr.instance.LoadWwwData(bundleUrl, (p, data, raw) => done(new[] { data, raw }), false));
            Assert.Equal("asset logic.bytes", Encoding.UTF8.GetString(bundle[0]));
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Cdn, "bundle.ab")), bundle[1]);

            object[] plain = s.Wait<object[]>(done => HttpWrappr.instance.LoadWwwDataWithError(plainUrl, (p, data, raw, error) => done(new object[] { data, raw, error }), false));
            Assert.Equal(s.Read("cfg.xml"), Encoding.UTF8.GetString((byte[])plain[0]));
            // For a file that is not a zip, data and raw are the same array instance, not merely
            // equal bytes.
            Assert.Same(plain[0], plain[1]);
            Assert.Null(plain[2]);

            string error = s.Wait<string>(done => HttpWrappr.instance.LoadWwwDataWithError(plainUrl + ".missing", (p, data, raw, e) => done(e), false));
            // A missing file's error text starts with the status code 404.
            Assert.StartsWith("404", error);
        }
    }

    [Fact]
    public void LoadWwwDataForSpecial_GivesBytes_OrNullOnError()
    {
        using (Scenario s = Started())
        {
            string url = "http://localhost:" + s.port + "/cfg.xml";
            Assert.Equal(s.Read("cfg.xml"), Encoding.UTF8.GetString(s.Wait<byte[]>(done => HttpWrappr.instance.LoadWwwDataForSpecial(url, (p, data) => done(data)))));
            // This loader reports a failure only as null data, with no error text.
            Assert.Null(s.Wait<byte[]>(done => HttpWrappr.instance.LoadWwwDataForSpecial(url + ".missing", (p, data) => done(data))));
        }
    }

    [Fact]
    public void LoadWwwTexture2DInLocal_GivesTheMainTexture_OrFallsBackToTheFileUrl()
    {
        using (Scenario s = Started())
        {
            string file = Path.Combine(s.Cdn, "bundle.ab");
            // A local path yields the texture from entry icon.png, named without its extension;
            // the second identical call shows a repeat load of the same file still works.
            Texture2D texture = s.Wait<Texture2D>(done => HttpWrappr.instance.LoadWwwTexture2DInLocal(file, (p, t) => done(t)));
            Assert.Equal("icon", texture.name);
            Assert.Equal("icon", s.Wait<Texture2D>(done => HttpWrappr.instance.LoadWwwTexture2DInLocal(file, (p, t) => done(t))).name);
            File.WriteAllText(file + ".txt", "no bundle");
            // A readable file that is not a zip gives a null texture.
            Assert.Null(s.Wait<Texture2D>(done => HttpWrappr.instance.LoadWwwTexture2DInLocal(file + ".txt", (p, t) => done(t))));

            string[] missing = s.Wait<string[]>(done => HttpWrappr.instance.LoadWwwTexture2DInLocal(file + ".missing", (p, t) => done(new[] { p, t == null ? null : "texture" })));
            Assert.Equal(new[] { "file://" + file + ".missing", null }, missing);
        }
    }

    [Fact]
    public void LoadConfigContent_GivesTheBody_TheResponseCode_OrTheTransportError_AndDownloadGzipData()
    {
        using (Scenario s = Started())
        {
            string url = "http://localhost:" + s.port + "/cfg.xml";
            // Success gives the body and an empty error string, not null; an HTTP failure gives
            // null text and "responseCode:" followed by the code.
            Assert.Equal(new[] { s.Read("cfg.xml"), "" }, s.Wait<string[]>(done => HttpWrappr.instance.LoadConfigContent(url, (p, text, error) => done(new[] { text, error }))));
            Assert.Equal(new[] { null, "responseCode:404" }, s.Wait<string[]>(done => HttpWrappr.instance.LoadConfigContent(url + ".missing", (p, text, error) => done(new[] { text, error }))));
            // Nothing listens on a port FreePort has just released, so the request fails at
            // transport level; only that its error text is non-empty is checked.
            string down = "http://localhost:" + Scenario.FreePort() + "/cfg.xml";
            string[] failed = s.Wait<string[]>(done => HttpWrappr.instance.LoadConfigContent(down, (p, text, error) => done(new[] { text, error })));
            Assert.Null(failed[0]);
            Assert.NotEmpty(failed[1]);

            // DownloadGzipData returns bytes directly instead of through a callback; a plain file
            // comes back unchanged, and an unreachable host gives null.
            Assert.Equal(s.Read("cfg.xml"), Encoding.UTF8.GetString(HttpWrappr.instance.DownloadGzipData(url)));
            Assert.Null(HttpWrappr.instance.DownloadGzipData(down));
        }
    }

    [Fact]
    public void GameLoaderServedAsBundle_WritesItsTextAsset_AfterCheckingTheRawMd5()
    {
        using (Scenario s = new Scenario())
        {
            byte[] bundle = Bundle("gameloader.bytes");
            File.WriteAllBytes(Path.Combine(s.Cdn, "gameloader.bytes"), bundle);
            // Puts the MD5 of the whole zip, not of the extracted entry, into common.xml, so the
            // check is made on the raw download.
            string md5 = Regex.Match(s.Read("common.xml"), "<GameLoaderMd5>(.*)</GameLoaderMd5>").Groups[1].Value;
            s.Write("common.xml", s.Read("common.xml").Replace(md5, FileUtils.CreateMD5(bundle)));
            s.Start("WindowsPlayer");
            s.Run();
            // The written file holds the entry's text, not the zip, and lands under
            // Application.streamingAssetsPath instead of the Scenario data folder.
            Assert.Equal("asset gameloader.bytes", File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Resources/bytes/gameloader.bytes")));
        }
    }
}
