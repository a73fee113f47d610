/*
 * Test fixtures for driving GameProcess end to end. TestServer serves files from a temporary
 * folder over HTTP on the loopback address and records each requested path, optionally delaying
 * some of them. Pipeline gives each test its own server and work folder, publishes a client zip
 * and a Version.txt listing, and steps the shared GameProcess.Instance through Init, InitDownload
 * and repeated Update calls until a final status. Every Pipeline drives that one singleton, which
 * is why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DRADEDEX;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRADEDEX.Tests
{
    /// <summary>
    /// Serves the files under Root on 127.0.0.1 and records every path asked for; a path in
    /// Delays is answered only after that many milliseconds.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener m_Listener = new HttpListener();

        public TestServer()
        {
            // Each server gets a fresh temporary folder, so files served by one test never appear
            // on another test's server.
            Root = Directory.CreateTempSubdirectory("dradedex-cdn").FullName;
            // Binding port 0 lets the operating system pick a free port. The port is read back and
            // the probe is stopped so the HttpListener can register that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            // The thread is a background thread, so a server that is never disposed does not keep
            // the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Root { get; private set; }

        public string Url { get; private set; }

        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public ConcurrentDictionary<string, int> Delays { get; } = new ConcurrentDictionary<string, int>();

        private void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext blocks until a request arrives. Stopping the listener makes it
                    // throw, which ends this loop and the thread.
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                // Each request is answered on the thread pool, so a delayed path does not hold up
                // other requests.
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            // The path is recorded before any delay or file lookup, so it is counted even when the
            // answer is a 404.
            Requests.Enqueue(path);
            int delay;
            if (Delays.TryGetValue(path, out delay))
            {
                Thread.Sleep(delay);
            }
            // The leading slash is trimmed because Path.Combine would otherwise treat the request
            // path as rooted and drop Root.
            string file = Path.Combine(Root, path.TrimStart('/'));
            try
            {
                if (File.Exists(file))
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // A missing file gets an empty 404 response, which tests use to make a
                    // download fail.
                    context.Response.StatusCode = 404;
                }
                // If writing the answer fails, for example because the client has disconnected,
                // the exception is swallowed so the thread-pool item ends quietly.
                context.Response.Close();
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // Tests often stop the server themselves before Pipeline.Dispose runs. The IsListening
            // check makes that second call do nothing.
            if (m_Listener.IsListening)
            {
                m_Listener.Stop();
            }
        }
    }

    /// <summary>
    /// One launcher run against its own server and folders: client 1.0.0, resources 1.0.1.
    /// </summary>
    public sealed class Pipeline : IDisposable
    {
        /// <summary>
        /// This relative folder is used both to lay out served files and as the prefix tests look
        /// for in Server.Requests.
        /// </summary>
        public const string ResPath = "AssetBundles_Windows/1/";
        public readonly TestServer Server = new TestServer();
        public readonly string Work = Directory.CreateTempSubdirectory("dradedex-work").FullName;
        /// <summary>
        /// Accumulates one Version.txt line per AddResource call.
        /// </summary>
        private readonly StringBuilder m_VersionTxt = new StringBuilder();

        public Pipeline(bool withClient = true)
        {
            if (withClient)
            {
                // The client archive holds two entries, one of them in a subfolder, so tests can
                // check that unpacking keeps folders.
                ServeFile("client/1.0.0/DRADEDEX_Exilium_Origin.zip", Zip("Game.txt", "Data/readme.txt"));
            }
            // An empty listing is served from the start, so a run with no resources still finds a
            // Version.txt.
            ServeFile(ResPath + "Version.txt", new byte[0]);
        }

        public GameProcess Process
        {
            get
            {
                // Every Pipeline returns the same singleton, so state set by one test carries into
                // the next unless it is reset.
                return GameProcess.Instance;
            }
        }

        public string Cache => Path.Combine(Work, "cache");

        public string Client => Path.Combine(Work, "client");

        public string AssetCache => Path.Combine(Cache, "AssetBundles_Windows");

        public void ServeFile(string path, byte[] bytes)
        {
            string file = Path.Combine(Server.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
        }

        /// <summary>
        /// Serves a resource and lists it in Version.txt, with its size unless one is given.
        /// </summary>
        public void AddResource(string name, byte[] bytes, long listedSize = -1)
        {
            ServeFile(ResPath + name, bytes);
            // The doubled braces produce a literal "{0}". For example, a 3000-byte ui.bundle gives
            // the line "{0}/ui.bundle#" followed by 32 uppercase hex MD5 digits and then "#3000".
            // A listedSize of zero or more replaces the real size, which lets tests list sizes
            // that differ from the bytes served.
            m_VersionTxt.AppendFormat("{{0}}/{0}#{1}#{2}\n", name, Md5(bytes), listedSize < 0 ? bytes.Length : listedSize);
            // The whole listing is rewritten on each call, so Version.txt always lists every
            // resource added so far.
            ServeFile(ResPath + "Version.txt", Encoding.UTF8.GetBytes(m_VersionTxt.ToString()));
        }

        public void Init()
        {
            // Arguments: cache folder, resource server URL, resource version 1.0.1, client folder,
            // client version 1.0.0, and client download URL.
            Process.Init(Cache, Server.Url, "1.0.1", Client, "1.0.0", Server.Url + "client/");
        }

        /// <summary>
        /// Calls Update every 20 ms until done says so, and returns that status.
        /// </summary>
        public int RunUntil(Func<int, bool> done, int seconds = 30)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (stopwatch.Elapsed.TotalSeconds < seconds)
            {
                int status = Process.Update();
                if (done(status))
                {
                    return status;
                }
                Thread.Sleep(20);
            }
            // Throwing here instead of returning lets a stuck run fail the test rather than hang
            // it.
            throw new TimeoutException("no end in " + seconds + " s");
        }

        public int RunToEnd(int seconds = 30)
        {
            // 1111 is the finished status. The error statuses the tests expect (99901 to 99904)
            // all fall at or above 99901.
            return RunUntil(status => status == 1111 || status >= 99901, seconds);
        }

        public int InitAndRun(int seconds = 30)
        {
            Init();
            // InitDownload must follow Init, which supplies the folders and URLs it uses.
            Process.InitDownload();
            return RunToEnd(seconds);
        }

        public static byte[] Bytes(int length)
        {
            byte[] bytes = new byte[length];
            // Seeding with the length makes the content repeatable: the same length always gives
            // the same bytes, and therefore the same MD5.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        public static byte[] Zip(params string[] names)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // The central directory is written when the ZipArchive is disposed, so ToArray is
                // called only after the inner using ends; ToArray still works on the closed
                // MemoryStream.
                using (ZipArchive zip = new ZipArchive(memoryStream, ZipArchiveMode.Create))
                {
                    foreach (string name in names)
                    {
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
                        {
                            writer.Write("content of " + name);
                        }
                    }
                }
                return memoryStream.ToArray();
            }
        }

        public static string Md5(byte[] bytes)
        {
            // Convert.ToHexString gives uppercase hex, matching the hashes written into
            // Version.txt by AddResource.
            return Convert.ToHexString(MD5.HashData(bytes));
        }

        public static string Md5(string path)
        {
            return Md5(File.ReadAllBytes(path));
        }

        /// <summary>
        /// An error, a lost network or a full disk stays with GameProcess until the launcher
        /// pauses and resumes, so every run ends that way.
        /// </summary>
        public void Dispose()
        {
            Process.Pause();
            Process.Resume();
            // The server is stopped only after Resume, so the status reset happens while the
            // server is still reachable.
            Server.Dispose();
        }
    }
}
