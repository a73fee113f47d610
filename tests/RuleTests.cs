/*
 * Tests of the pieces the jobs rely on: GFVersion parsing, Unix timestamps, GameSettingConfig
 * parsing, the FileSystemManager index files, and DownloadManager events and speed cap. Most tests
 * work on the classes directly. The damaged-index test uses a Pipeline to build a real cache
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Framework.Download;
using Framework.FileSystem;
using Framework.Runtime;
using Xunit;
using static DRADEDEX.Tests.Pipeline;
using GFVersion = DRADEDEX.GameProcess.GFVersion;

namespace DRADEDEX.Tests
{
    /// <summary>
    /// The rules the jobs rest on: version strings, settings, the version indexes and downloads.
    /// </summary>
    [Collection("GameProcess")]
    public class RuleTests
    {
        [Fact]
        public void VersionParsesThreeAndFivePartsOnly()
        {
            GFVersion version;
            Assert.True(GFVersion.TryParse("1.2.3", out version));
            // A three-part version leaves Client and Code at -1 and prints back in three parts.
            Assert.Equal(new[] { 1, 2, 3, -1, -1 }, new[] { version.Major, version.Minor, version.Res, version.Client, version.Code });
            Assert.Equal("1.2.3", version.ToString());
            Assert.True(GFVersion.TryParse("1.2.3.4.5", out version));
            // In five parts the order is Major.Minor.Client.Code.Res, so "1.2.3.4.5" gives Client
            // 3, Code 4 and Res 5.
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, new[] { version.Major, version.Minor, version.Client, version.Code, version.Res });
            Assert.Equal(GFVersion.Parse("1.2.3.4.5"), version);
            // Only three or five numeric parts are accepted; empty strings, other part counts and
            // non-numbers fail.
            foreach (string bad in new[] { "", "1.2", "1.2.3.4", "1.2.3.4.5.6", "1.x.3", "1.2.3.4.y" })
            {
                Assert.False(GFVersion.TryParse(bad, out version), bad);
            }
        }

        [Fact]
        public void TimeStampsAreUnixTimeAlsoOutsideUtc()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            // On Unix, TZ sets the local zone, and ClearCachedData makes TimeZoneInfo read it
            // again. The finally block restores both.
            Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // Allowing only 5 s of drift means an eight-hour local offset would fail the
                // check.
                Assert.InRange(NetworkUtils.GetTimeStamp() - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -5, 5);
                Assert.InRange(NetworkUtils.GetTimeStampMS() - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -5000, 5000);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void SettingsKeepColonsInValuesAndTakeOnlyTrueOrFalseAsBool()
        {
            string folder = Directory.CreateTempSubdirectory("dradedex-cfg").FullName;
            // The file mixes a value containing colons, a "1" flag, a padded "true", a non-number
            // and a line with no colon.
            File.WriteAllText(Path.Combine(folder, "GameConfig.cfg"), "Url:http://a:1/\nFlag:1\nOn: true \nCount:x\nno colon\n");
            GameSettingConfig.Init(folder);
            // Only the first colon splits the key from the value, so the URL keeps its own colons.
            Assert.Equal("http://a:1/", GameSettingConfig.GetString("Url"));
            // "1" is neither true nor false, so GetBool returns whatever default it is given.
            Assert.True(GameSettingConfig.GetBool("Flag", true));
            Assert.False(GameSettingConfig.GetBool("Flag", false));
            Assert.True(GameSettingConfig.GetBool("On"));
            // A value that is not a number makes GetInt return the default.
            Assert.Equal(7, GameSettingConfig.GetInt("Count", 7));
            Assert.False(GameSettingConfig.CheckHasAttribute("no colon"));
        }

        /// <summary>
        /// A helper must be set before the manager can create or load file systems.
        /// </summary>
        private static FileSystemManager NewManager()
        {
            FileSystemManager manager = new FileSystemManager();
            manager.SetFileSystemHelper(new DefaultFileSystemHelper());
            return manager;
        }

        [Fact]
        public void IndexKeepsWritesReplacesAndDeletesAcrossLoads()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory("dradedex-fs").FullName, "index.d");
            FileSystemManager manager = NewManager();
            IFileSystem index = manager.CreateFileSystem(path, FileSystemAccess.ReadWrite, 2, 2);
            Assert.True(index.WriteFile("{0}/a.bundle", Encoding.ASCII.GetBytes("old")));
            // Writing an existing name replaces its content, which is why the length read back
            // later is 32.
            Assert.True(index.WriteFile("{0}/a.bundle", Encoding.ASCII.GetBytes("0123456789ABCDEF0123456789ABCDEF")));
            Assert.True(index.WriteFile("{0}/b.bundle", new byte[] { 1 }));
            // With the limits passed at creation, a third name is refused while two are stored.
            Assert.False(index.WriteFile("{0}/c.bundle", new byte[] { 2 }));
            Assert.True(index.DeleteFile("{0}/b.bundle"));
            // Deleting a name that is already gone returns false.
            Assert.False(index.DeleteFile("{0}/b.bundle"));
            manager.DestroyFileSystem(index, false);
            // Destroying the same file system twice does not throw.
            manager.DestroyFileSystem(index, false);

            index = manager.LoadFileSystem(path, FileSystemAccess.ReadWrite);
            Assert.False(index.HasFile("{0}/b.bundle"));
            Framework.FileSystem.FileInfo info = Assert.Single(index.GetAllFileInfos());
            Assert.Equal("{0}/a.bundle", info.Name);
            Assert.Equal(32, info.Length);
            byte[] small = new byte[4];
            // Reading into a buffer smaller than the file fills the buffer and returns the number
            // of bytes copied, here 4.
            Assert.Equal(4, index.ReadFile("{0}/a.bundle", small));
            Assert.Equal("0123", Encoding.ASCII.GetString(small));
            Assert.Equal(0, index.ReadFile("{0}/none", small));
            // For a missing name, the buffer overload returns 0 and the array overload returns
            // null.
            Assert.Null(index.ReadFile("{0}/none"));
            // Passing true deletes the backing file, so a later load throws.
            manager.DestroyFileSystem(index, true);
            Assert.False(File.Exists(path));
            Assert.ThrowsAny<Exception>(() => manager.LoadFileSystem(path, FileSystemAccess.ReadWrite));
        }

        [Fact]
        public void DamagedIndexThrowsOnLoadAndTheResourcePassStartsAFreshOne()
        {
            using (Pipeline p = new Pipeline())
            {
                p.AddResource("ui.bundle", Bytes(500));
                Assert.Equal(1111, p.InitAndRun());
                // The index file's name is the Base64 of the MD5 of "AssetBundleVersion", followed
                // by ".d".
                string index = Path.Combine(p.AssetCache, Convert.ToBase64String(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("AssetBundleVersion"))) + ".d");
                File.WriteAllText(index, "damaged index");
                Assert.ThrowsAny<Exception>(() => NewManager().LoadFileSystem(index, FileSystemAccess.ReadWrite));

                p.Server.Requests.Clear();
                // Resetting the cached resource version makes the next run go through the resource
                // pass again.
                p.Process.SetSetting("CacheResVersion", "0");
                p.Process.InitDownload();
                Assert.Equal(1111, p.RunToEnd());
                Assert.Contains("/" + ResPath + "ui.bundle", p.Server.Requests);
                FileSystemManager manager = NewManager();
                // The run replaced the damaged index with a new one that lists the bundle again.
                Assert.True(manager.LoadFileSystem(index, FileSystemAccess.Read).HasFile("{0}/ui.bundle"));
            }
        }

        /// <summary>
        /// Subscribes to the three events and calls SysUpdate every 20 ms until done holds or 30 s
        /// pass. Events are raised during SysUpdate, so nothing is recorded without pumping. The
        /// list is returned even if done never held.
        /// </summary>
        private static List<string> Pump(DownloadManager manager, Func<List<string>, bool> done)
        {
            List<string> events = new List<string>();
            manager.DownloadStart += (sender, e) => events.Add("start");
            manager.DownloadSuccess += (sender, e) => events.Add("success");
            manager.DownloadFailure += (sender, e) => events.Add("failure " + e.ErrorMessage);
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (!done(events) && stopwatch.Elapsed.TotalSeconds < 30)
            {
                manager.SysUpdate(0.02f, 0.02f);
                Thread.Sleep(20);
            }
            return events;
        }

        [Fact]
        public void MissingFileGivesStartThenFailureWith404AndLeavesNoFile()
        {
            using (TestServer server = new TestServer())
            {
                DownloadManager manager = new DownloadManager();
                manager.SysInitial();
                string path = Path.Combine(server.Root, "out", "none.bundle");
                bool raisedInAdd = false;
                manager.DownloadStart += (sender, e) => raisedInAdd = true;
                // A serial id of -1 would mean the download was refused.
                int serialId = manager.AddDownload(path, server.Url + "none.bundle");
                // Adding a download does not raise DownloadStart; that happens on a later
                // SysUpdate.
                Assert.False(raisedInAdd);
                Assert.NotEqual(-1, serialId);

                List<string> events = Pump(manager, list => list.Any(e => e.StartsWith("failure")));
                Assert.Equal("start", events[0]);
                Assert.Contains("404", events[1]);
                // A failed download leaves neither the target file nor a partial file.
                Assert.Empty(Directory.GetFiles(server.Root, "none.bundle*", SearchOption.AllDirectories));
                manager.SysFinalize();
            }
        }

        [Fact]
        public void SpeedCapMakesAFileTakeAtLeastSizeOverCap()
        {
            using (TestServer server = new TestServer())
            {
                byte[] bytes = Bytes(40 * 1024);
                File.WriteAllBytes(Path.Combine(server.Root, "file.bin"), bytes);
                DownloadManager manager = new DownloadManager();
                manager.SysInitial();
                // The cap is in bytes per second: 40 KiB at 20 KiB/s takes 2 s, and the 1.9 s
                // bound leaves 0.1 s of slack.
                manager.SetDownloadSpeed(20 * 1024);
                string path = Path.Combine(server.Root, "got", "file.bin");
                Stopwatch stopwatch = Stopwatch.StartNew();
                manager.AddDownload(path, server.Url + "file.bin");

                List<string> events = Pump(manager, list => list.Count == 2);
                Assert.Equal(new[] { "start", "success" }, events);
                Assert.True(stopwatch.Elapsed.TotalSeconds >= 1.9, "took " + stopwatch.Elapsed);
                Assert.Equal(Md5(bytes), Md5(path));
                manager.SysFinalize();
            }
        }
    }
}
