/*
 * End-to-end tests of the launcher's jobs: update, repair, size and progress reporting, speed
 * limit, pause, the four error statuses, settings, logging, channel choice and release. Each test
 * builds a Pipeline, steps the shared GameProcess until a final status, then checks files on disk
 * and the paths the server recorded. Process-wide settings such as the download speed are reset in
 * finally blocks, because the next test drives the same singleton.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static DRADEDEX.Tests.Pipeline;

namespace DRADEDEX.Tests
{
    /// <summary>
    /// One test a job of ../shared/JOBS.md, each driving GameProcess as the launcher does.
    /// </summary>
    [Collection("GameProcess")]
    public class JobTests
    {
        [Fact]
        public void FirstUpdateFetchesClientResourcesAndChosenVoiceThenSecondRunFetchesNothing()
        {
            using (Pipeline p = new Pipeline())
            {
                byte[] bundle = Bytes(3000);
                byte[] json = Encoding.UTF8.GetBytes("{\"a\":1}");
                p.AddResource("ui.bundle", bundle);
                p.AddResource("config.json", json);
                // Two voice packs are published. Choosing channel 2 below is expected to select
                // JPvoice.gf only: the asserts check that its entries are unpacked and that
                // CNvoice.gf is never requested.
                p.AddResource("JPvoice.gf", Zip("voice_jp/a.acb", "voice_jp/b.acb"));
                p.AddResource("CNvoice.gf", Zip("voice_cn/a.acb"));
                p.Init();
                p.Process.InitVoiceChannel(2);
                p.Process.InitDownload();

                Assert.Equal(1111, p.RunToEnd());
                Assert.True(File.Exists(Path.Combine(p.Client, "Game.txt")));
                Assert.True(File.Exists(Path.Combine(p.Client, "Data", "readme.txt")));
                // The client zip is removed once it has been unpacked into the client folder.
                Assert.False(File.Exists(Path.Combine(p.Client, "DRADEDEX_Exilium_Origin.zip")));
                Assert.Equal(Md5(bundle), Md5(Path.Combine(p.AssetCache, "ui.bundle")));
                Assert.Equal(Md5(json), Md5(Path.Combine(p.AssetCache, "config.json")));
                Assert.True(File.Exists(Path.Combine(p.AssetCache, "voice_jp", "b.acb")));
                // A .gf pack is likewise unpacked into the asset cache and then removed.
                Assert.False(File.Exists(Path.Combine(p.AssetCache, "JPvoice.gf")));
                Assert.DoesNotContain("/" + ResPath + "CNvoice.gf", p.Server.Requests);
                // The voice is stored once: a later choice leaves it as it is.
                p.Process.InitVoiceChannel(1);
                p.Process.InitVoiceChannel(2);
                string config = File.ReadAllText(Path.Combine(p.Cache, "GameConfig.cfg"));
                Assert.Contains("AvgVoiceKey:1", config);
                Assert.Contains("ClientVersion:1.0.0", config);
                // The cached resource version is stored in the five-part form that GFVersion
                // parses.
                Assert.Contains("CacheResVersion:1.0.0.999999.1", config);

                // Clearing the log makes the assertion below see only the second run's requests.
                p.Server.Requests.Clear();
                p.Process.InitDownload();
                Assert.Equal(1111, p.RunToEnd());
                // Only the network check may still ask for Version.txt.
                Assert.All(p.Server.Requests, path => Assert.EndsWith("Version.txt", path));
            }
        }

        [Fact]
        public void RepairDeletesDamagedBundleAndNextStateDownloadsItAgain()
        {
            using (Pipeline p = new Pipeline())
            {
                byte[] bundle = Bytes(2000);
                p.AddResource("ui.bundle", bundle);
                p.AddResource("scene.bundle", Bytes(1000));
                Assert.Equal(1111, p.InitAndRun());
                string path = Path.Combine(p.AssetCache, "ui.bundle");
                File.WriteAllText(path, "damaged");

                p.Process.InitFix();
                // Status 12 means the repair pass found damaged files and stopped for the launcher
                // to act. Stopping at 1111 instead would fail the assertion.
                Assert.Equal(12, p.RunUntil(status => status == 12 || status == 1111));
                // Damaged files are reported by their index names, with the "{0}/" prefix used in
                // Version.txt.
                Assert.Equal(new[] { "{0}/ui.bundle" }, p.Process.GetErrorFiles());
                Assert.False(File.Exists(path));
                // status / 100 % 100 takes the hundreds and thousands digits: for example, 10512
                // gives 105 and then 5. The run waits there before NextState moves it on.
                p.RunUntil(status => status / 100 % 100 == 5);
                p.Process.NextState();
                Assert.Equal(1111, p.RunToEnd());
                Assert.Equal(Md5(bundle), Md5(path));

                // With the bundle restored, a second repair finds nothing and reaches 1111 without
                // stopping at 12.
                p.Process.InitFix();
                Assert.Equal(1111, p.RunToEnd());
            }
        }

        [Fact]
        public void TotalSizeIsListedSizesPlusClientAndDoesNotFallWhenClientFinishesFirst()
        {
            using (Pipeline p = new Pipeline())
            {
                p.AddResource("slow.bundle", Bytes(5000));
                p.AddResource("fast.json", Bytes(700));
                // Delaying the bundle by 1.5 s lets the client archive finish while a resource is
                // still downloading.
                p.Server.Delays["/" + ResPath + "slow.bundle"] = 1500;
                // The expected total is the listed sizes, 5000 + 700 = 5700, plus the length of
                // the client zip on the server.
                long expected = 5700 + new FileInfo(Path.Combine(p.Server.Root, "client/1.0.0/DRADEDEX_Exilium_Origin.zip")).Length;
                p.Init();
                p.Process.InitDownload();

                List<long> totals = new List<long>();
                bool clientFinishedFirst = false;
                int end = p.RunUntil(status =>
                {
                    if (status == 1111 || status >= 99901)
                    {
                        return true;
                    }
                    // The test treats a status ending in 11 as the client step having finished.
                    clientFinishedFirst |= status % 100 == 11;
                    // A total of zero is treated as not yet known and is skipped, so only reported
                    // totals are compared.
                    if (p.Process.TotalSize() != 0)
                    {
                        totals.Add(p.Process.TotalSize());
                        Assert.InRange(p.Process.ProgressPercent(), 0f, 1f);
                    }
                    return false;
                });

                Assert.Equal(1111, end);
                Assert.True(clientFinishedFirst);
                Assert.NotEmpty(totals);
                // Every sample must equal the full total, so the total may not shrink when the
                // client's share is done.
                Assert.All(totals, total => Assert.Equal(expected, total));
            }
        }

        [Fact]
        public void SpeedLimitMakesTheDownloadTakeAtLeastSizeOverSpeed()
        {
            using (Pipeline p = new Pipeline())
            {
                // 96 KiB at a limit of 32 takes 3 s if the limit is in KiB per second. The 2.7 s
                // bound below leaves 0.3 s of slack.
                p.AddResource("big.bundle", Bytes(96 * 1024));
                p.Init();
                try
                {
                    p.Process.SetDownloadSpeed(32);
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    p.Process.InitDownload();
                    Assert.Equal(1111, p.RunToEnd());
                    Assert.True(stopwatch.Elapsed.TotalSeconds >= 2.7, "took " + stopwatch.Elapsed);
                }
                finally
                {
                    // The limit lives on the singleton; leaving it set would slow every later
                    // test.
                    p.Process.SetDownloadSpeed(0);
                }
            }
        }

        [Fact]
        public void PauseStopsTheDownloadAndResumeFinishesIt()
        {
            using (Pipeline p = new Pipeline())
            {
                byte[] bundle = Bytes(64 * 1024);
                p.AddResource("big.bundle", bundle);
                // A file being downloaded is written under its name plus ".download" until it is
                // complete.
                string part = Path.Combine(p.AssetCache, "big.bundle.download");
                p.Init();
                try
                {
                    // At 16 the 64 KiB file takes about 4 s, leaving time to pause partway
                    // through.
                    p.Process.SetDownloadSpeed(16);
                    p.Process.InitDownload();
                    p.RunUntil(status => File.Exists(part) && new FileInfo(part).Length > 0);

                    p.Process.Pause();
                    // Update returns 1 while the process is paused.
                    Assert.Equal(1, p.Process.Update());
                    // The first sleep lets writes already in flight land; the length must then
                    // stay the same for a further second.
                    Thread.Sleep(500);
                    long length = new FileInfo(part).Length;
                    Thread.Sleep(1000);
                    Assert.Equal(length, new FileInfo(part).Length);
                    Assert.Equal(1, p.Process.Update());
                    Assert.True(length < bundle.Length);
                }
                finally
                {
                    p.Process.SetDownloadSpeed(0);
                    // Resume runs in finally so the singleton is not left paused if an assertion
                    // fails.
                    p.Process.Resume();
                }
                Assert.Equal(1111, p.RunToEnd());
                Assert.Equal(Md5(bundle), Md5(Path.Combine(p.AssetCache, "big.bundle")));
            }
        }

        [Fact]
        public void NoServerGivesDownloadError()
        {
            using (Pipeline p = new Pipeline())
            {
                // With nothing listening, the first download fails and the run ends with 99902.
                p.Server.Dispose();
                Assert.Equal(99902, p.InitAndRun());
            }
        }

        [Fact]
        public void ResumeAfterAnErrorRestartsTheStates()
        {
            // Without a client zip, the client download gets a 404, so the first run ends with
            // 99902.
            using (Pipeline p = new Pipeline(withClient: false))
            {
                p.AddResource("ui.bundle", Bytes(100));
                Assert.Equal(99902, p.InitAndRun());
                p.ServeFile("client/1.0.0/DRADEDEX_Exilium_Origin.zip", Zip("Game.txt"));
                p.Process.Pause();
                // Pause then Resume clears the error and starts the states again; the zip served
                // since then is now found.
                p.Process.Resume();
                Assert.Equal(1111, p.RunToEnd());
                Assert.True(File.Exists(Path.Combine(p.Client, "Game.txt")));
                Assert.True(File.Exists(Path.Combine(p.AssetCache, "ui.bundle")));
            }
        }

        [Fact]
        public void ClientArchiveThatIsNoZipOrPackThatCannotBeUnpackedGivesUnpackError()
        {
            using (Pipeline p = new Pipeline())
            {
                // Content that is not a zip makes unpacking the client fail with 99903.
                p.ServeFile("client/1.0.0/DRADEDEX_Exilium_Origin.zip", Encoding.UTF8.GetBytes("not a zip"));
                Assert.Equal(99903, p.InitAndRun());
            }
            using (Pipeline p = new Pipeline())
            {
                // A folder stands where the pack's file goes; once it is gone, Resume unpacks.
                p.AddResource("pack.gf", Zip("voice/a.acb"));
                string entry = Path.Combine(p.AssetCache, "voice", "a.acb");
                // A folder at the entry's path makes writing that entry fail during unpacking.
                Directory.CreateDirectory(entry);
                Assert.Equal(99903, p.InitAndRun());
                Directory.Delete(entry);
                p.Process.Pause();
                p.Process.Resume();
                Assert.Equal(1111, p.RunToEnd());
                Assert.True(File.Exists(entry));
            }
        }

        [Fact]
        public void FileLargerThanTheFreeDiskGivesDiskSpaceError()
        {
            using (Pipeline p = new Pipeline())
            {
                // The listed size is 2^60 bytes, larger than any disk, while only 10 bytes are
                // served.
                p.AddResource("huge.bundle", Bytes(10), 1L << 60);
                // Removing the served file shows the free-space check fails on the listed size
                // alone, before any download.
                File.Delete(Path.Combine(p.Server.Root, ResPath + "huge.bundle"));
                Assert.Equal(99901, p.InitAndRun(20));
            }
        }

        [Fact]
        public void ServerGoneOrSilentAfterUpdateGivesNetworkError()
        {
            using (Pipeline p = new Pipeline())
            {
                p.AddResource("ui.bundle", Bytes(100));
                Assert.Equal(1111, p.InitAndRun());
                // Stopping the server after a complete run leaves only the network check, which
                // then fails with 99904.
                p.Server.Dispose();
                p.Process.Pause();
                p.Process.Resume();
                Assert.Equal(99904, p.RunUntil(status => status == 99904, 20));

                // A server that takes connections and never answers: every check times out.
                TcpListener silent = new TcpListener(IPAddress.Loopback, new Uri(p.Server.Url).Port);
                // Listening on the same port accepts TCP connections but never sends an HTTP
                // reply.
                silent.Start();
                try
                {
                    p.Process.Pause();
                    p.Process.Resume();
                    // The longer limit leaves room for the network check to time out.
                    Assert.Equal(99904, p.RunUntil(status => status == 99904, 40));
                }
                finally
                {
                    silent.Stop();
                }
            }
        }

        [Fact]
        public void SettingsSurviveANewInitOfTheSameCache()
        {
            using (Pipeline p = new Pipeline())
            {
                p.Init();
                Assert.True(p.Process.SetSetting("Server", "127.0.0.1:9000"));
                // A second Init of the same cache folder reads back the saved value.
                p.Init();
                Assert.Equal("127.0.0.1:9000", p.Process.GetSetting("Server"));
                // A setting that is not present comes back as "0", not null.
                Assert.Equal("0", p.Process.GetSetting("Missing"));
            }
        }

        [Fact]
        public void LoggerCallsReachTheDailyLogFileAtTheStoredLevel()
        {
            using (Pipeline p = new Pipeline())
            {
                // A unique id separates this run's lines from older content in the shared daily
                // log.
                string id = Guid.NewGuid().ToString("N");
                p.Init();
                p.Process.SetSetting("LogLevel", "4");
                // Each LogLevel change takes effect only after Init reads the settings again.
                p.Init();
                Logger.Warn("warn-" + id);
                Logger.Error("error-" + id);
                p.Process.SetSetting("LogLevel", "2");
                p.Init();
                Logger.Info("info-" + id);

                // The logs folder is relative to the working directory; the file written most
                // recently is taken as today's log.
                string file = Directory.GetFiles("logs", "log*.txt").OrderBy(File.GetLastWriteTimeUtc).Last();
                string log;
                // FileShare.ReadWrite is needed because the logger may still hold the file open
                // for writing.
                using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    log = reader.ReadToEnd();
                }
                // At level 4, Warn is filtered out while Error still reaches the log.
                Assert.DoesNotContain("warn-" + id, log);
                Assert.Contains("[ERR] error-" + id, log);
                Assert.Contains("[INF] info-" + id, log);
            }
        }

        [Fact]
        public void ChannelOneIsTheVNServer()
        {
            GameProcess.Instance.InitChannel(1);
            Assert.True(GFUtils.IsVNServer());
            // Setting channel 0 again leaves the singleton in the non-VN state for later tests.
            GameProcess.Instance.InitChannel(0);
            Assert.False(GFUtils.IsVNServer());
        }

        [Fact]
        public void ReleaseEndsDownloadsAndClearLeavesTheManagerReadyForAnotherRun()
        {
            using (Pipeline p = new Pipeline())
            {
                p.AddResource("ui.bundle", Bytes(100));
                p.Init();
                try
                {
                    // After Release, a download started with InitDownload makes no progress, so
                    // the run times out within 2 s and writes no file.
                    p.Process.Release();
                    p.Process.InitDownload();
                    Assert.Throws<TimeoutException>(() => p.RunToEnd(2));
                    Assert.False(File.Exists(Path.Combine(p.AssetCache, "ui.bundle")));
                }
                finally
                {
                    // Clear runs in finally so the singleton can download again even if an
                    // assertion above fails.
                    p.Process.Clear();
                }
                p.Process.InitDownload();
                Assert.Equal(1111, p.RunToEnd());
                Assert.True(File.Exists(Path.Combine(p.AssetCache, "ui.bundle")));
            }
        }
    }
}
