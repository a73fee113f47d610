/*
 * Runs a launcher-style update pipeline: one controller ticks a client-archive stage and a
 * resource stage, downloads through the shared DownloadManager, unpacks archives, and can run a
 * repair scan that checks cached files against stored hashes. Callers run Init first, then
 * InitDownload or InitFix, and then poll Update, whose integer result encodes each stage's
 * progress or an error code. Init must come first because it starts the stopwatch that Update
 * reads. Public entry points take one lock, while hashing and unpacking run on thread-pool workers
 * that hand results back through locked queues drained on a later tick. Per-file hashes live in
 * small indexed file systems beside the cache, and versions and sizes persist through
 * GameSettingConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;

using Framework;
using Framework.Download;
using Framework.FileSystem;
using Framework.Runtime;
using Ionic.Zip;

using CommonFrameWork;

using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace DRADEDEX
{
    /// <summary>
    /// There is one shared instance, reached through Singleton&lt;GameProcess&gt;. Nested stages
    /// call back into it through Instance to read FixMode and the error list, and the repair stage
    /// calls HasErrorFiles and AddErrorFiles from inside Update while that tick holds m_LockObj.
    /// </summary>
    public class GameProcess : Singleton<GameProcess>
    {
        /// <summary>
        /// Name of the folder created at the drive root of an archive when its paths are too long
        /// to unpack in place, as worked out in UnZipProgramTask.Do_Thread.
        /// </summary>
        const string GF_TEMP_PATH = "gftemp";
        /// <summary>
        /// Adapter that makes every Framework Logger call write through the static Serilog logger
        /// built in the constructor. A level not handled by the switch is dropped silently.
        /// </summary>
        public class Logger1 : ILogHelper
        {
            public void Log(LogLevel level, object log)
            {
                switch (level)
                {
                    case LogLevel.Debug:
                        Serilog.Log.Debug(log.ToString());
                        break;
                    case LogLevel.Info:
                        Serilog.Log.Information(log.ToString());
                        break;
                    case LogLevel.Warn:
                        Serilog.Log.Warning(log.ToString());
                        break;
                    case LogLevel.Error:
                        Serilog.Log.Error(log.ToString());
                        break;

                }
            }

        };
        public GameProcess()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            m_LoggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
            // The switch is created at Information and then lowered to Warning at once. Until Init
            // applies a saved LogLevel, only warnings and errors reach the log file.
            m_LoggingLevelSwitch.MinimumLevel = LogEventLevel.Warning;
            // Replaces the global Serilog logger. Its minimum level stays tied to
            // m_LoggingLevelSwitch, so Init can change the level later without rebuilding the
            // logger.
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(m_LoggingLevelSwitch)
                .WriteTo.File(Path.Combine("logs", "log.txt"),
                rollingInterval: RollingInterval.Day, // 每天滚动
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB
                retainedFileCountLimit: 31, // 保留最近31天
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            // This must run after the Serilog logger exists, because every Framework Logger call
            // from here on is forwarded to it.
            Logger.SetLogHelper(new Logger1());
            // Builds the stage objects before the network probe and the download manager, because
            // Init later relies on m_States, m_Index and m_FixState already existing.
            InternalInitState();
            m_NetworkDetect = new NetWorkDetect();
            // Prepares the shared download manager, whose events every stage and handler in this
            // file subscribes to.
            Singleton<DownloadManager>.Instance.SysInitial();
        }

        #region GameState
        /// <summary>
        /// Relative folder used both on the server, after the hot-update URL, and under the local
        /// cache. BaseDownloader.Init also reads shipped index files from this path, relative to
        /// the working directory.
        /// </summary>
        public const string strAssetBundleBasePath = "AssetBundles_Windows/";
        /// <summary>
        /// Relative folder for downloaded code archives and their unpacked output.
        /// GameDownloadBaseHandler and GameUnZipBaseHandler combine it with the major.minor.client
        /// version.
        /// </summary>
        public const string strCodeBasePath = "ClientRes_Windows/";

        /// <summary>
        /// Names of files the repair scan found missing or broken.
        /// CriWareResourceDownloader.IsFileValid and GameResourceState.StartDownload read it so
        /// those files are fetched again.
        /// </summary>
        List<string> m_ListErrorFile = new List<string>();

        /// <summary>
        /// Cached results of the throttled disk and network checks, returned between real checks.
        /// Both start true so the first ticks are not reported as failures.
        /// </summary>
        bool m_LastCheckDiskState = true;
        bool m_LastCheckNetworkState = true;

        /// <summary>
        /// Every public method that changes state locks on this object, so calls from a UI thread
        /// cannot interleave with Update.
        /// </summary>
        private readonly object m_LockObj = new object();
        /// <summary>
        /// While this is set, Update returns 1 at once, without measuring time or ticking any
        /// stage.
        /// </summary>
        bool m_Paused;
        /// <summary>
        /// Measures the time between Update calls. It is created in Init, and Update reads it
        /// before its try block, so Update must not run before Init.
        /// </summary>
        Stopwatch m_Stopwatch;
        FileSystemManager m_FileSystemManager;
        string m_LocalCachePath;
        string m_ClientPath;
        string m_HotUpdatePath;
        NetWorkDetect m_NetworkDetect;
        LoggingLevelSwitch m_LoggingLevelSwitch;
        /// <summary>
        /// Shared stage numbering for every IState, where the order matters because callers compare
        /// with &lt; and &lt;=. Values run from None = 0 to Finish = 11, with WaitGetDownloadSize =
        /// 3, WaitReadyDownload = 4, DownloadFile = 6 and WaitingDownloading = 7. For example,
        /// HasAllStateGetContentSize treats any value above 3 as sized.
        /// </summary>
        enum UpdateState
        {
            None = 0,
            DeleteFile,
            TryCollectDownloadFile,
            WaitGetDownloadSize,
            WaitReadyDownload,
            WaitPlayerInteract,
            DownloadFile,
            WaitingDownloading,
            DownloadingFinish,
            StartSubUpdater,
            WaitingSubUpdaterFinish,
            Finish,

        }
        /// <summary>
        /// 每个状态，需要处理的问题
        /// 1、错误处理
        /// 2、暂停处理，可以有暂停按钮就是读取文件部分
        /// </summary>
        IState[] m_States;
        /// <summary>
        /// Repair stage, used only in fix mode. It is kept out of m_States so the normal tick loop
        /// never advances it.
        /// </summary>
        IState m_FixState;
        /// <summary>
        /// Resource stage parked by Update in fix mode once its sizes are known. The public
        /// NextState starts its download.
        /// </summary>
        IState m_WaitingState;
        /// <summary>
        /// One flag per entry of m_States. A flag is set once that stage has reached Finish and
        /// been left, so Update stops ticking it.
        /// </summary>
        bool[] m_Index;
        /// <summary>
        /// Contract that every stage implements. CurrentState reports an UpdateState value as an
        /// int. OnInit, OnEnter and OnLeave bracket a run, OnUpdate is ticked by
        /// GameProcess.Update, and a nonzero GetErrorType makes GameProcess stop all stages.
        /// </summary>
        public interface IState
        {

            int CurrentState { get; }
            void OnInit(string localCachePath, string hotUpdatePath);
            int OnEnter();
            void OnUpdate(float elapseSeconds, float realElapseSeconds);
            void OnLeave();
            float Progress();
            float ProgressPercent();
            long TotalSize();
            long CurrentSize();
            int  ReStart();
            int  GetErrorType();
            bool StartDownload();
            void Stop();
            void NextState();
            void Clear();
        }
        /// <summary>
        /// Prepares a fresh run without starting any download. It normalises paths, loads stored
        /// settings, applies a saved log level, records a running launcher's path, sets the
        /// versions and resets every stage. The client version gets ".0.0" appended so it parses in
        /// the five-part form: "1.2.3" becomes major 1, minor 2, client 3, code 0, res 0.
        /// </summary>
        public void Init(string localCachePath, string hotUpdateUrl, string clientResVersion, string clientPath, string clientVersion,string clientUrl)
        {
            lock (m_LockObj)
            {
                // Forward slashes are changed to the platform separator so later Path.Combine and
                // GetPathRoot calls work whichever form the caller passed.
                m_LocalCachePath = localCachePath.Replace('/', Path.DirectorySeparatorChar);
                m_ClientPath = clientPath.Replace('/',Path.DirectorySeparatorChar);
                m_HotUpdatePath = hotUpdateUrl;
                // Settings must be loaded from the cache folder before any GetString or SetString
                // call, both here and in the stages.
                GameSettingConfig.Init(m_LocalCachePath);

                if (GameSettingConfig.CheckHasAttribute(ClientConfig.PREF_KEY_LOG_LEVEL))
                {
                    int level = GameSettingConfig.GetInt(ClientConfig.PREF_KEY_LOG_LEVEL, 1);
                    // A stored number is applied only if it matches a LogEventLevel member. Any
                    // other value keeps the Warning minimum set in the constructor.
                    if (Enum.IsDefined(typeof(LogEventLevel), level))
                    {
                        m_LoggingLevelSwitch.MinimumLevel = (LogEventLevel)level;
                    }
                }
                // If a process named PCLauncher is running, the executable path of the first one
                // found is saved as the client path setting. With none running, the setting is
                // left unchanged.
                Process[] launcherProcesses = Process.GetProcessesByName("PCLauncher");
                if (launcherProcesses.Length > 0 && launcherProcesses[0] != null && launcherProcesses[0].MainModule != null)
                {
                    var launcherFile = new System.IO.FileInfo(launcherProcesses[0].MainModule.FileName);
                    if (launcherFile.Exists)
                    {
                        GameSettingConfig.SetString(ClientConfig.PREF_CLIENT_PATH, launcherFile.FullName);
                    }


                }

                ClientConfig.SetVersion(clientVersion + ".0.0");
                // ResVersion must be set before the Version.txt URL below is built, because that
                // URL reads ResVersion.Res.
                ClientConfig.SetResVersion(clientResVersion);

                // Leaves fix mode, clears each stage's last error and marks every stage as not yet
                // finished, so a second Init starts clean.
                needFix = false;
                for (int i = 0; i < m_States.Length; i++)
                {
                    m_States[i].Clear();
                }
                for (int i = 0; i < m_Index.Length; i++)
                {
                    m_Index[i] = false;
                }
                // Stops any repair scan still running from an earlier InitFix.
                m_FixState.OnLeave();
                // Index 0 is the client stage built by InternalInitState. It needs the client
                // path, version and URL before its OnEnter compares versions.
                var state = m_States[0] as GameClientState;
                if (state != null) state.InitClient(clientPath, clientVersion,clientUrl);

                // Starts the tick clock, which Update reads and restarts on every call.
                m_Stopwatch = Stopwatch.StartNew();
                // The network probe targets the same Version.txt that the resource stage
                // downloads, inside the folder for the current resource number.
                var url = $"{hotUpdateUrl}{strAssetBundleBasePath}{ClientConfig.ResVersion.Res}/Version.txt";
                m_NetworkDetect?.Init(url);
            }
        }

        /// <summary>
        /// Stores the channel in GFUtils. The Error level makes the line pass the default Warning
        /// minimum.
        /// </summary>
        public void InitChannel(int channel)
        {
            Logger.Error(" InitChannel: " + channel);
            GFUtils.SetChannel(channel);
        }

        /// <summary>
        /// Sets the voice channel that CriWareResourceDownloader.CanUpdateFileInfo uses to skip
        /// voice archives of other channels. Call it before InitDownload so the filter is in place
        /// when version lines are read.
        /// </summary>
        public void InitVoiceChannel(int channel)
        {
            Logger.Error(" InitVoiceChannel: " + channel);
            GFUtils.SetVoiceChannel(channel);
        }
        /// <summary>
        /// Builds the fixed stage list: index 0 is the client stage and index 1 the resource stage,
        /// and other code casts by those indexes. The repair stage and the resource stage share one
        /// FileSystemManager, so loads on worker threads lock on it.
        /// </summary>
        void InternalInitState()
        {
            var clientState = new GameClientState();
            m_FileSystemManager = new FileSystemManager();
            m_FileSystemManager.SetFileSystemHelper(new DefaultFileSystemHelper());
            m_FixState = new Repair(m_FileSystemManager);
            m_States = new IState[] { clientState, new GameResourceState(m_FileSystemManager) };
            m_Index = new bool[m_States.Length];
        }
        /// <summary>
        /// Switches to fix mode and starts a fresh repair scan. downloading and the error flag are
        /// reset, so progress, size and time queries report the scan until NextState starts a
        /// download.
        /// </summary>
        public void InitFix()
        {
            lock (m_LockObj)
            {
                downloading = false;
                m_HasErrorFiles = false;
                m_FixState.OnLeave();
                m_FixState.OnInit(m_LocalCachePath, m_HotUpdatePath);
                m_FixState.OnEnter();

                needFix = true;
            }
        }
        bool needFix = false;
        bool downloading = false;
        bool m_HasErrorFiles = false;

        float m_NextCheckDiskSpaceLeftTime = 0f;
        float m_NextNetworkConnectLeftTime = 0f;
        int m_NetworkErrorTimes = 0;
        /// <summary>
        /// Clears the old error list in place before storing the flag. Repair calls this before
        /// AddErrorFiles; the other order would empty the list it had just passed in.
        /// </summary>
        void HasErrorFiles(bool hasErrorFiles)
        {                    
            m_ListErrorFile?.Clear();
            m_HasErrorFiles = hasErrorFiles;
        }
        /// <summary>
        /// Keeps the caller's list object itself. A null argument leaves the current list
        /// unchanged.
        /// </summary>
        public void AddErrorFiles(List<string> errorFiles)
        {
            if(errorFiles == null) return;
            m_ListErrorFile = errorFiles;
        }
        public List<string> GetErrorFiles()
        {
            return m_ListErrorFile;
        }

        /// <summary>
        /// Checks that path resolves inside baseDir once both are made absolute. The base ends in
        /// exactly one separator, so a sibling sharing a prefix fails: C:\cache becomes C:\cache\,
        /// which C:\cache2\a does not start with. An empty base means the current directory, and
        /// the comparison ignores case.
        /// </summary>
        private static bool IsPathInside(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Starts the download of the stage that Update parked in fix mode. It also sets
        /// downloading, which switches progress and size queries from repair figures to download
        /// figures. Nothing happens if no stage was parked.
        /// </summary>
        public void NextState()
        {
            lock (m_LockObj)
            {
                if (m_WaitingState != null)
                {
                    m_WaitingState.StartDownload();
                    downloading = true;
                }
            }
        }

        public void InitDownload()
        {
            lock (m_LockObj)
            {
                InternalInitDownload();
            }
        }

        /// <summary>
        /// Restarts every stage from OnEnter. Queued downloads are dropped first so requests from a
        /// previous run cannot fire events into the new one. Stages already at Finish, for example
        /// because stored versions match, are flagged in m_Index. The rest start at once if every
        /// size is already known and fix mode is off; otherwise Update starts them later.
        /// </summary>
        private void InternalInitDownload()
        {
            Singleton<DownloadManager>.Instance.RemoveAllDownloads();
            // Because needFix is cleared here, the fix path in Update sets it again after calling
            // this method.
            needFix = false;
            bool hasDone = true;
            for (int i = 0; i < m_States.Length; i++)
            {
                var state = m_States[i];
                state.OnLeave();
                state.OnInit(m_LocalCachePath, m_HotUpdatePath);
                state.OnEnter();

                if (state.CurrentState == (int)UpdateState.Finish)
                {
                    m_Index[i] = true;
                }
                else
                {
                    m_Index[i] = false;
                    hasDone = false;
                }
            }


            this.m_HasAllGetContentSize = HasAllStateGetContentSize();
            if (!hasDone && m_HasAllGetContentSize && !needFix) InternalStartDownloadContent();

        }

        /// <summary>
        /// Returns the resource stage's total download size, or 0 if index 1 is not a
        /// GameResourceState.
        /// </summary>
        public long TotalDownloadSize()
        {
           lock (m_LockObj)
           {
                var state = m_States[1] as GameResourceState; 
                if( state != null) return state.TotalDownloadSize;
           }
           return 0;
        }

        public bool FixMode()
        {
            return needFix;
        }

        bool m_HasAllGetContentSize = false;

        bool m_StateHaveError = false;

        /// <summary>
        /// True once every stage is past WaitGetDownloadSize (3), meaning its total size is known.
        /// A stage that finished inside OnEnter reports 11 and counts as sized.
        /// </summary>
        bool HasAllStateGetContentSize()
        {
            bool hasAll = true;
            for (int i = 0; i < m_States.Length; i++)
            {
                if (m_States[i].CurrentState <= (int)UpdateState.WaitGetDownloadSize)
                {
                    hasAll = false;
                    break;
                }
            }
            return hasAll;
        }

        /// <summary>
        /// Starts only the stages waiting at WaitReadyDownload (4). Finished stages and stages
        /// still sizing are left alone.
        /// </summary>
        void InternalStartDownloadContent()
        {
            for (int i = 0; i < m_States.Length; i++)
            {
                var state = m_States[i];
                if (state.CurrentState == (int)UpdateState.WaitReadyDownload)
                {
                    downloading = true;
                    state.StartDownload();
                }
            }
        }

        /// <summary>
        /// Runs one tick of the whole pipeline and returns a status code. Disk and network failures
        /// return their ErrorCode first. In fix mode it returns the repair stage number, or 1111
        /// when the scan found nothing. Otherwise it returns the first nonzero stage error, or a
        /// base-100 code of client stage + 100 × resource stage. For example, client Finish (11)
        /// with resource WaitingDownloading (7) gives 711.
        /// </summary>
        public int Update()
        {
            lock (m_LockObj)
            {
                #region 算时间增量
                // Returning before the stopwatch is read means a pause adds no time, and Resume
                // restarts the stopwatch so the paused gap is not counted either.
                if (m_Paused)
                    return 1;
                TimeSpan elapsed = m_Stopwatch.Elapsed;
                // Converts the ticks to seconds as a float, the unit every OnUpdate and every
                // throttle timer uses.
                float deltaSeconds = (float)elapsed.Ticks / TimeSpan.TicksPerSecond;
                m_Stopwatch.Restart();
                #endregion
                // Runs before the fix-mode branch, so a full disk also blocks the repair path and
                // any download it triggers.
                if (!CheckDiskSpace(deltaSeconds))
                {
                    m_StateHaveError = true;
                    return ErrorCode.DiskSpaceNotEnough;
                }

                int errorType = 0;
                try
                {
                    // The repair stage is ticked alone until it reaches Finish. After that this
                    // block is skipped and the normal download path below runs.
                    if (needFix)
                    {
                        if (m_FixState.CurrentState < (int)UpdateState.Finish)
                        {
                            m_FixState.OnUpdate(deltaSeconds, deltaSeconds);
                            if (m_FixState.CurrentState == (int)UpdateState.Finish)
                            {
                                if (!m_HasErrorFiles)
                                {
                                    // Tells the caller the scan finished and nothing needs to be
                                    // downloaded.
                                    return 1111;
                                }
                                else
                                {
                                    // Error files were found, so every stage restarts to collect
                                    // its downloads. needFix is set again because
                                    // InternalInitDownload clears it, which holds the download
                                    // back until NextState.
                                    InternalInitDownload();
                                    needFix = true;
                                }
                            }
                            // During the scan steps CurrentState is 7, and the error flag adds 1.
                            // So 8 means the last steps are running after errors were found, and
                            // 12 is returned once, on the tick that restarts the stages.
                            return m_FixState.CurrentState + (m_HasErrorFiles ? 1 : 0);
                        }
                    }

                    // When NetWorkDetect reports the connection as lost, the tick stops here,
                    // before the download manager is advanced.
                    if (m_NetworkDetect != null && !m_NetworkDetect.IsConnecting)
                    {
                        Logger.Error(" NetworkError: " + ErrorCode.NetworkError);
                        m_StateHaveError = true;
                        return ErrorCode.NetworkError;
                    }

                    // Advancing the download manager fires the success, failure, start and
                    // progress events the stages subscribe to, so those handlers run inside this
                    // lock.
                    Singleton<DownloadManager>.Instance.SysUpdate(deltaSeconds, deltaSeconds);
                    if (m_NetworkDetect != null)
                    {
                        m_NetworkDetect.Update(deltaSeconds);
                    }
                    // Fires once, on the first tick where every stage has a known size. In fix
                    // mode the start is left to NextState.
                    if (!m_HasAllGetContentSize && HasAllStateGetContentSize())
                    {
                        m_HasAllGetContentSize = true;
                        if (!needFix) InternalStartDownloadContent();
                    }
                    m_StateHaveError = false;
                    // Stages before DownloadFile (6) are ticked on every call. Stages from
                    // DownloadFile on are ticked until they reach Finish, then left once and
                    // flagged so later ticks skip them.
                    for (int i = 0; i < m_States.Length; i++)
                    {
                        var state = m_States[i];
                        if (state.CurrentState < (int)UpdateState.DownloadFile)
                        {
                            state.OnUpdate(deltaSeconds, deltaSeconds);
                            // In fix mode with error files, the resource stage is moved one step
                            // past WaitReadyDownload so this check does not fire again. It is then
                            // parked for NextState.
                            if( state.CurrentState == (int)UpdateState.WaitReadyDownload && needFix && m_HasErrorFiles && state is  GameResourceState)
                            {
                                state.NextState();
                                m_WaitingState = state;
                            }
                        }
                        else
                        {
                            if (m_Index[i] == false)
                            {
                                state.OnUpdate(deltaSeconds, deltaSeconds);
                                if (state.CurrentState == (int)UpdateState.Finish)
                                {
                                    state.OnLeave();
                                    m_Index[i] = true;
                                }
                            }
                        }
                        // The first stage with an error ends the loop, and its code replaces the
                        // partial progress code.
                        if (state.GetErrorType() != 0)
                        {
                            Logger.Error(" Update  ErrorType " + state.GetErrorType() + " state: " + i);
                            errorType = state.GetErrorType();
                            m_StateHaveError = true;
                            break;
                        }
                        else
                        {
                            // Math.Pow(100, i) gives weight 1 to index 0 and 100 to index 1, so
                            // the two stage numbers, each 0 to 11, never overlap in the result.
                            errorType += state.CurrentState * (int)Math.Pow(100, i);
                        }
                    }
                    if (m_StateHaveError)
                    {
                        // Stops the downloads of every stage; Resume or Restart brings them back.
                        InternalStopState();
                    }

                    return errorType;

                }
                catch (Exception e)
                {
                    // An exception from any stage is logged and the partial code is returned, so
                    // one failed tick does not end the caller's polling loop.
                    Logger.Error(e.Source + " " + e.Message + " " + e.StackTrace);
                }
                return errorType;
            }
        }

        /// <summary>
        /// Does a real check at most once every 5 seconds of tick time and returns the cached
        /// result in between. The remaining download is padded by 30%: with 1000 MB in total and
        /// 400 MB done, 780 MB must be free on the drive of the client path.
        /// </summary>
        bool CheckDiskSpace(float delta)
        {
            m_NextCheckDiskSpaceLeftTime -= delta;
            if(m_NextCheckDiskSpaceLeftTime > 0)
            {
                return m_LastCheckDiskState;
            }
            m_NextCheckDiskSpaceLeftTime = 5;
            var freeSpace = DiskSpaceUtils.GetFreeSpace(Path.GetPathRoot(m_ClientPath));
            var neededSpace = (TotalSize() - CurrentSize()) * 1.3f;
            if (neededSpace > freeSpace)
            {
                m_LastCheckDiskState = false;

            }
            else
            {
                m_LastCheckDiskState = true;
            }

            return m_LastCheckDiskState;
        }

        /// <summary>
        /// Throttled like the disk check, but after a failed probe the next one comes in 1 second.
        /// The cached result only turns false after more than 3 failures in a row, so the fourth
        /// consecutive failure is the first one reported. One success resets both the count and the
        /// result.
        /// </summary>
        bool CheckNetworkConnect(float delta)
        {
            m_NextNetworkConnectLeftTime -= delta;
            if(m_NextNetworkConnectLeftTime > 0)
            {
                return m_LastCheckNetworkState;
            }
            m_NextNetworkConnectLeftTime = 5;
            var hasConnect = NetworkUtils.CheckNeteworkConnect();
            if (!hasConnect) 
            {
                m_NextNetworkConnectLeftTime = 1;
                m_NetworkErrorTimes ++;
                if( m_NetworkErrorTimes > 3)
                {
                    m_LastCheckNetworkState = hasConnect;
                }
            }
            else
            {
                m_NetworkErrorTimes = 0;
                m_LastCheckNetworkState = hasConnect;
            }

            return m_LastCheckNetworkState;
        }

        #endregion

        /// <summary>
        /// Calls Stop on each stage in turn; stages that have already finished ignore it.
        /// </summary>
        void InternalStopState()
        {
            for (int i = 0; i < m_States.Length; i++)
            {
                var state = m_States[i];
                state.Stop();
            }
        }

        /// <summary>
        /// Asks every stage to resume after an error. Each stage decides from its own step whether
        /// to request sizes again or restart its downloads. It takes no lock itself, and Resume
        /// calls it inside the lock.
        /// </summary>
        public void Restart()
        {
            for (int i = 0; i < m_States.Length; i++)
            {
                var state = m_States[i];
                state.ReStart();
            }
        }

        /// <summary>
        /// The value is multiplied by 1024 before it is passed to the download manager, so 512
        /// becomes 524288. A value of 0 means no limit and is sent as long.MaxValue.
        /// </summary>
        public void SetDownloadSpeed(int speed)
        {
            lock (m_LockObj)
            {
               long downloadSpeed = speed * 1024;
               if(speed == 0)
               {
                    downloadSpeed = long.MaxValue;
               }
               Singleton<DownloadManager>.Instance.SetDownloadSpeed(downloadSpeed);
            }
        }

        /// <summary>
        /// Pauses the download manager. If the last tick ended in an error, it also stops the
        /// stages so no retry runs while paused.
        /// </summary>
        public void Pause()
        {
            lock (m_LockObj)
            {
                m_Paused = true;
                Singleton<DownloadManager>.Instance.Pause();
                if(m_StateHaveError)
                {
                    InternalStopState();
                }
            }    
        }
        /// <summary>
        /// Restarts the clock so the paused time does not arrive as one large delta. It also resets
        /// the disk and network checks so both run on the next tick, and restarts the stages if the
        /// last tick ended in an error.
        /// </summary>
        public void Resume()
        {
            lock (m_LockObj)
            {
                m_Paused = false;
                m_Stopwatch.Restart();
                Singleton<DownloadManager>.Instance.Resume();
                ResetCheckState();
                if(m_StateHaveError)
                {
                   m_StateHaveError = true;
                   Restart();
                }
            }
        }

        /// <summary>
        /// Setting the countdown to zero makes the next CheckDiskSpace call probe at once instead
        /// of waiting out the 5 seconds.
        /// </summary>
        private void ResetCheckState()
        {
           m_LastCheckDiskState = true;
           m_NextCheckDiskSpaceLeftTime = 0;
           if(m_NetworkDetect != null) m_NetworkDetect.Reset();
        }
        /// <summary>
        /// Returns a fraction from 0 to 1. Before a fix-mode download starts, it reports the repair
        /// scan. Otherwise it is the downloaded size over the total size, so 300 of 1200 gives
        /// 0.25; it is 0 while the total is unknown.
        /// </summary>
        public float ProgressPercent()
        {
            if (needFix && !downloading)
            {
                return m_FixState.ProgressPercent();
            }
            if(TotalSize()==0) return 0;
            return (CurrentSize() * 1f) / TotalSize();
        }
        public float CurrentSpeed()
        {
            // Reports 0 while paused, whatever speed the download manager last measured.
            if (m_Paused) return 0f;
            return Singleton<DownloadManager>.Instance.CurrentSpeed;
        }

        public float EstimatedTime()
        {
            // A repair scan downloads nothing, and the states may not be set up yet.
            if (needFix && !downloading) return 0f;
            // Sums the remaining size over all stages and divides it by the current speed, so 600
            // left at 100 per second gives 6. A speed of 0 returns 0 instead of dividing by zero.
            float leftSize = 0f; 
            foreach (var state in m_States)
            {
                leftSize += state.TotalSize() - state.CurrentSize();
            }
            if(CurrentSpeed() > 0)
            {
                return leftSize / CurrentSpeed();
            }
          return  0f;
            
        }

        /// <summary>
        /// 功能模块清除
        /// </summary>
        public void Clear()
        {
            // Finalises the download manager, then calls AddAgent on it, which Release does not
            // do. After that it leaves the repair stage and every normal stage.
            lock (m_LockObj)
            {
                Singleton<DownloadManager>.Instance.SysFinalize();
                Singleton<DownloadManager>.Instance.AddAgent();
                if (m_FixState != null)
                {
                    m_FixState.OnLeave();
                }
                foreach (var state in m_States)
                {
                    state.OnLeave();
                }
            }
        }
        public void Release()
        {
            // Performs the same teardown as Clear, but without the AddAgent call.
            lock (m_LockObj)
            {
                Singleton<DownloadManager>.Instance.SysFinalize();
                if (m_FixState != null)
                {
                    m_FixState.OnLeave();
                }
                foreach (var state in m_States)
                {
                    state.OnLeave();
                }
            }
        }
        /// <summary>
        /// Downloaded size summed over all stages; it is 0 until every stage knows its size. Before
        /// a fix-mode download starts, it reports the number of index entries the repair scan has
        /// checked instead.
        /// </summary>
        public long CurrentSize()
        {
            long size = 0;
            if(needFix && !downloading) return m_FixState.CurrentSize();
            foreach (var state in m_States)
            {
                if( state.CurrentState > (int)UpdateState.WaitGetDownloadSize)
                {
                    size += state.CurrentSize();
                }
                else
                {
                    size = 0;
                    break;
                }
            }
            return Math.Max(size, 0);
        }

        /// <summary>
        /// Total size summed over all stages; it is 0 until every stage is past
        /// WaitGetDownloadSize. Before a fix-mode download starts, it is the number of index
        /// entries the repair scan covers.
        /// </summary>
        public long TotalSize()
        {
            long size = 0;
            if (needFix && !downloading) return m_FixState.TotalSize();
            bool hasGetAll = true;
            foreach (var state in m_States)
            {
                if (state.CurrentState > (int)UpdateState.WaitGetDownloadSize && hasGetAll)
                {
                    size += state.TotalSize();
                }
                else
                {
                    hasGetAll = false;
                    size = 0;
                    break;
                }
            }
            return size;
        }
        public string GetSetting(string str)
        {
            // Returns the stored string, or "0" when the key is absent.
            return GameSettingConfig.GetString(str, "0");
        }
        public bool SetSetting(string key, string value)
        {
            // Writes under the lock and turns any exception into a logged false, so the caller
            // gets a result rather than an exception.
            lock (m_LockObj)
            {
                try
                {
                    GameSettingConfig.SetString(key, value);
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("SetSetting error, key={0}, value={1}, exception={2}", key, value, e));
                    return false;
                }
            }
        }
        #region  --------- 资源状态 -------
        /// <summary>
        /// Resource stage. It compares the stored resource version with the remote one, downloads
        /// Version.txt and hands the file list to GameResourceUpdater. The updater splits the list
        /// between a bundle downloader and an archive downloader that also unpacks. Progress counts
        /// 80% for download and 20% for unpacking. On Finish the remote version is saved, so the
        /// next OnEnter finishes at once.
        /// </summary>
        class GameResourceState : IState
        {
            /// <summary>
            /// Indexes into each downloader's m_LoaderState array. Download tracks bytes, and Unzip
            /// tracks counts of unpacked archives.
            /// </summary>
            public enum GameResourceUpdaterType
            {
                Download = 0,
                Unzip = 1,
                Count,
            }

            /// <summary>
            /// Downloader for entries that are kept as they are rather than unpacked: .bundle,
            /// .json, .bin, .hash and .cfg files from the version list.
            /// </summary>
            private class AssetBundleDownloader : BaseDownloader
            {
                public AssetBundleDownloader()
                {
                    System.Security.Cryptography.MD5CryptoServiceProvider md5CryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    md5CryptoServiceProvider.ComputeHash(System.Text.Encoding.UTF8.GetBytes("AssetBundleVersion"));
                    // The index file name is a Base64 MD5 hash of a fixed label plus ".d".
                    // RepairAssetBundleTask derives the same name the same way, so both open the
                    // same index.
                    m_VersionDBName = Path.GetFileName(Convert.ToBase64String(md5CryptoServiceProvider.Hash) + ".d");
                }
                protected override bool CanUpdateFileInfo(DownloadFileInfo downloadFileInfo)
                {
                    if (downloadFileInfo.FileName.EndsWith(".bundle"))
                    {
                        return true;
                    }

                    if (downloadFileInfo.FileName.EndsWith(".json"))
                    {
                        return true;
                    }
                    if (downloadFileInfo.FileName.EndsWith(".bin"))
                    {
                        return true;
                    }
                    if (downloadFileInfo.FileName.EndsWith(".hash"))
                    {
                        return true;
                    }
                    if (downloadFileInfo.FileName.EndsWith(".cfg"))
                    {
                        return true;
                    }
                    return base.CanUpdateFileInfo(downloadFileInfo);
                }

                /// <summary>
                /// Returns true for any file that has an index entry, and the base call also
                /// removes that entry. Otherwise only a .bundle file returns true.
                /// </summary>
                public override bool CanDeleteFileIfNotInUpdateList(string filePath)
                {
                    if (base.CanDeleteFileIfNotInUpdateList(filePath))
                    {
                        return true;
                    }
                    if (filePath.EndsWith(".bundle"))
                    {
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Removes the stored hashes of files the repair scan flagged, so IsFileValid fails
                /// for them and they are downloaded again. The names are index keys, the same path
                /// templates that CalculateDownloadFileInfoCompareCode writes.
                /// </summary>
                public override void RemoveErrorFiles(List<string> errorFiles)
                {
                    base.RemoveErrorFiles(errorFiles);
                    if(m_VersionIndex !=null)
                    {
                        foreach(var item in errorFiles)
                        {
                            if(m_VersionIndex.HasFile(item))
                            {
                                m_VersionIndex.DeleteFile(item);
                            }
                        }
                    }

                }
            }

            /// <summary>
            /// Unpacks downloaded archives on thread-pool workers. Archives queued before the
            /// startup cleanup ends wait in m_WaitUnzipFileInfos until CheckUnzipQueue starts them.
            /// Finished archives move to m_CalculateFinished until GetResult drains them on a tick.
            /// Every method takes the wait dictionary's lock before the finished list's lock,
            /// always in that order.
            /// </summary>
            protected class UnZipProgram
            {
                /// <summary>
                /// Pending archives keyed by file name. Adding the same name again before it
                /// finishes makes Add throw.
                /// </summary>
                private readonly Dictionary<string, DownloadFileInfo> m_WaitUnzipFileInfos = new Dictionary<string, DownloadFileInfo>();
                private readonly List<DownloadFileInfo> m_CalculateFinished = new List<DownloadFileInfo>();
                /// <summary>
                /// Pool of reusable unpack tasks, created with 8 as its constructor argument.
                /// </summary>
                private readonly ObjectPool<UnZipProgramTask> m_TaskPool = new ObjectPool<UnZipProgramTask>(8);

                private bool m_IsInitFinish;

                public bool HasError { get; private set; }

                private string m_UnzipTargetPath = "";

                /// <summary>
                /// Clears the ready flag and runs the cleanup on a pool thread. Until that cleanup
                /// ends, AddToUnZipQueue only queues archives.
                /// </summary>
                public void Init(string targetPath)
                {
                    m_IsInitFinish = false;
                    m_UnzipTargetPath = targetPath;
                    ThreadPool.QueueUserWorkItem(CheckUnZipTempFile);
                }

                /// <summary>
                /// Deletes leftover .tmp and .PendingOverwrite files anywhere under the target
                /// folder, skipping any file that cannot be deleted. It then starts the archives
                /// queued in the meantime.
                /// </summary>
                void CheckUnZipTempFile(object state)
                {
                    string dirPath = m_UnzipTargetPath;
                    if (Directory.Exists(dirPath))
                    {
                        string[] files = Directory.GetFileSystemEntries(dirPath, "*", SearchOption.AllDirectories);
                        foreach (string filePath in files)
                        {
                            if (filePath.EndsWith(".tmp") || filePath.EndsWith(".PendingOverwrite"))
                            {
                                if (File.Exists(filePath))
                                {
                                    try
                                    {
                                        File.Delete(filePath);
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                        }
                    }
                    CheckUnzipQueue();
                }

                void CheckUnzipQueue()
                {
                    lock (m_WaitUnzipFileInfos)
                    {
                        // Set under the lock, so an archive queued meanwhile is started either
                        // here or by AddToUnZipQueue, never by both.
                        m_IsInitFinish = true;
                        if (m_WaitUnzipFileInfos.Count > 0)
                        {
                            foreach (var item in m_WaitUnzipFileInfos)
                            {
                                var task = m_TaskPool.Acquire();
                                task.Init(this, item.Value, m_UnzipTargetPath);
                                ThreadPool.QueueUserWorkItem(task.Do_Thread);
                            }
                        }
                    }
                }

                /// <summary>
                /// Records the archive and, once the cleanup has run, starts a worker at once.
                /// unzipDir is the folder the entries are extracted into.
                /// </summary>
                public void AddToUnZipQueue(DownloadFileInfo downloadFileInfo, string unzipDir)
                {
                    lock (m_WaitUnzipFileInfos)
                    {
                        m_WaitUnzipFileInfos.Add(downloadFileInfo.FileName, downloadFileInfo);

                        if (!m_IsInitFinish)
                            return;
                        var task = m_TaskPool.Acquire();
                        task.Init(this, downloadFileInfo, unzipDir);
                        ThreadPool.QueueUserWorkItem(task.Do_Thread);
                    }
                }

                public static void MoveFileOverwrite(string source, string dest)
                {
                    // The "\\?\" prefix is removed for directory creation and, on Windows only,
                    // added to both paths for the delete and move. This allows destinations longer
                    // than the classic path limit. Any existing destination is deleted first
                    // because MoveTo does not overwrite.
                    DirectoryInfo directoryInfo = new DirectoryInfo(Path.GetDirectoryName(dest).Replace("\\\\?\\", ""));
                    if (!directoryInfo.Exists)
                    {
                        directoryInfo.Create();
                    }
                    if (Path.DirectorySeparatorChar == '\\')
                    {
                        dest = "\\\\?\\" + Path.GetFullPath(dest);
                        source = "\\\\?\\" + Path.GetFullPath(source);
                    }

                    System.IO.FileInfo destInfo = new System.IO.FileInfo(dest);
                    if (destInfo.Exists)
                    {
                        destInfo.Delete();
                    }
                    System.IO.FileInfo sourceInfo = new System.IO.FileInfo(source);
                    sourceInfo.MoveTo(dest);
                }

                /// <summary>
                /// A failed delete is logged at info level instead of thrown, so a locked archive
                /// does not undo an unpack that already succeeded.
                /// </summary>
                public static void DeleteFileIfExist(string filePath)
                {
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (Exception)
                        {
                            Logger.Info(filePath + "删除失败，将在之后删除");
                        }
                    }
                }

                /// <summary>
                /// A worker calls this on success to move its archive from pending to finished and
                /// return itself to the pool. A failed worker never calls it, so its archive stays
                /// pending and IsEmpty stays false until Clear.
                /// </summary>
                private void RemoveFromUnZipQueue(IRecyclable recyclable, DownloadFileInfo downloadFileInfo)
                {
                    lock (m_WaitUnzipFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            m_WaitUnzipFileInfos.Remove(downloadFileInfo.FileName);
                            m_CalculateFinished.Add(downloadFileInfo);
                            UnZipProgramTask task = (UnZipProgramTask)recyclable;
                            m_TaskPool.Release(task);
                        }
                    }
                }

                /// <summary>
                /// Appends the finished archives to the caller's list and empties the finished
                /// list, so each archive is returned once.
                /// </summary>
                public void GetResult(List<DownloadFileInfo> unzip)
                {
                    lock (m_WaitUnzipFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            unzip.AddRange(m_CalculateFinished);
                            m_CalculateFinished.Clear();
                        }
                    }
                }

                /// <summary>
                /// Drops the pending and finished records and resets the error flag. Workers
                /// already running keep going and can still add a finished record afterwards.
                /// </summary>
                public void Clear()
                {
                    lock (m_WaitUnzipFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            m_WaitUnzipFileInfos.Clear();
                            m_CalculateFinished.Clear();
                            HasError = false;
                        }
                    }
                }
                /// <summary>
                /// True only when nothing is pending and nothing is waiting to be collected;
                /// OnUpdateDownloadingFinish waits for this.
                /// </summary>
                public bool IsEmpty()
                {
                    lock (m_WaitUnzipFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            if (m_WaitUnzipFileInfos.Count == 0 && m_CalculateFinished.Count == 0)
                                return true;
                        }
                    }
                    return false;
                }
                /// <summary>
                /// One pooled unpack job: Init binds it to an archive, Do_Thread runs it on a pool
                /// thread, and Clear resets it for reuse.
                /// </summary>
                private class UnZipProgramTask : IRecyclable
                {
                    public string Result;

                    private DownloadFileInfo m_DownloadFileInfo;
                    private UnZipProgram m_UnZipProgram;
                    private readonly byte[] m_ReadCache = new byte[1024];
                    private string m_DestDir = "";
                    
                    public void Init(UnZipProgram program, DownloadFileInfo downloadFileInfo, string unzipDir)
                    {
                        m_DownloadFileInfo = downloadFileInfo;
                        m_UnZipProgram = program;
                        m_DestDir = unzipDir;
                    }

                    public void Clear()
                    {
                        Result = null;
                        m_DownloadFileInfo = default(DownloadFileInfo);
                        m_UnZipProgram = null;
                        m_DestDir = null;
                        Array.Clear(m_ReadCache, 0, m_ReadCache.Length);
                    }

                    /// <summary>
                    /// Extracts one archive, records its entry names, deletes the archive and
                    /// reports back. m_DownloadFileInfo is a copy of a struct, so UnZipFiles is
                    /// filled on this copy and reaches the downloader only through
                    /// RemoveFromUnZipQueue.
                    /// </summary>
                    public void Do_Thread(object state)
                    {
                        try
                        {
                            bool tempFile = false;
                            string filePath = m_DownloadFileInfo.FullFilePath;
                            string zipFilePath = filePath;
                            string extractDir = m_DestDir;
                            // Paths longer than 240 characters, either the archive itself or any entry
                            // joined to the target folder, are unpacked in a "gftemp" folder at the
                            // drive root first. The files are then moved into place with "\\?\" paths on
                            // Windows, which get around the classic Windows path limit.
                            if (m_DownloadFileInfo.FullFilePath.Length > 240)
                            {
                                tempFile = true;
                            }
                            if (!tempFile)
                            {
                                //检查压缩包里是否有长名子
                                using (ZipFile zip = new ZipFile(filePath))
                                {
                                    foreach (string fileName in zip.EntryFileNames)
                                    {
                                        // The names are joined with "/", so the length counts one
                                        // separator. A 200-character folder plus a 40-character
                                        // entry gives 241, which sends the archive through the
                                        // temporary folder.
                                        if ((m_DestDir + "/" + fileName).Length > 240)
                                        {
                                            tempFile = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (tempFile)
                            {
                                string fileName = Path.GetFileName(filePath);
                                extractDir = Path.Combine(Path.GetPathRoot(filePath), GF_TEMP_PATH);
                                if (!Directory.Exists(extractDir))
                                {
                                    Directory.CreateDirectory(extractDir);
                                }
                                zipFilePath = Path.Combine(extractDir, fileName);
                                string longPathPrefix = Path.DirectorySeparatorChar == '\\' ? "\\\\?\\" : "";
                                // The archive is copied rather than moved, so the original stays
                                // in place until extraction succeeds and is deleted below.
                                System.IO.FileInfo originInfo = new System.IO.FileInfo(longPathPrefix + Path.GetFullPath(filePath));
                                originInfo.CopyTo(longPathPrefix + Path.GetFullPath(zipFilePath), true);
                            }

                            // The list is rebuilt from empty on every run, so a retried archive
                            // does not append to an older list.
                            m_DownloadFileInfo.UnZipFiles = string.Empty;
                            using (ZipFile zip = new ZipFile(zipFilePath))
                            {
                                foreach (ZipEntry zipEntry in zip.Entries)
                                {
                                    // Joins every entry name, directory entries included, with
                                    // newlines. RepairCriWareTask later splits this list to check
                                    // that each extracted file exists.
                                    if (string.IsNullOrEmpty(m_DownloadFileInfo.UnZipFiles))
                                    {
                                        m_DownloadFileInfo.UnZipFiles = zipEntry.FileName;
                                    }
                                    else
                                    {
                                        m_DownloadFileInfo.UnZipFiles += "\n" + zipEntry.FileName;
                                    }
                                }
                                zip.ExtractProgress += ExtractProgress;
                                foreach (ZipEntry zipEntry in zip.Entries)
                                {
                                    // An entry whose resolved path leaves the extraction folder is
                                    // logged and skipped, while the rest of the archive is still
                                    // extracted.
                                    if (!IsPathInside(extractDir, Path.Combine(extractDir, zipEntry.FileName)))
                                    {
                                        Logger.Error(" UnZip skip entry " + zipEntry.FileName + " in " + zipFilePath);
                                        continue;
                                    }
                                    zipEntry.Extract(extractDir, ExtractExistingFileAction.OverwriteSilently);
                                }
                                // From the temporary folder, each extracted entry is moved to the
                                // real target with the long-path helper. Entries that would land
                                // outside either folder are skipped.
                                if (tempFile)
                                {
                                    foreach (string fileName in zip.EntryFileNames)
                                    {
                                        string tempFilePath = Path.Combine(extractDir, fileName);
                                        string destPath = Path.Combine(m_DestDir, fileName);
                                        if (!IsPathInside(extractDir, tempFilePath) || !IsPathInside(m_DestDir, destPath))
                                        {
                                            continue;
                                        }
                                        MoveFileOverwrite(tempFilePath, destPath);
                                    }
                                }
                            }
                            // Deletes the archive that was opened, which is the temporary copy
                            // when one was made, and then the original. Afterwards the cache holds
                            // only the unpacked files.
                            DeleteFileIfExist(zipFilePath);
                            if (filePath != zipFilePath)
                            {
                                DeleteFileIfExist(filePath);
                            }
                            m_UnZipProgram.RemoveFromUnZipQueue(this, m_DownloadFileInfo);
                        }
                        catch (Exception e)
                        {
                            // An archive that fails to unpack, for example on a full disk, stays
                            // on disk and is reported as an unpack error instead of ending the
                            // process on this worker thread.
                            Logger.Error(" UnZip error " + e.Message + " file " + m_DownloadFileInfo.FullFilePath);
                            m_UnZipProgram.HasError = true;
                        }
                    }

                    private void ExtractProgress(object sender, ExtractProgressEventArgs extractProgressEventArgs)
                    {
                    }
                }
            }

            /// <summary>
            /// Hashes downloaded files on pool threads. Each request is recorded under its file
            /// name, hashed, and moved to a finished list with CompareCode filled in.
            /// CalculateDownloadFileInfoCompareCode drains that list on a later tick.
            /// </summary>
            protected class CompareCodeCalculator
            {
                private readonly Dictionary<string, DownloadingInfo> m_WaitCalculateFileInfos = new Dictionary<string, DownloadingInfo>();
                private readonly List<DownloadingInfo> m_CalculateFinished = new List<DownloadingInfo>();

                private readonly ObjectPool<MD5Calculator> m_CalculatorPool = new ObjectPool<MD5Calculator>(8);

                /// <summary>
                /// Each pooled calculator owns its own MD5 instance, so two files hashed at the
                /// same time on different pool threads never share one.
                /// </summary>
                private class MD5Calculator : IRecyclable
                {
                    public string Result;
                    private DownloadingInfo m_DownloadFileInfo;
                    private CompareCodeCalculator m_CompareCodeCalculator;
                    private readonly byte[] m_ReadCache = new byte[1024];
                    private System.Security.Cryptography.MD5CryptoServiceProvider m_MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    /// <summary>
                    /// Hashes the whole file and formats the digest as 32 uppercase hex characters
                    /// without dashes, the same form the hash index and the repair scan compare
                    /// against.
                    /// </summary>
                    public void Calculate_Thread(object state)
                    {
                        using (FileStream stream = File.OpenRead(m_DownloadFileInfo.FileInfo.FullFilePath))
                        {
                            this.Result = System.BitConverter.ToString(m_MD5.ComputeHash(stream)).Replace("-", "");
                            m_CompareCodeCalculator.RemoveFromCalculateList(this, m_DownloadFileInfo);

                        }
                    }

                    public void Init(CompareCodeCalculator compareCodeCalculator, DownloadingInfo downloadFileInfo)
                    {
                        m_DownloadFileInfo = downloadFileInfo;
                        m_CompareCodeCalculator = compareCodeCalculator;
                    }

                    public void Clear()
                    {
                        Result = null;
                        m_DownloadFileInfo = default(DownloadingInfo);
                        m_CompareCodeCalculator = null;
                        Array.Clear(m_ReadCache, 0, m_ReadCache.Length);
                    }
                }

                public void AddToCalculateList(DownloadingInfo downloadFileInfo)
                {
                    lock (m_WaitCalculateFileInfos)
                    {
                        // The file name is the key, so a second request for the same file before
                        // the first one finishes makes Add throw.
                        m_WaitCalculateFileInfos.Add(downloadFileInfo.FileInfo.FileName, downloadFileInfo);
                        var task = m_CalculatorPool.Acquire();
                        task.Init(this, downloadFileInfo);
                        ThreadPool.QueueUserWorkItem(task.Calculate_Thread);
                    }
                }

                private void RemoveFromCalculateList(IRecyclable recyclable, DownloadingInfo downloadFileInfo)
                {
                    lock (m_WaitCalculateFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            MD5Calculator task = (MD5Calculator)recyclable;

                            m_WaitCalculateFileInfos.Remove(downloadFileInfo.FileInfo.FileName);
                            // Stores the hash on this copy of DownloadingInfo before listing it as
                            // finished, then returns the calculator to the pool.
                            downloadFileInfo.CompareCode = task.Result;
                            m_CalculateFinished.Add(downloadFileInfo);

                            m_CalculatorPool.Release(task);
                        }
                    }
                }
                public bool IsEmpty()
                {
                    lock (m_WaitCalculateFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            if (m_WaitCalculateFileInfos.Count == 0 && m_CalculateFinished.Count == 0)
                                return true;
                        }
                    }
                    return false;
                }
                public void GetResult(List<DownloadingInfo> compareCodeCalculateCache)
                {
                    lock (m_WaitCalculateFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            compareCodeCalculateCache.AddRange(m_CalculateFinished);
                            m_CalculateFinished.Clear();
                        }
                    }
                }

                public void Clear()
                {
                    lock (m_WaitCalculateFileInfos)
                    {
                        lock (m_CalculateFinished)
                        {
                            m_WaitCalculateFileInfos.Clear();
                            m_CalculateFinished.Clear();
                        }
                    }
                }
            }

            /// <summary>
            /// One version-list entry. FileName is the relative path template with a {0} slot.
            /// FullFilePath and Url are that template filled with the cache folder and the URL
            /// prefix. CompareCode is the expected hash, and UnZipFiles receives the entry list
            /// after unpacking.
            /// </summary>
            public struct DownloadFileInfo
            {
                public string FileName;
                public string FullFilePath;
                public string CompareCode;
                public string Url;
                public long FileSize;
                public string UnZipFiles;
            }
            /// <summary>
            /// Held by value in m_DownloadingFiles, so OnDownloadFileUpdate must write the changed
            /// copy back, because TryGetValue returns a copy.
            /// </summary>
            public struct DownloadingInfo
            {
                public int TaskID;
                public DownloadFileInfo FileInfo;
                public long DownloadingSize;
                public string CompareCode;
                public DownloadingInfo(int taskID, DownloadFileInfo info)
                {
                    FileInfo = info;
                    DownloadingSize = 0;
                    TaskID = taskID;
                    CompareCode = null;
                }
            }
            /// <summary>
            /// Pairs a file with its failure message for the OnDownloadFailedInteraction event.
            /// </summary>
            public struct DownloadFailedInfo
            {
                public readonly DownloadFileInfo FileInfo;
                public readonly string ErrorMessage;

                public DownloadFailedInfo(DownloadFileInfo fileInfo, string errorMessage)
                {
                    FileInfo = fileInfo;
                    ErrorMessage = errorMessage;
                }
            }
            /// <summary>
            /// Shared download loop for one category of files. Init opens the hash index,
            /// TryCollectDownloadFile sorts files into valid ones and a queue, Start subscribes to
            /// the download manager, and Update steps through DownloadFile, WaitingDownloading and
            /// DownloadingFinish. At most two files are handed over at once. Each finished download
            /// is hashed, its hash stored, and the file checked again against the expected hash.
            /// </summary>
            private class BaseDownloader : IGameResourceUpdater, IGameResourceSubUpdater
            {
                /// <summary>
                /// Locks the shared FileSystemManager because repair tasks load file systems from
                /// pool threads. An index that fails to load is deleted, which lets Init create an
                /// empty one in its place.
                /// </summary>
                void LoadVersionFileSystem(ref IFileSystem fileSystem, string path)
                {
                    lock (m_FileSystemManager)
                    {
                        try
                        {
                            fileSystem = m_FileSystemManager.LoadFileSystem(path, FileSystemAccess.ReadWrite);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(" LoadFileError " + e.Message + " path " + path);
                            File.Delete(path);
                        }
                    }
                }

                public long GetTotal(GameResourceUpdaterType loaderState)
                {
                    return m_LoaderState[(int)loaderState].Total;
                }

                public long GetCurrent(GameResourceUpdaterType loaderState)
                {
                    return m_LoaderState[(int)loaderState].Current;
                }

                public float GetPercent(GameResourceUpdaterType loaderState)
                {
                    return m_LoaderState[(int)loaderState].Percent;
                }

                /// <summary>
                /// Percent treats a zero total as complete, so a downloader with nothing to fetch
                /// reports 1.
                /// </summary>
                protected struct LoaderStateInfo
                {
                    public long Current;
                    public long Total;

                    public float Percent
                    {
                        get
                        {
                            if (Total == 0)
                                return 1;
                            else return (float)Current / Total;
                        }
                    }
                };

                protected LoaderStateInfo[] m_LoaderState = new LoaderStateInfo[(int)GameResourceUpdaterType.Count];

                public event EventHandler<List<DownloadFailedInfo>> OnDownloadFailedInteraction
                {
                    add
                    {
                        m_DownloadFailedInteraction += value;
                    }
                    remove
                    {
                        m_DownloadFailedInteraction -= value;
                    }
                }


                /// <summary>
                /// Failed files waiting for a user decision. While this list is non-empty and not
                /// yet reported, Update raises OnDownloadFailedInteraction instead of stepping.
                /// </summary>
                List<DownloadFailedInfo> m_WaitingUIInteractionFileInfos = new List<DownloadFailedInfo>();

                protected Dictionary<string, DownloadFileInfo> m_NeedUpdateFileInfos = new Dictionary<string, DownloadFileInfo>();
                /// <summary>
                /// Files whose download has started, keyed by the download manager's serial ID.
                /// </summary>
                Dictionary<int, DownloadingInfo> m_DownloadingFiles = new Dictionary<int, DownloadingInfo>();
                /// <summary>
                /// Files handed to the download manager that have not started yet, keyed by serial
                /// ID.
                /// </summary>
                Dictionary<int, DownloadFileInfo> m_WaitingDownloadFileInfos = new Dictionary<int, DownloadFileInfo>();
                /// <summary>
                /// Files not yet handed over, waiting for a free slot.
                /// </summary>
                Queue<DownloadFileInfo> m_LeftDownloadFileInfos = new Queue<DownloadFileInfo>();
                /// <summary>
                /// Failed downloads, resubmitted on the next WaitingDownloading tick.
                /// </summary>
                Queue<DownloadFileInfo> m_DownloadFailedFileInfos = new Queue<DownloadFileInfo>();

                private EventHandler<List<DownloadFailedInfo>> m_DownloadFailedInteraction;
                private bool m_IsWaitingDownloadFileInfoDirty = false;
                private bool m_WaitingUIInteraction = false;

                public UpdateState UpdateState { get; private set; }

                /// <summary>
                /// Cap on the files handed to the download manager at once, applied by
                /// StartDownload and TryUpdateFile.
                /// </summary>
                private int m_MaxDownTask = 2;
                /// <summary>
                /// Hash index mapping each file name to the 32-character hash of the copy on disk,
                /// written after each download.
                /// </summary>
                protected IFileSystem m_VersionIndex;
                protected string m_VersionDBName;
                protected string m_CachePath;
                /// <summary>
                /// Index copied from the shipped build. A file listed here counts as present even
                /// when no copy exists in the cache.
                /// </summary>
                protected IFileSystem m_BuiltInVersionIndex;
                protected FileSystemManager m_FileSystemManager;

                /// <summary>
                /// Returns true and removes the hash entry when the index lists the file; an
                /// unlisted file returns false.
                /// </summary>
                public virtual bool CanDeleteFileIfNotInUpdateList(string filePath)
                {
                    if (!m_VersionIndex.HasFile(filePath))
                    {
                        return false;
                    }
                    m_VersionIndex.DeleteFile(filePath);
                    return true;
                }

                /// <summary>
                /// Accepts no entries; each subclass decides which version-list entries it owns.
                /// </summary>
                protected virtual bool CanUpdateFileInfo(DownloadFileInfo downloadFileInfo)
                {
                    return false;
                }

                /// <summary>
                /// Keeps only the entries this downloader accepts, keyed by bare file name, so a
                /// duplicate name makes Add throw.
                /// </summary>
                public void TryAddNeedUpdateFileInfo(string name, DownloadFileInfo downloadFileInfo)
                {
                    if (CanUpdateFileInfo(downloadFileInfo))
                    {
                        m_NeedUpdateFileInfos.Add(name, downloadFileInfo);
                    }
                }

                public virtual void RemoveErrorFiles(List<string> errorFiles)
                {
                }

                /// <summary>
                /// Opens the hash indexes under the cache folder. If the build ships an index under
                /// AssetBundles_Windows and no built-in copy exists for this client version, it is
                /// copied to "builtin_&lt;client&gt;_&lt;name&gt;" and also over the local index.
                /// Loading comes before the existence check, so a corrupt local index that
                /// LoadVersionFileSystem deletes is replaced by a new empty one.
                /// </summary>
                public virtual void Init(string cachePath, FileSystemManager fileSystemManger)
                {
                    m_FileSystemManager = fileSystemManger;
                    m_CachePath = cachePath;
                    string localCacheVersionDBPath = Path.Combine(m_CachePath, m_VersionDBName);
                    string builtName = String.Format("builtin_{0}_{1}", ClientConfig.ClientVersion.Client, m_VersionDBName);
                    string builtInPath = Path.Combine(m_CachePath, builtName);
                    string sourcePath = Path.Combine(strAssetBundleBasePath, m_VersionDBName);
                    if (File.Exists(sourcePath) && !File.Exists(builtInPath))
                    {
                        using (FileStream fileStream = File.Create(builtInPath))
                        {
                            using (Stream datFileReader = File.OpenRead(sourcePath))
                            {
                                datFileReader.CopyTo(fileStream);
                            }
                        }
                        File.Copy(builtInPath, localCacheVersionDBPath, true);
                    }
                    if (File.Exists(builtInPath))
                    {
                        LoadVersionFileSystem(ref m_BuiltInVersionIndex, builtInPath);

                    }
                    Logger.Info(String.Format("File.Exists(localCacheVersionDBPath) = ${0}", File.Exists(localCacheVersionDBPath)));
                    if (File.Exists(localCacheVersionDBPath))
                    {
                        LoadVersionFileSystem(ref m_VersionIndex, localCacheVersionDBPath);

                    }
                    if (!File.Exists(localCacheVersionDBPath))
                    {
                        // Creates an empty index with capacity arguments of 30 × 1024. Every file
                        // then counts as invalid until it is downloaded and hashed.
                        m_VersionIndex = m_FileSystemManager.CreateFileSystem(localCacheVersionDBPath, FileSystemAccess.ReadWrite, 30 * 1024, 30 * 1024);
                        if(m_VersionIndex == null)
                        {
                        Logger.Error(" CreateVersionFile Error " + localCacheVersionDBPath);

                        }
                    }
                    


                }

                /// <summary>
                /// Moves to DownloadFile and subscribes to the shared download events. Handlers
                /// ignore serial IDs they did not issue, because other downloaders and the
                /// version-file request receive the same events. Stop unsubscribes.
                /// </summary>
                public virtual void Start()
                {
                    UpdateState = UpdateState.DownloadFile;
                    Singleton<DownloadManager>.Instance.DownloadSuccess += OnDownloadFileSuccess;
                    Singleton<DownloadManager>.Instance.DownloadFailure += OnDownloadFileFailure;
                    Singleton<DownloadManager>.Instance.DownloadStart += OnDownloadFileStart;
                    Singleton<DownloadManager>.Instance.DownloadUpdate += OnDownloadFileUpdate;
                }

                /// <summary>
                /// Valid files are finished at once, which queues archives for unpacking; the rest
                /// are queued for download. Outside fix mode, the total counts every file and the
                /// current counts the valid ones. In fix mode, valid files are left out of the
                /// total and the current is not set. With files of 10, 20 and 30 MB and only the
                /// first valid, normal mode gives 60 total and 10 done, and fix mode gives 50
                /// total.
                /// </summary>
                public virtual void TryCollectDownloadFile()
                {
                    m_LeftDownloadFileInfos.Clear();
                    long totalSize = 0;
                    long curSize = 0;
                    foreach (var downloadFileInfo in m_NeedUpdateFileInfos)
                    {
                        if (IsFileValid(downloadFileInfo.Value))
                        {
                            OnUpdateFileFinish(downloadFileInfo.Value);
                            curSize += downloadFileInfo.Value.FileSize;
                            if (CommonFrameWork.Singleton<GameProcess>.Instance.FixMode())
                            {
                                continue;
                            }
                        }
                        else
                        {
                            m_LeftDownloadFileInfos.Enqueue(downloadFileInfo.Value);
                        }

                        totalSize += downloadFileInfo.Value.FileSize;
                    }
                    SetTotalNeedDownloadSize(totalSize);
                    if (!CommonFrameWork.Singleton<GameProcess>.Instance.FixMode())
                    {
                        SetCurrentDownloadSize(curSize);
                    }
                }

                protected virtual void StartDownload()
                {
                    // Hands at most m_MaxDownTask (2) queued files to the download manager. Later
                    // files start one at a time as downloads succeed.
                    var downCount = m_LeftDownloadFileInfos.Count > m_MaxDownTask ? m_MaxDownTask : m_LeftDownloadFileInfos.Count;
                    for (int i = 0; i < downCount; i++)
                    {
                        var fileInfo = m_LeftDownloadFileInfos.Dequeue();
                        int serialID = Singleton<DownloadManager>.Instance.AddDownload(fileInfo.FullFilePath, fileInfo.Url);
                        m_WaitingDownloadFileInfos.Add(serialID, fileInfo);
                        m_IsWaitingDownloadFileInfoDirty = true;
                    }
                }
                /// <summary>
                /// Retries every file held for user interaction, then releases the hold so Update
                /// resumes stepping.
                /// </summary>
                public void ReStartFailedDownloadFile()
                {
                    foreach (var fileInfo in m_WaitingUIInteractionFileInfos)
                    {
                        TryUpdateFile(fileInfo.FileInfo);
                    }
                    m_WaitingUIInteractionFileInfos.Clear();
                    m_WaitingUIInteraction = false;
                }

                void SetTotalNeedDownloadSize(long size)
                {
                    m_LoaderState[(int)GameResourceUpdaterType.Download].Total = size;
                }

                void SetCurrentDownloadSize(long size)
                {
                    m_LoaderState[(int)GameResourceUpdaterType.Download].Current = size;
                }

                void UpdateDownloadInfo(long totalNeedDownloadSize)
                {
                    // Current is the total minus the size still outstanding, so files already
                    // downloaded or waiting for their hash count as done.
                    m_LoaderState[(int)GameResourceUpdaterType.Download].Current = m_LoaderState[(int)GameResourceUpdaterType.Download].Total - totalNeedDownloadSize;
                }

                public void Update()
                {
                    // Held failures are reported to the interaction handler once, and the method
                    // returns without stepping; while the hold is set, the downloader stays in its
                    // current step.
                    if (!m_WaitingUIInteraction && m_WaitingUIInteractionFileInfos.Count > 0)
                    {
                        m_WaitingUIInteraction = true;
                        m_DownloadFailedInteraction(this, m_WaitingUIInteractionFileInfos);
                        return;
                    }

                    switch (UpdateState)
                    {
                        case UpdateState.DownloadFile:
                            StartDownload();
                            UpdateState = UpdateState.WaitingDownloading;
                            break;
                        case UpdateState.WaitingDownloading:
                            // WaitingDownloading ends only when every queue is empty and no hash
                            // is pending. Until then each tick retries failures, stores finished
                            // hashes and refreshes progress.
                            if (CheckWaitingDownloadingIsFinish())
                            {
                                UpdateState = UpdateState.DownloadingFinish;
                                break;
                            }
                            OnUpdateWaitingDownloading();
                            break;
                        case UpdateState.DownloadingFinish:
                            // The base version finishes at once; the archive downloader returns
                            // false until all unpacking is done.
                            if (OnUpdateDownloadingFinish())
                            {
                                UpdateState = UpdateState.Finish;
                            }
                            break;
                        default:
                            break;
                    }
                }

                protected virtual bool CheckWaitingDownloadingIsFinish()
                {
                    if (m_DownloadingFiles.Count == 0 && m_WaitingDownloadFileInfos.Count == 0 && m_LeftDownloadFileInfos.Count == 0
                        && m_DownloadFailedFileInfos.Count == 0 && !m_WaitingUIInteraction && m_WaitingUIInteractionFileInfos.Count == 0
                        && m_CompareCodeCalculator.IsEmpty())
                    {
                        return true;
                    }

                    return false;
                }

                /// <summary>
                /// The order matters: failures are resubmitted first, then finished hashes are
                /// stored, which may resubmit mismatched files, then the outstanding size is
                /// measured. For example, with a total of 100, 40 queued and one 30-byte file with
                /// 10 received, 40 + 30 − 10 = 60 is outstanding and current is 40.
                /// </summary>
                protected virtual void OnUpdateWaitingDownloading()
                {
                    CheckDownloadFileFaile();
                    CalculateDownloadFileInfoCompareCode();
                    long waittingDownloadSize;
                    long totalDownloadingSize;
                    long downloadingSize;
                    CalculateDownloadFileInfo(out waittingDownloadSize, out downloadingSize, out totalDownloadingSize);
                    UpdateDownloadInfo(waittingDownloadSize + totalDownloadingSize - downloadingSize);
                }

                protected virtual bool OnUpdateDownloadingFinish()
                {

                    return true;
                }

                protected virtual void OnUpdateFileFinish(DownloadFileInfo downloadFileInfo)
                {
                }

                /// <summary>
                /// A file is valid when it is on disk or listed in the built-in index, and its
                /// stored hash equals the expected CompareCode. The 32-byte buffer holds exactly
                /// one hex hash and the comparison is ordinal, so the expected code must be
                /// uppercase hex to match.
                /// </summary>
                protected virtual bool IsFileValid(DownloadFileInfo downloadFileInfo)
                {
                    if (File.Exists(downloadFileInfo.FullFilePath) || (m_BuiltInVersionIndex != null && m_BuiltInVersionIndex.HasFile(downloadFileInfo.FileName)))
                    {
                        if (m_VersionIndex.HasFile(downloadFileInfo.FileName))
                        {
                            m_VersionIndex.ReadFile(downloadFileInfo.FileName, m_VersionCodeCompareCache);
                            return Encoding.ASCII.GetString(m_VersionCodeCompareCache) == downloadFileInfo.CompareCode;
                        }

                    }
                    return false;
                }

                /// <summary>
                /// Checks a file again: a valid file is finished. Otherwise it is resubmitted at
                /// once while fewer than 2 files are waiting to start, or queued.
                /// </summary>
                private void TryUpdateFile(DownloadFileInfo downloadFileInfo)
                {
                    if (IsFileValid(downloadFileInfo))
                    {
                        OnUpdateFileFinish(downloadFileInfo);
                        return;
                    }

                    if (m_WaitingDownloadFileInfos.Count < m_MaxDownTask)
                    {
                        int serialID = Singleton<DownloadManager>.Instance.AddDownload(downloadFileInfo.FullFilePath, downloadFileInfo.Url);
                        m_WaitingDownloadFileInfos.Add(serialID, downloadFileInfo);
                        m_IsWaitingDownloadFileInfoDirty = true;
                    }
                    else
                    {
                        m_LeftDownloadFileInfos.Enqueue(downloadFileInfo);
                    }
                }

                /// <summary>
                /// Moves a started file from waiting to downloading, with its received count
                /// starting at 0.
                /// </summary>
                private void OnDownloadFileStart(object sender, DownloadStartEventArgs args)
                {
                    DownloadFileInfo downloadFileInfo;
                    if (m_WaitingDownloadFileInfos.TryGetValue(args.SerialId, out downloadFileInfo))
                    {
                        m_WaitingDownloadFileInfos.Remove(args.SerialId);
                        m_IsWaitingDownloadFileInfoDirty = true;
                        m_DownloadingFiles.Add(args.SerialId, new DownloadingInfo(args.SerialId, downloadFileInfo));
                    }
                }

                private void OnDownloadFileUpdate(object sender, DownloadUpdateEventArgs args)
                {
                    DownloadingInfo downloadingInfo;
                    if (m_DownloadingFiles.TryGetValue(args.SerialId, out downloadingInfo))
                    {
                        downloadingInfo.DownloadingSize = args.CurrentLength;
                        m_DownloadingFiles[args.SerialId] = downloadingInfo;
                    }
                }

                /// <summary>
                /// Sends the file for hashing, frees its slot, starts the next queued file and then
                /// lets subclasses react. The file counts as finished only after its hash has been
                /// checked.
                /// </summary>
                private void OnDownloadFileSuccess(object sender, DownloadSuccessEventArgs args)
                {
                    DownloadingInfo downloadingInfo;
                    if (m_DownloadingFiles.TryGetValue(args.SerialId, out downloadingInfo))
                    {
                        m_CompareCodeCalculator.AddToCalculateList(downloadingInfo);
                        m_DownloadingFiles.Remove(args.SerialId);
                        CheckLeftDownloadFileInfo();
                        OnDownloadFileFinish(downloadingInfo);

                    }
                }

                protected virtual void OnDownloadFileFinish(DownloadingInfo downloadFileInfo)
                {
                }

                /// <summary>
                /// Subtracts the bytes counted so far, so progress drops the failed partial file,
                /// and queues the file for another try. This class sets no limit on retries.
                /// </summary>
                private void OnDownloadFileFailure(object sender, DownloadFailureEventArgs args)
                {
                    DownloadingInfo downloadingInfo;
                    if (m_DownloadingFiles.TryGetValue(args.SerialId, out downloadingInfo))
                    {
                        m_DownloadingFiles.Remove(args.SerialId);
                        m_LoaderState[(int)GameResourceUpdaterType.Download].Current -= downloadingInfo.DownloadingSize;
                        m_IsWaitingDownloadFileInfoDirty = true;
                        m_DownloadFailedFileInfos.Enqueue(downloadingInfo.FileInfo);
                    }
                }

                private void CheckDownloadFileFaile()
                {
                    // Resubmits every failed file without checking the slot limit.
                    while (m_DownloadFailedFileInfos.Count > 0)
                    {
                        var fileInfo = m_DownloadFailedFileInfos.Dequeue();
                        TryRestartDownloadFile(fileInfo);
                    }
                }

                void TryRestartDownloadFile(DownloadFileInfo fileInfo)
                {
                    int serialID = Singleton<DownloadManager>.Instance.AddDownload(fileInfo.FullFilePath, fileInfo.Url);
                    m_WaitingDownloadFileInfos.Add(serialID, fileInfo);
                    m_IsWaitingDownloadFileInfoDirty = true;
                }

                /// <summary>
                /// Sums the size still to fetch. Queued, waiting and held files are counted only
                /// while the dirty flag is set; active downloads always add their full size and
                /// their received bytes.
                /// </summary>
                private void CalculateDownloadFileInfo(out long waitingDownloadSize, out long downloadingSize, out long totalDownloadingSize)
                {
                    waitingDownloadSize = 0;
                    downloadingSize = 0;
                    totalDownloadingSize = 0;
                    if (m_IsWaitingDownloadFileInfoDirty)
                    {
                        foreach (var downloadFileInfo in m_WaitingDownloadFileInfos)
                        {
                            waitingDownloadSize += downloadFileInfo.Value.FileSize;
                        }
                        foreach (var retryingDownloadFileInfo in m_WaitingUIInteractionFileInfos)
                        {
                            waitingDownloadSize += retryingDownloadFileInfo.FileInfo.FileSize;
                        }
                        foreach (var leftDownloadFileInfo in m_LeftDownloadFileInfos)
                        {
                            waitingDownloadSize += leftDownloadFileInfo.FileSize;
                        }
                    }

                    foreach (var downloadingInfo in m_DownloadingFiles)
                    {
                        totalDownloadingSize += downloadingInfo.Value.FileInfo.FileSize;
                        downloadingSize += downloadingInfo.Value.DownloadingSize;
                    }
                }

                /// <summary>
                /// Holds one hex MD5 string read from the hash index.
                /// </summary>
                protected readonly byte[] m_VersionCodeCompareCache = new byte[32];
                private readonly CompareCodeCalculator m_CompareCodeCalculator = new CompareCodeCalculator();
                private readonly List<DownloadingInfo> m_CompareCodeCalculateCache = new List<DownloadingInfo>();
                /// <summary>
                /// Stores each computed hash under its file name, then checks the file again. A
                /// hash that differs from the expected code sends the file back to download; a
                /// match finishes it.
                /// </summary>
                private void CalculateDownloadFileInfoCompareCode()
                {
                    m_CompareCodeCalculateCache.Clear();
                    m_CompareCodeCalculator.GetResult(m_CompareCodeCalculateCache);

                    foreach (var downloadingInfo in m_CompareCodeCalculateCache)
                    {
                        m_VersionIndex.WriteFile(downloadingInfo.FileInfo.FileName, Encoding.ASCII.GetBytes(downloadingInfo.CompareCode));
                        TryUpdateFile(downloadingInfo.FileInfo);
                    }
                }

                /// <summary>
                /// Starts one queued file in the slot freed by a success, unless failures are being
                /// held for user interaction.
                /// </summary>
                private void CheckLeftDownloadFileInfo()
                {
                    if (m_WaitingUIInteraction)
                        return;
                    if (m_LeftDownloadFileInfos.Count > 0)
                    {
                        DownloadFileInfo downloadFileInfo = m_LeftDownloadFileInfos.Dequeue();
                        int serialID = Singleton<DownloadManager>.Instance.AddDownload(downloadFileInfo.FullFilePath, downloadFileInfo.Url);
                        m_WaitingDownloadFileInfos.Add(serialID, downloadFileInfo);
                        m_IsWaitingDownloadFileInfoDirty = true;
                    }
                }

                /// <summary>
                /// Cancels everything handed to the download manager, zeroes progress, empties the
                /// lists, unsubscribes and releases both indexes. A later run needs Init again to
                /// reopen them.
                /// </summary>
                public virtual void Stop()
                {
                    foreach (var downloadFileInfo in m_WaitingDownloadFileInfos)
                    {
                        Singleton<DownloadManager>.Instance.RemoveDownload(downloadFileInfo.Key);
                    }

                    foreach (var downloadingInfo in m_DownloadingFiles)
                    {
                        Singleton<DownloadManager>.Instance.RemoveDownload(downloadingInfo.Key);
                    }

                    for (int i = 0; i < m_LoaderState.Length; i++)
                    {
                        m_LoaderState[i].Total = 0L;
                        m_LoaderState[i].Current = 0L;
                    }

                    m_NeedUpdateFileInfos.Clear();
                    m_DownloadingFiles.Clear();
                    m_WaitingDownloadFileInfos.Clear();
                    m_CompareCodeCalculator.Clear();
                    m_CompareCodeCalculateCache.Clear();
                    m_LeftDownloadFileInfos.Clear();


                    UpdateState = UpdateState.None;

                    Singleton<DownloadManager>.Instance.DownloadSuccess -= OnDownloadFileSuccess;
                    Singleton<DownloadManager>.Instance.DownloadFailure -= OnDownloadFileFailure;
                    Singleton<DownloadManager>.Instance.DownloadStart -= OnDownloadFileStart;
                    Singleton<DownloadManager>.Instance.DownloadUpdate -= OnDownloadFileUpdate;
                    if (m_VersionIndex != null)
                    {
                        m_FileSystemManager.DestroyFileSystem(m_VersionIndex, false);
                    }
                    if (m_BuiltInVersionIndex != null)
                    {
                        m_FileSystemManager.DestroyFileSystem(m_BuiltInVersionIndex, false);
                    }
                }
            }

            /// <summary>
            /// Downloader for .gf archives, which are unpacked into the cache folder after
            /// download. A second index maps each archive to the newline list of files it produced.
            /// An archive whose hash and list are both stored counts as valid even after the
            /// archive itself is deleted.
            /// </summary>
            private class CriWareResourceDownloader : BaseDownloader
            {
                private IFileSystem m_ResVersionIndex;
                private IFileSystem m_VersionUnZipIndex;
                private string m_VersionUnZipIndexDBName;
                private UnZipProgram m_UnZipProgram = new UnZipProgram();
                private List<DownloadFileInfo> m_UnZipFileInfos = new List<DownloadFileInfo>();
                public CriWareResourceDownloader()
                {
                    System.Security.Cryptography.MD5CryptoServiceProvider md5CryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    md5CryptoServiceProvider.ComputeHash(System.Text.Encoding.UTF8.GetBytes("CriWareResourceVersion"));
                    // The index names come from fixed labels in the same way as the base
                    // downloader's name. RepairCriWareTask derives both names again to find these
                    // files.
                    m_VersionDBName = Path.GetFileName(Convert.ToBase64String(md5CryptoServiceProvider.Hash) + ".d");
                    md5CryptoServiceProvider.ComputeHash(System.Text.Encoding.UTF8.GetBytes("CriWareResourceUnzipVersion"));
                    m_VersionUnZipIndexDBName = Path.GetFileName(Convert.ToBase64String(md5CryptoServiceProvider.Hash) + ".d");
                }

                /// <summary>
                /// Opens the unpack-list index the same way the base opens the hash index: copy a
                /// shipped one once per client version, load it, delete it if loading fails, and
                /// create an empty one if none is left. It then starts the unpacker's temp-file
                /// cleanup.
                /// </summary>
                public override void Init(string cachePath, FileSystemManager fileSystemManger)
                {
                    base.Init(cachePath, fileSystemManger);
                    string localCacheVersionDBPath = Path.Combine(m_CachePath, m_VersionUnZipIndexDBName);
                    void TryLoadFileSystem()
                    {
                        try
                        {
                            m_VersionUnZipIndex = m_FileSystemManager.LoadFileSystem(localCacheVersionDBPath, FileSystemAccess.ReadWrite);
                        }
                        catch (Exception)
                        {
                            File.Delete(localCacheVersionDBPath);
                        }
                    }
                    string builtName = String.Format("builtin_{0}_{1}", ClientConfig.ClientVersion.Client, m_VersionUnZipIndexDBName);
                    string builtInPath = Path.Combine(m_CachePath, builtName);
                    string sourcePath = Path.Combine(strAssetBundleBasePath, m_VersionUnZipIndexDBName);
                    if (File.Exists(sourcePath) && !File.Exists(builtInPath))
                    {
                        using (FileStream fileStream = File.Create(builtInPath))
                        {
                            using (Stream datFileReader = File.OpenRead(sourcePath))
                            {
                                datFileReader.CopyTo(fileStream);
                            }
                        }
                        File.Copy(builtInPath, localCacheVersionDBPath, true);
                    }
                    if (File.Exists(localCacheVersionDBPath))
                    {
                        TryLoadFileSystem();

                    }
                    if (!File.Exists(localCacheVersionDBPath))
                    {
                        m_VersionUnZipIndex = m_FileSystemManager.CreateFileSystem(localCacheVersionDBPath, FileSystemAccess.ReadWrite, 30 * 1024, 30 * 1024);
                    }
                    m_UnZipProgram.Init(m_CachePath);
                }

                public bool HasUnZipError()
                {
                    return m_UnZipProgram.HasError;
                }

                /// <summary>
                /// Also removes the unpack lists of flagged archives, so IsFileValid fails and they
                /// are downloaded and unpacked again.
                /// </summary>
                public override void RemoveErrorFiles(List<string> errorFiles)
                {
                    base.RemoveErrorFiles(errorFiles);
                    if(m_VersionUnZipIndex !=null)
                    {
                        foreach(var item in errorFiles)
                        {
                            if(m_VersionUnZipIndex.HasFile(item))
                            {
                                m_VersionUnZipIndex.DeleteFile(item);
                            }
                        }
                    }
                }
                /// <summary>
                /// Accepts .gf files, filtered by voice channel. With no channel set, every archive
                /// passes. Only names with exactly two parts split on '/' are checked: if the
                /// second part starts with any known prefix, only the current channel's prefix
                /// passes. With prefixes A_ and B_ and channel A_, {0}/A_1.gf passes, {0}/B_1.gf is
                /// skipped and {0}/x/B_1.gf passes.
                /// </summary>
                protected override bool CanUpdateFileInfo(DownloadFileInfo downloadFileInfo)
                {
                    if (!downloadFileInfo.FileName.EndsWith(".gf"))
                    {
                        return false;
                    }
                    var voiceChannel = GFUtils.GetVoiceChannel();
                    if (voiceChannel == VoiceChannel.NONE) return true;
                    String voicePrefix = GFUtils.GetVoiceChannelPrefix();
                    String[] nameArray = downloadFileInfo.FileName.Split('/');
                    if(nameArray.Length != 2)
                    {
                        return true;
                    }
                    String resPath = nameArray[1];
                    if(nameArray.Length>=2)
                    {
                        List<String> prefixList = GFUtils.GetVoiceChannelPrefixList();
                        for(int i=0;i<prefixList.Count;i++)
                        {
                            if(resPath.StartsWith(prefixList[i]))
                            {
                                if(!voicePrefix.Equals(prefixList[i])) return false;
                            }  
                        }
                    }

                    return true;
                }

                public override bool CanDeleteFileIfNotInUpdateList(string filePath)
                {
                    if (base.CanDeleteFileIfNotInUpdateList(filePath))
                    {
                        // The unpack-list entry is keyed by "{0}/" plus the path, and it is
                        // removed together with the hash entry.
                        string unZipListPath = "{0}/" + filePath;
                        if(m_VersionUnZipIndex.HasFile(unZipListPath))
                        {
                            m_VersionUnZipIndex.DeleteFile(unZipListPath);
                        }
                        return true;
                    }
                    if (filePath.EndsWith(".gf"))
                    {
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Queues an archive for unpacking only if it is still on disk; an archive already
                /// unpacked and deleted is left alone.
                /// </summary>
                protected override void OnUpdateFileFinish(DownloadFileInfo downloadFileInfo)
                {
                    base.OnUpdateFileFinish(downloadFileInfo);
                    if (File.Exists(downloadFileInfo.FullFilePath))
                    {
                        m_UnZipFileInfos.Add(downloadFileInfo);
                        m_UnZipProgram.AddToUnZipQueue(downloadFileInfo, m_CachePath);
                    }
                }

                /// <summary>
                /// When the base check fails, for example because the archive was deleted after
                /// unpacking, the index data decides. The stored hash must match, the archive must
                /// have an unpack list, and it must not be in GameProcess's error list.
                /// </summary>
                protected override bool IsFileValid(DownloadFileInfo downloadFileInfo)
                {
                    if (base.IsFileValid(downloadFileInfo))
                        return true;

                    if (m_VersionIndex.HasFile(downloadFileInfo.FileName))
                    {
                        m_VersionIndex.ReadFile(downloadFileInfo.FileName, m_VersionCodeCompareCache);
                        return Encoding.ASCII.GetString(m_VersionCodeCompareCache) == downloadFileInfo.CompareCode && m_VersionUnZipIndex.HasFile(downloadFileInfo.FileName)
                            && (CommonFrameWork.Singleton<GameProcess>.Instance.GetErrorFiles() == null || !CommonFrameWork.Singleton<GameProcess>.Instance.GetErrorFiles().Contains(downloadFileInfo.FileName));
                    }
                    return false;
                }

                /// <summary>
                /// A fresh download removes the old unpack list, so the archive counts as unpacked
                /// again only once its new list is written.
                /// </summary>
                protected override void OnDownloadFileFinish(DownloadingInfo downloadFileInfo)
                {
                    base.OnDownloadFileFinish(downloadFileInfo);
                    if(m_VersionUnZipIndex !=null)
                    {
                        m_VersionUnZipIndex.DeleteFile(downloadFileInfo.FileInfo.FileName);
                    }

                }

                /// <summary>
                /// Finished unpacks are also collected on every download tick, so unpacking
                /// overlaps downloading.
                /// </summary>
                protected override void OnUpdateWaitingDownloading()
                {
                    base.OnUpdateWaitingDownloading();
                    UpdateUnZipProcess();
                }

                protected override bool OnUpdateDownloadingFinish()
                {
                    base.OnUpdateDownloadingFinish();
                    if (m_UnZipFileInfos.Count == 0 && m_UnZipProgram.IsEmpty())
                    {
                        return true;
                    }

                    UpdateUnZipProcess();

                    return false;
                }
                readonly List<DownloadFileInfo> m_UnzippingFileCache = new List<DownloadFileInfo>();
                /// <summary>
                /// Drains the finished unpacks, removes them from the pending list and stores their
                /// entry lists. Unpack progress is accepted archives minus pending ones, so 50
                /// archives with 5 pending gives 45 of 50.
                /// </summary>
                private void UpdateUnZipProcess()
                {
                    m_UnzippingFileCache.Clear();
                    m_UnZipProgram.GetResult(m_UnzippingFileCache);
                    foreach (DownloadFileInfo downloadFileInfo in m_UnzippingFileCache)
                    {
                        int index = -1;
                        for (int i = 0; i < m_UnZipFileInfos.Count; i++)
                        {
                            if (m_UnZipFileInfos[i].FileName == downloadFileInfo.FileName)
                            {
                                index = i;
                                break;
                            }
                        }
                        // An archive whose unpack ended after Stop cleared the list is not in it.
                        if (index != -1)
                        {
                            m_UnZipFileInfos.RemoveAt(index);
                        }
                        m_VersionUnZipIndex.WriteFile(downloadFileInfo.FileName, Encoding.ASCII.GetBytes(downloadFileInfo.UnZipFiles));
                    }
                    m_LoaderState[(int)GameResourceUpdaterType.Unzip].Current = m_NeedUpdateFileInfos.Count - m_UnZipFileInfos.Count;
                    m_LoaderState[(int)GameResourceUpdaterType.Unzip].Total = m_NeedUpdateFileInfos.Count;
                }

                /// <summary>
                /// After the base teardown, it also clears pending unpacks and releases the
                /// unpack-list index.
                /// </summary>
                public override void Stop()
                {
                    base.Stop();
                    m_UnZipFileInfos.Clear();
                    m_UnZipProgram?.Clear();
                    if (m_VersionUnZipIndex != null)
                    {
                        m_FileSystemManager?.DestroyFileSystem(m_VersionUnZipIndex, false);
                    }
                }
            }
           


            public interface IGameResourceUpdater
            {
                long GetTotal(GameResourceUpdaterType loaderState);
                long GetCurrent(GameResourceUpdaterType loaderState);
                float GetPercent(GameResourceUpdaterType loaderState);
            }

            interface IGameResourceSubUpdater
            {
                event EventHandler<List<DownloadFailedInfo>> OnDownloadFailedInteraction;
                void ReStartFailedDownloadFile();
            }
            /// <summary>
            /// Runs both downloaders as one stage. Start reads the downloaded version list and
            /// offers each entry to both, TryCollectDownloadFile sizes the work, StartDownload
            /// moves to StartSubUpdater, and WaitingSubUpdaterFinish ticks both until both finish.
            /// Totals and current sizes are the sums of the two downloaders.
            /// </summary>
            private class GameResourceUpdater : IGameResourceUpdater
            {
                public long TotalDownloadSize()
                {
                    var result = GetTotal(GameResourceUpdaterType.Download);
                    Logger.Info( " --------> TotalDownloadSize " + result);
                    return result;
                }
                public UpdateState UpdateState
                {
                    get
                    {
                        return m_UpdateState;
                    }
                }
                //子
                private AssetBundleDownloader m_AssetbundleDownloader = new AssetBundleDownloader();
                private CriWareResourceDownloader m_CriWareDownloader = new CriWareResourceDownloader();
                private GameResourceState m_Owner;
                private UpdateState m_UpdateState;
                public int ErrorType { get; private set; }

                /// <summary>
                /// Every version-list entry, keyed by bare file name, whichever downloader accepts
                /// it. The 2048 only sets the starting capacity.
                /// </summary>
                readonly Dictionary<string, DownloadFileInfo> m_NeedUpdateFileInfos = new Dictionary<string, DownloadFileInfo>(2048);

                private FileSystemManager m_FileSystemManager;
                public GameResourceUpdater(GameResourceState owner, FileSystemManager fileSystemManager)
                {
                    m_Owner = owner;
                    m_UpdateState = UpdateState.None;
                    m_FileSystemManager = fileSystemManager;
                }
                public void Stop()
                {
                    m_AssetbundleDownloader.Stop();
                    m_CriWareDownloader.Stop();
                    m_NeedUpdateFileInfos.Clear();
                    m_UpdateState = UpdateState.None;
                }

                public void Finish()
                {
                    m_UpdateState = UpdateState.Finish;
                }


                private System.Diagnostics.Stopwatch m_UpdateStopWatch = new Stopwatch();

                //Update
                public void Update()
                {
                    // Only these three steps act; any other step waits for an outside call such as
                    // StartDownload.
                    switch (m_UpdateState)
                    {
                        case UpdateState.TryCollectDownloadFile:
                            m_AssetbundleDownloader.TryCollectDownloadFile();
                            m_CriWareDownloader.TryCollectDownloadFile();
                            m_UpdateState = UpdateState.WaitReadyDownload;
                            break;
                        case UpdateState.StartSubUpdater:
                            m_AssetbundleDownloader.Start();
                            m_AssetbundleDownloader.OnDownloadFailedInteraction += OnRequestVersionFileFailure;
                            m_CriWareDownloader.Start();
                            m_CriWareDownloader.OnDownloadFailedInteraction += OnRequestVersionFileFailure;
                            m_UpdateState = UpdateState.WaitingSubUpdaterFinish;
                            break;
                        case UpdateState.WaitingSubUpdaterFinish:
                            m_AssetbundleDownloader.Update();
                            m_CriWareDownloader.Update();
                            // An unpack failure in any archive becomes an UnZipError for the whole
                            // stage.
                            if (m_CriWareDownloader.HasUnZipError())
                            {
                                ErrorType = ErrorCode.UnZipError;
                            }
                            if (m_AssetbundleDownloader.UpdateState == UpdateState.Finish && m_CriWareDownloader.UpdateState == UpdateState.Finish)
                            {
                                m_UpdateState = UpdateState.Finish;
                          
                                // Stores a fixed value under the downloaded-voice-pack key once
                                // both downloaders have finished.
                                GameSettingConfig.SetInt(ClientConfig.PREF_KEY_DOWNLOADED_VOICE_PACK, 7);
                            }
                            break;
                        default:
                            break;
                    }
                }


                //IsFinish
                public bool IsUpdateFinish()
                {
                    // True only at Finish, which Stop resets to None.
                    return m_UpdateState == UpdateState.Finish;
                }

                public void NextState()
                {
                    // Advances one UpdateState step. Fix mode uses it to move from
                    // WaitReadyDownload (4) to WaitPlayerInteract (5), a step the switch leaves
                    // idle until StartDownload.
                    m_UpdateState += 1;
                }

                //Start
                public void Start()
                {
                    // Called once the version list has downloaded. Both downloaders open their
                    // indexes before any line is read. Each line splits on '#' into a path
                    // template, the expected hash, the size and an optional URL path that replaces
                    // the versioned prefix. Lines with fewer than 3 fields are skipped, and a
                    // non-numeric size makes long.Parse throw. Names become keys, so Stop must
                    // clear them before Start runs again.
                    if (!Directory.Exists(m_Owner.m_AssetBundleCachePath))
                    {
                        Directory.CreateDirectory(m_Owner.m_AssetBundleCachePath);
                    }
                    m_AssetbundleDownloader.Init(m_Owner.m_AssetBundleCachePath, m_FileSystemManager);
                    m_CriWareDownloader.Init(m_Owner.m_AssetBundleCachePath, m_FileSystemManager);
                    foreach (string line in File.ReadLines(m_Owner.m_LocalCacheVersionTxtPath))
                    {
                        
                        string[] fields = line.Split('#');
                        if(fields.Length < 3)
                        {
                            Logger.Error(" ----> VersionIndex " + fields.Length + " versionInfo "  + line);
                            continue;
                        }
                        string relativePath = fields[0];
                        long size = long.Parse(fields[2]);
                        DownloadFileInfo downloadFileInfo = default(DownloadFileInfo);
                        string url = m_Owner.m_DownloadPreUrl;
                        if(fields.Length >= 4)
                        {
                            var urlPath = fields[3];
                            url = m_Owner.m_DownloadPreUrlWithoutVersion + urlPath;
                        }
                        // The template's {0} is filled once with the URL prefix and once with the
                        // cache folder: "{0}/ui/a.bundle" gives the prefix plus "/ui/a.bundle" and
                        // the folder plus "/ui/a.bundle".
                        string fileUrl = string.Format(relativePath, url);
                        string fullFilePath = string.Format(relativePath, m_Owner.m_AssetBundleCachePath);
                        // A line whose path would resolve outside the cache folder is dropped
                        // before any download is queued.
                        if (!IsPathInside(m_Owner.m_AssetBundleCachePath, fullFilePath))
                        {
                            Logger.Error(" ----> VersionIndex path outside cache folder, versionInfo " + line);
                            continue;
                        }
                        downloadFileInfo.Url = fileUrl;
                        downloadFileInfo.FileName = relativePath;
                        downloadFileInfo.FullFilePath = fullFilePath;
                        downloadFileInfo.FileSize = size;
                        downloadFileInfo.CompareCode = fields[1];
                        string fileName = Path.GetFileName(fullFilePath);
                        m_NeedUpdateFileInfos.Add(fileName, downloadFileInfo);
                        m_AssetbundleDownloader.TryAddNeedUpdateFileInfo(fileName, downloadFileInfo);
                        m_CriWareDownloader.TryAddNeedUpdateFileInfo(fileName, downloadFileInfo);
                    }
                    m_UpdateState = UpdateState.TryCollectDownloadFile;
                }

                private void OnRequestVersionFileFailure(object sender, List<DownloadFailedInfo> e)
                {
                    // A held failure from either downloader becomes a DownloadError for the whole
                    // stage.
                    ErrorType = ErrorCode.DownloadError;
                }

                public void RemoveVersionIndex(List<string> errorFiles)
                {
                    // A null list, meaning no repair has recorded errors, changes nothing.
                    if(errorFiles ==null) return;
                    if( m_AssetbundleDownloader != null)  m_AssetbundleDownloader.RemoveErrorFiles(errorFiles);
                    if( m_CriWareDownloader != null)  m_CriWareDownloader.RemoveErrorFiles(errorFiles);
                }

                public void Restart()
                {
                    // Reads the version list again and resizes the work, then goes straight to
                    // StartSubUpdater. It relies on an earlier Stop having cleared the
                    // dictionaries that Start fills.
                    ErrorType = 0;
                    Start();
                    m_AssetbundleDownloader.TryCollectDownloadFile();
                    m_CriWareDownloader.TryCollectDownloadFile();
                    m_UpdateState = UpdateState.StartSubUpdater;
                }

                public bool StartDownload()
                {
                    m_UpdateState = UpdateState.StartSubUpdater;
                    
                    return true;
                }

                public bool HasGetContentSize()
                {
                       // True once TryCollectDownloadFile has run and the totals are set.
                       return m_UpdateState >  UpdateState.TryCollectDownloadFile; 
                }

                public long GetTotal(GameResourceUpdaterType loaderState)
                {
                    return m_AssetbundleDownloader.GetTotal(loaderState) + m_CriWareDownloader.GetTotal(loaderState);
                }

                public long GetCurrent(GameResourceUpdaterType loaderState)
                {
                    return m_AssetbundleDownloader.GetCurrent(loaderState) + m_CriWareDownloader.GetCurrent(loaderState);
                }

                public float GetPercent(GameResourceUpdaterType loaderState)
                {
                    // A zero total counts as complete, and the result is clamped to the range 0 to
                    // 1.
                    if (GetTotal(loaderState) == 0)
                        return 1f;
                    return Clamp01((float)GetCurrent(loaderState) / GetTotal(loaderState));
                }

                static float Clamp01(float value)
                {
                    if (value < 0f)
                    {
                        return 0f;
                    }
                    else if (value > 1f)
                    {
                        return 1f;
                    }
                    return value;
                }

            }


            private string m_LocalCachePath;
            private string m_AssetBundleCachePath;
            /// <summary>
            /// Local copy of the downloaded Version.txt, saved as Version_D.txt in the cache
            /// folder.
            /// </summary>
            private string m_LocalCacheVersionTxtPath;

            /// <summary>
            /// Serial ID of the pending Version.txt request, or -1. The shared event handlers
            /// compare against it to ignore other downloads.
            /// </summary>
            private int m_DownloadResourceVersionTxt = -1;
            private GameResourceUpdater m_GameResourceUpdater;

            string m_DownloadPreUrl;
            private string m_HotUpdatePath;
            private string m_VersionUrl;
            private string m_DownloadPreUrlWithoutVersion;
            

            FileSystemManager m_FileSystemManager;
            UpdateState m_CurState;

            public int CurrentState
            {
                get
                {
                    // Reports 1 instead of 0 before OnEnter has set a step.
                    if (m_CurState == UpdateState.None)
                        return 1;
                    return (int)m_CurState;
                }
            }
            public long TotalDownloadSize => m_GameResourceUpdater.TotalDownloadSize();

            /// <summary>
            /// Number of retries left for Version.txt.
            /// </summary>
            int m_ReqVersionTime = 3;
            bool m_WaitRequrieVersionAgain = false;
            int ErrorType = 0;

            public GameResourceState(FileSystemManager fileSystemManager)
            {
                m_FileSystemManager = fileSystemManager;
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            public void OnInit(string localCachePath, string hotUpdatePath)
            {
                m_LocalCachePath = localCachePath;

                m_HotUpdatePath = hotUpdatePath;
                m_GameResourceUpdater = new GameResourceUpdater(this, m_FileSystemManager);
            }

            public float Progress()
            {
                // Weights download at 80 and unpacking at 20 on a 0 to 100 scale, so download 0.5
                // and unpacking 0.25 give 40 + 5 = 45.
                float downloadPercent = m_GameResourceUpdater.GetPercent(GameResourceUpdaterType.Download) * 80;
                float unzipPercent = m_GameResourceUpdater.GetPercent(GameResourceUpdaterType.Unzip) * 20;
                return downloadPercent + unzipPercent;
            }
            public long CurrentSize()
            {
                return m_GameResourceUpdater.GetCurrent(GameResourceUpdaterType.Download);
            }
            public long TotalSize()
            {
                return m_GameResourceUpdater.GetTotal(GameResourceUpdaterType.Download);
            }

            public float ProgressPercent()
            {
                // Uses the same weighting on a 0 to 1 scale, so the same figures give 0.45.
                float downloadPercent = m_GameResourceUpdater.GetPercent(GameResourceUpdaterType.Download) * 0.8f;
                float unzipPercent = m_GameResourceUpdater.GetPercent(GameResourceUpdaterType.Unzip) * 0.2f;
                return downloadPercent + unzipPercent;
            }

            public int OnEnter()
            {
                // Finishes at once when the stored resource version equals the remote one built
                // from ClientConfig. Otherwise it prepares the cache folder and URLs, subscribes
                // to the shared download events and requests Version.txt. The stage stays at
                // WaitGetDownloadSize until that file arrives.
                string cacheResVersion = GameSettingConfig.GetString(ClientConfig.PREF_KEY_CACHE_RES_VERSION, "");
                string remoteResVersion = this.GetRemoteResVersion();
                if (cacheResVersion.Equals(remoteResVersion))
                {
                    m_CurState = UpdateState.Finish;
                    return 1;
                }

                m_AssetBundleCachePath = Path.Combine(m_LocalCachePath, strAssetBundleBasePath).TrimEnd('/');
                if (!Directory.Exists(m_AssetBundleCachePath))
                {
                    Directory.CreateDirectory(m_AssetBundleCachePath);
                }

                if (File.Exists(m_LocalCacheVersionTxtPath))
                {
                    File.Delete(m_LocalCacheVersionTxtPath);
                }

                m_LocalCacheVersionTxtPath = Path.Combine(m_LocalCachePath, "Version_D.txt");

                // The versioned prefix is the hot-update URL, then AssetBundles_Windows/, then the
                // resource number. Entries with a fourth field use the prefix without the number
                // instead.
                m_DownloadPreUrl = string.Format("{0}{1}{2}", m_HotUpdatePath, strAssetBundleBasePath, ClientConfig.ResVersion.Res);
                m_DownloadPreUrlWithoutVersion = m_HotUpdatePath + strAssetBundleBasePath;
                m_VersionUrl = m_DownloadPreUrl + "/Version.txt";
                Singleton<DownloadManager>.Instance.DownloadSuccess += OnRequestVersionFileSuccess;
                Singleton<DownloadManager>.Instance.DownloadFailure += OnRequestVersionFileFailure;

                m_CurState = UpdateState.WaitGetDownloadSize;
                RequireVersionFile();
                return 0;
            }
            public void OnLeave()
            {
                // Runs before OnInit on a first pass, while the updater is still null, which is
                // why the call is null-conditional.
                m_GameResourceUpdater?.Stop();
                Singleton<DownloadManager>.Instance.DownloadSuccess -= OnRequestVersionFileSuccess;
                Singleton<DownloadManager>.Instance.DownloadFailure -= OnRequestVersionFileFailure;
                m_DownloadResourceVersionTxt = -1;
            }

            private void OnRequestVersionFileSuccess(object sender, DownloadSuccessEventArgs e)
            {
                // Other downloads share this event and are ignored by serial ID. On the matching
                // one, the handler unsubscribes and lets the updater read the list.
                if(m_DownloadResourceVersionTxt != e.SerialId)
                    return;
                Singleton<DownloadManager>.Instance.DownloadSuccess -= OnRequestVersionFileSuccess;
                Singleton<DownloadManager>.Instance.DownloadFailure -= OnRequestVersionFileFailure;
                m_DownloadResourceVersionTxt = -1;

                m_GameResourceUpdater.Start();
            }

            private void OnRequestVersionFileFailure(object sender, DownloadFailureEventArgs e)
            {
                if (m_DownloadResourceVersionTxt != e.SerialId)
                    return;

                // Allows 3 retries. The counter goes 3→2→1→0 with a retry each time, and the
                // fourth failure takes it to −1 and reports DownloadError. The retry itself is
                // sent from the next OnUpdate.
                m_ReqVersionTime--;
                if (m_ReqVersionTime < 0)
                {
                    OnError(ErrorCode.DownloadError);
                    return;
                }
                m_WaitRequrieVersionAgain = true;
            }

            private void RequireVersionFile()
            {
                m_DownloadResourceVersionTxt = Singleton<DownloadManager>.Instance.AddDownload(m_LocalCacheVersionTxtPath, m_VersionUrl);

            }

            private void OnRequestVersionDownloading(object sender, DownloadUpdateEventArgs e)
            {

            }

            public void OnUpdate(float elapseSeconds, float realElapseSeconds)
            {
                // Sends a pending retry first, then ticks the updater and copies its step. An
                // updater error stops the updater and is stored for GetErrorType.
                if (m_WaitRequrieVersionAgain)
                {
                    RequireVersionFile();
                    m_WaitRequrieVersionAgain = false;
                    return;
                }

                if (m_GameResourceUpdater.IsUpdateFinish())
                {
                    OnUpdateFinish();
                    return;
                }

                m_GameResourceUpdater.Update();

                m_CurState = m_GameResourceUpdater.UpdateState;
                if (m_CurState == UpdateState.Finish)
                {
                    OnUpdateFinish();
                    return;
                }

                if (m_GameResourceUpdater.ErrorType != 0)
                {
                    OnError(m_GameResourceUpdater.ErrorType);
                    return;
                }
            }

            private void OnUpdateFinish()
            {
                m_CurState = UpdateState.Finish;
                string remoteResVersion = this.GetRemoteResVersion();
                // Saving the remote version is what lets the next OnEnter skip the whole stage.
                GameSettingConfig.SetString(ClientConfig.PREF_KEY_CACHE_RES_VERSION, remoteResVersion);
                m_GameResourceUpdater.Stop();
            }

            private void OnError(int errorType)
            {
                ErrorType = errorType;
                m_GameResourceUpdater.Stop();
            }

            public void NextState()
            {
                m_GameResourceUpdater.NextState();
            }

            private string GetRemoteResVersion()
            {
                // Builds the five-part string major.minor.client.999999.res. Repair writes a
                // four-part string, which can never equal this one, so after a repair with errors
                // the next OnEnter always checks again.
                int major = ClientConfig.ClientVersion.Major;
                int minor = ClientConfig.ClientVersion.Minor;
                int client = ClientConfig.ClientVersion.Client;
                int code = 999999;
                int res = ClientConfig.ResVersion.Res;
                return String.Format("{0}.{1}.{2}.{3}.{4}", major, minor, client, code, res);
            }
            public int ReStart()
            {
                // Clears the error and the retry budget, cancels a pending Version.txt request and
                // resumes. Before sizing it requests the list again; later it has the updater read
                // the list again and go straight to downloading. A finished stage is left as it
                // is.
                ErrorType = 0;
                if (m_CurState == UpdateState.Finish) return 1;
                m_ReqVersionTime = 3;
                m_WaitRequrieVersionAgain = false;
                if (m_DownloadResourceVersionTxt != -1)
                {
                    Singleton<DownloadManager>.Instance.RemoveDownload(m_DownloadResourceVersionTxt);
                }
                if (m_CurState <= UpdateState.WaitGetDownloadSize)
                {
                    RequireVersionFile();
                }
                else
                {
                    m_GameResourceUpdater.Restart();
                }
                return 0;
            }


            public int GetErrorType()
            {
                return ErrorType;
            }

            public void Stop()
            {
                if (m_CurState == UpdateState.Finish) return;
                m_GameResourceUpdater?.Stop();
            }

            //启动下载
            public bool StartDownload()
            {
                // Removes the stored hashes of files the repair scan flagged before downloading,
                // so those files fail validation and are fetched again.
                if (m_GameResourceUpdater == null) return false;
                m_GameResourceUpdater.RemoveVersionIndex(GameProcess.Instance.GetErrorFiles());
                m_GameResourceUpdater.StartDownload();
                return true;
            }

            public void Clear()
            {
                ErrorType = 0;
                m_GameResourceUpdater?.Stop();
            }
        }


        #endregion

        #region ------ 文件修复 ------

        /// <summary>
        /// Fix-mode scan. Worker threads check cached files against their stored hashes and unpack
        /// lists, and then two instant bookkeeping steps run. Progress runs from 0 to 98 during the
        /// scan, then 99, then 100. When errors are found, it invalidates the stored resource
        /// version and passes the file names to GameProcess.
        /// </summary>
        private class Repair : IState
        {

            public enum RepairState
            {
                Repair_Node = 0,
                Repair_Res = 1,
                Repair_Table = 2,
                Repair_Code = 3,
                Repair_Finish = 4,
            };
            String m_LocalCachePath;
            String m_HotUpdatePath;
            private FileSystemManager m_FileSystemManager;
            private float m_RepairProgress;
            private RepairState m_RepairState;
            private RepairResource m_RepairRes;

            private long m_Total;
            private long m_Current;
            public Repair(FileSystemManager fileSystemManager)
            {
                m_FileSystemManager = fileSystemManager;
            }
            public int CurrentState
            {
                get
                {
                    // Maps repair steps onto UpdateState numbers so GameProcess.Update can treat
                    // this like any stage: 0 before the start, 7 while working and 11 when done.
                    switch (m_RepairState)
                    {
                        case RepairState.Repair_Node:
                            return (int)UpdateState.None;
                        case RepairState.Repair_Res:
                            return (int)UpdateState.WaitingDownloading;
                        case RepairState.Repair_Table:
                            return (int)UpdateState.WaitingDownloading;
                        case RepairState.Repair_Code:
                            return (int)UpdateState.WaitingDownloading;
                        default:
                            return (int)UpdateState.Finish;
                    }
                }
            }
            public void OnInit(string localCachePath, string hotUpdatePath)
            {
                m_LocalCachePath = localCachePath;
                m_HotUpdatePath = hotUpdatePath;
                m_RepairState = RepairState.Repair_Node;
            }

            public int OnEnter()
            {
                StartRepairRes();
                return 0;
            }

            private void StartRepairRes()
            {
                // Each run gets a new RepairResource, and the counters restart at zero.
                m_RepairRes = new RepairResource();
                m_Current = 0;
                m_Total = 0;
                m_RepairProgress = 0f;
                m_RepairRes.Init(m_FileSystemManager, m_LocalCachePath);
                m_RepairRes.Start();

                m_RepairState = RepairState.Repair_Res;
            }

            public void OnLeave()
            {
                // Cancels a running scan and returns to the first step; InitFix calls this before
                // OnInit.
                if (m_RepairRes != null)
                {
                    m_RepairRes.Clear();
                    m_RepairRes = null;
                }
                m_RepairState = RepairState.Repair_Node;
            }

            public float Progress()
            {
                return m_RepairProgress;
            }
            public float ProgressPercent()
            {
                // Converts the 0 to 100 figure to a fraction from 0 to 1.
                return m_RepairProgress / 100;
            }
            public void NextState()
            {
            }

            public long TotalSize()
            {
                // This figure only grows, so the last value remains after the scan object is
                // released. It counts index entries, not bytes.
                if (m_RepairRes != null && m_RepairRes.GetTotal() > m_Total)
                {
                    m_Total = m_RepairRes.GetTotal();
                }
                return m_Total;
            }

            public long CurrentSize()
            {
                // Also only grows and counts checked entries, for the same reason as TotalSize.
                if (m_RepairRes != null && m_RepairRes.GetCurrent() > m_Current)
                {
                    m_Current = m_RepairRes.GetCurrent();
                }
                return m_Current;
            }

            public void OnUpdate(float elapseSeconds, float realElapseSeconds)
            {
                switch (m_RepairState)
                {
                    case Repair.RepairState.Repair_Res:
                        if (m_RepairRes.IsFinish())
                        {
                            if (m_RepairRes.HasErrorFiles())
                            {
                                // A four-part version string never equals the five-part remote
                                // one, so the resource stage checks again on its next OnEnter.
                                string cacheResVersion = String.Format("{0}.{1}.{2}.{3}", GameProcess.ClientConfig.ClientVersion.Major, GameProcess.ClientConfig.ClientVersion.Minor, GameProcess.ClientConfig.ClientVersion.Client, 0);
                                GameSettingConfig.SetString(ClientConfig.PREF_KEY_CACHE_RES_VERSION, cacheResVersion);
                                // HasErrorFiles must come first, because it clears the previous
                                // list in place; AddErrorFiles then stores the new one.
                                CommonFrameWork.Singleton<GameProcess>.Instance.HasErrorFiles(true);
                                CommonFrameWork.Singleton<GameProcess>.Instance.AddErrorFiles(m_RepairRes.GetErrorFiles());
                                m_RepairRes.Clear();
                                m_RepairRes = null;
                                m_RepairProgress = 98;
                                m_RepairState = RepairState.Repair_Table;
                            }
                            else
                            {     
                                m_RepairRes.Clear();
                                m_RepairRes = null;
                                m_RepairProgress = 98;
                                m_RepairState = Repair.RepairState.Repair_Table;
                            }
                        }
                        else
                        {
                            // Scan progress fills 0 to 98, so a scan at 0.5 shows 49.
                            m_RepairProgress = 98f * m_RepairRes.GetPercent();
                        }

                        break;
                    case Repair.RepairState.Repair_Table:
                        m_RepairState = Repair.RepairState.Repair_Code;
                        // Resets the stored table version to "0".
                        GameSettingConfig.SetString(ClientConfig.PREF_KEY_STCTABLE_VERSION, "0");
                        m_RepairProgress = m_RepairProgress + 1;
                        break;
                    case Repair.RepairState.Repair_Code:
                        m_RepairProgress = m_RepairProgress + 1;
                        m_RepairState = Repair.RepairState.Repair_Finish;
                        break;
                    case Repair.RepairState.Repair_Finish:
                        m_RepairProgress = 100;
                        break;
                    default:
                        break;
                }
            }

            private void GoNextState()
            {
            }
            public int ReStart()
            {
                return 1;
            }
            public int GetErrorType()
            {
                return 0;
            }
            //启动下载
            public bool StartDownload()
            {
                return true;
            }
            public void Stop()
            {
            }
            public void Clear()
            {

            }

            /// <summary>
            /// Runs the bundle check and the archive check side by side on the same folder and
            /// combines their results.
            /// </summary>
            private class RepairResource
            {
                private RepairResTask m_RepairAssetBundleTask;
                private RepairResTask m_RepairCriwareTask;
                Framework.FileSystem.FileSystemManager m_FileSystemManager;


                public void Init(Framework.FileSystem.FileSystemManager fileSystemManager, string localCachePath)
                {
                    m_FileSystemManager = fileSystemManager;
                    String assetbundlePath = Path.Combine(localCachePath, strAssetBundleBasePath).TrimEnd('/');

                    m_RepairAssetBundleTask = new RepairAssetBundleTask();
                    m_RepairAssetBundleTask.Init(m_FileSystemManager, assetbundlePath);

                    m_RepairCriwareTask = new RepairCriWareTask();
                    m_RepairCriwareTask.Init(m_FileSystemManager, assetbundlePath);
                }

                public void Start()
                {
                    m_RepairAssetBundleTask?.Start();
                    m_RepairCriwareTask?.Start();
                }

                public float GetPercent()
                {

                    if (m_RepairAssetBundleTask == null || m_RepairCriwareTask == null)
                    {
                        return 1;
                    }


                    // Weights the bundle check at 0.9 and the archive check at 0.1, so 0.5 and 1.0
                    // give 0.55.
                    return m_RepairAssetBundleTask.GetPercent() * 0.9f + m_RepairCriwareTask.GetPercent() * 0.1f;
                }

                public long GetTotal()
                {
                    if (m_RepairAssetBundleTask == null || m_RepairCriwareTask == null)
                    {
                        return 0;
                    }
                    return m_RepairAssetBundleTask.GetTotal() + m_RepairCriwareTask.GetTotal();
                }

                public long GetCurrent()
                {
                    if (m_RepairAssetBundleTask == null || m_RepairCriwareTask == null)
                    {
                        return 0;
                    }
                    return m_RepairAssetBundleTask.GetCurrent() + m_RepairCriwareTask.GetCurrent();
                }

                public bool IsFinish()
                {
                    // A missing task counts as finished.
                    return (m_RepairAssetBundleTask?.IsFinish() ?? true) && (m_RepairCriwareTask?.IsFinish() ?? true);
                }

                public bool HasErrorFiles()
                {
                    return (m_RepairAssetBundleTask?.HasError() ?? false) || (m_RepairCriwareTask?.HasError() ?? false);
                }


                public List<string> GetErrorFiles()
                {
                    // Returns a new list, with bundle names before archive names.
                    var assetBundleErrorFiles = m_RepairAssetBundleTask?.GetErrorFiles();
                    var criWareErrorFiles = m_RepairCriwareTask?.GetErrorFiles();
                    var result = new List<string>();
                    if (assetBundleErrorFiles != null) {
                     result.AddRange(assetBundleErrorFiles);
                    }
                    if(criWareErrorFiles != null)
                    {
                        result.AddRange(criWareErrorFiles);
                    }
                    return result;
                }

                public void Clear()
                {
                    if(m_RepairAssetBundleTask != null)
                        m_RepairAssetBundleTask.Clear();
                    if(m_RepairCriwareTask != null)
                        m_RepairCriwareTask.Clear();
                }
            }
            /// <summary>
            /// Base class for one background check over an index. Start queues StartCheck with a
            /// new cancellation token, LoadFileSystem opens the index the subclass names, and
            /// CheckFile walks it. m_LockObj is held for the whole walk, so Clear cancels first and
            /// then waits on the lock until the walk sees the token and returns.
            /// </summary>
            private class RepairResTask
            {
                protected IFileSystem m_fileSystem;
                protected string m_filePath;
                protected string m_fileName;
                protected int m_totalFile;
                protected uint m_checkedNum;
                protected bool m_CheckFinish;
                protected bool m_HasErrorFile;
                protected List<string> m_ErrorFiles = new List<string>();
                private FileSystemManager m_FileSystemManager;
                protected readonly object m_LockObj = new object();
                protected CancellationTokenSource cancelTokenSource;

                public void Init( FileSystemManager fileSystemManager, string filePath)
                {
                    m_FileSystemManager = fileSystemManager;
                    m_filePath = filePath;
                }

                public void Start()
                {
                    cancelTokenSource = new CancellationTokenSource();
                    m_ErrorFiles.Clear();
                    ThreadPool.QueueUserWorkItem(StartCheck, cancelTokenSource.Token);
                }

                protected virtual void StartCheck(object o)
                {
                    // A failed load marks the check as finished with an error and skips CheckFile.
                    LoadFileSystem(o);
                    if (m_HasErrorFile)
                    {
                        return;
                    }
                    CheckFile(o);
                }

                protected virtual void LoadFileSystem(object o)
                {
                    // Locks the shared FileSystemManager because the downloaders use it from the
                    // tick thread.
                    if (((CancellationToken)o).IsCancellationRequested) return;
                    lock (m_LockObj)
                    {
                        lock (m_FileSystemManager)
                        {
                            string file = Path.Combine(m_filePath, m_fileName);
                            try
                            {
                                m_fileSystem = m_FileSystemManager.LoadFileSystem(file, FileSystemAccess.ReadWrite);
                            }
                            catch (Exception e)
                            {
                                Logger.Error("RepairResTask.LoadFileSystem path:" + file + " error ! " + e.StackTrace);
                                m_HasErrorFile = true;
                                m_CheckFinish = true;
                            }
                        }
                    }
                }

                protected virtual void CheckFile(object o)
                {
                }

                public long GetTotal()
                {
                    return m_totalFile;
                }

                public long GetCurrent()
                {
                    return m_checkedNum;
                }

                public float GetPercent()
                {

                    // Returns 1 once finished; otherwise checked over total, or 0 while the total
                    // is unknown.
                    if (m_CheckFinish) return 1;
                    if (m_totalFile != 0)
                    {
                        return (float)m_checkedNum / m_totalFile;
                    }
                    else
                    {
                        return 0;
                    }
                }

                public bool IsFinish()
                {
                    // Needs both the counter at the total and the finish flag, so a walk cancelled
                    // partway never reports finished. A failed load leaves both counts at 0 with
                    // the flag set, and reports finished.
                    return (m_checkedNum == m_totalFile) && m_CheckFinish;

                }

                public bool HasError()
                {
                    return m_HasErrorFile;
                }

                public List<string> GetErrorFiles()
                {
                    return m_ErrorFiles;
                }

                public void Clear()
                {
                    // Cancels first so a running walk can exit and release m_LockObj, then
                    // destroys the index under both locks.
                    cancelTokenSource?.Cancel();
                    lock (m_LockObj)
                    {
                        if (m_fileSystem != null)
                        {
                            lock (m_FileSystemManager)
                            {
                                m_FileSystemManager.DestroyFileSystem(m_fileSystem, false);
                            }
                        }
                    }
                    m_filePath = string.Empty;
                    m_HasErrorFile = false;
                    m_CheckFinish = false;
                }
            }

            /// <summary>
            /// Checks every entry of the hash index: the file must exist and its MD5 must equal the
            /// stored hash.
            /// </summary>
            private class RepairAssetBundleTask : RepairResTask
            {
                protected override void LoadFileSystem(object o)
                {
                    System.Security.Cryptography.MD5CryptoServiceProvider md5CryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    md5CryptoServiceProvider.ComputeHash(System.Text.Encoding.UTF8.GetBytes("AssetBundleVersion"));
                    // Derives the name the same way as AssetBundleDownloader, so the scan reads
                    // that downloader's index.
                    m_fileName = Path.GetFileName(Convert.ToBase64String(md5CryptoServiceProvider.Hash) + ".d");
                    base.LoadFileSystem(o);
                }

                protected override void CheckFile(object o)
                {
                    // Each path is the template with {0} replaced by the folder. Missing files are
                    // listed as errors, but a missing .json does not set the failure flag. A file
                    // whose hash differs is listed, flagged and deleted, so it is downloaded
                    // again. Any exception ends the walk as finished with an error.
                    lock (m_LockObj)
                    {
                        try
                        {
                            CancellationToken cancellationToken = (CancellationToken)o;
                            m_CheckFinish = false;
                            m_HasErrorFile = false;
                            Framework.FileSystem.FileInfo[] fileInfos = m_fileSystem.GetAllFileInfos();
                            m_totalFile = fileInfos.Length;
                            m_checkedNum = 0;
                            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                            foreach (var fileInfo in fileInfos)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                    return;

                                m_checkedNum++;
                                var path = String.Format(fileInfo.Name, m_filePath);

                                if (!File.Exists(path))
                                {
                                    Logger.Warn("RepairAssetBundleTask.CheckFile error ! " + path + " doesn't exist!!");
                                    if (!path.EndsWith(".json"))
                                        m_HasErrorFile = true;
                                    if (!this.m_ErrorFiles.Contains(fileInfo.Name))
                                        this.m_ErrorFiles.Add(fileInfo.Name);
                                    continue;
                                }

                                byte[] storedMd5 = m_fileSystem.ReadFile(fileInfo.Name);
                                // The stored bytes decode as ASCII to the hex string written after
                                // the download.
                                string fileMd5 = Encoding.ASCII.GetString(storedMd5);
                                bool isValid = true;
                                using(var stream = File.OpenRead(path))
                                {
                                    var checkMd5 = System.BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                                    if (checkMd5!=fileMd5)
                                    {
                                        this.m_ErrorFiles.Add(fileInfo.Name);
                                        m_HasErrorFile = true;
                                        isValid = false;
                                    }
                                }
                                if (!isValid)
                                {
                                    File.Delete(path);
                                }
                            }
                            m_CheckFinish = true;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(" checkFileError " + e.Message);
                            m_CheckFinish = true;
                            m_HasErrorFile = true;
                        }
                    }

                }
            }

            /// <summary>
            /// Checks unpacked output: each archive's stored entry list is read, and every listed
            /// file must exist. Hashes are not compared here.
            /// </summary>
            private class RepairCriWareTask : RepairResTask
            {

                protected override void LoadFileSystem(object o)
                {
                    System.Security.Cryptography.MD5CryptoServiceProvider md5CryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
                    md5CryptoServiceProvider.ComputeHash(System.Text.Encoding.UTF8.GetBytes("CriWareResourceVersion"));
                    string dbPath = Path.GetFileName(Convert.ToBase64String(md5CryptoServiceProvider.Hash) + ".d");

                    // The archive hash index must exist; without it the check ends at once with an
                    // error. The walk itself reads the unpack-list index.
                    if (!File.Exists(Path.Combine(m_filePath, dbPath)))
                    {

                        Logger.Warn("RepairCriWareTask.LoadFileSystem error ! " + Path.Combine(m_filePath, dbPath) + " doesn't exist!!");
                        m_HasErrorFile = true;
                        m_CheckFinish = true;
                        return;
                    }

                    md5CryptoServiceProvider.ComputeHash(System.Text.Encoding.UTF8.GetBytes("CriWareResourceUnzipVersion"));
                    m_fileName = Path.GetFileName(Convert.ToBase64String(md5CryptoServiceProvider.Hash) + ".d");
                    base.LoadFileSystem(o);
                }

                protected override void CheckFile(object o)
                {
                    CancellationToken cancellationToken = (CancellationToken)o;
                    if (cancellationToken.IsCancellationRequested) return;
                    // Allocates one buffer sized to the largest entry and reuses it for every
                    // list. Empty names, such as the one after a trailing newline, are skipped. A
                    // missing file adds its archive's name to the error list once.
                    lock (m_LockObj)
                    {
                        try
                        {
                            m_checkedNum = 0;
                            m_totalFile = m_fileSystem.GetAllFileInfos().Length;
                            m_CheckFinish = false;
                            m_HasErrorFile = false;
                            int maxLength = 0;
                            foreach (var check in m_fileSystem.GetAllFileInfos())
                            {
                                if (check.Length > maxLength)
                                {
                                    maxLength = check.Length;
                                }
                            }
                            byte[] readBuffer = new byte[maxLength];
                            foreach (var check in m_fileSystem.GetAllFileInfos())
                            {
                                if (cancellationToken.IsCancellationRequested)
                                    return;
                                m_checkedNum++;
                                m_fileSystem.ReadFile(check.Name, readBuffer);
                                string[] fileNames = Encoding.UTF8.GetString(readBuffer, 0, check.Length).Split('\n');
                                foreach (var fileName in fileNames)
                                {
                                    if (cancellationToken.IsCancellationRequested)
                                        return;
                                    if(string.IsNullOrEmpty(fileName))
                                    {
                                        continue;
                                    }
                                    string path = Path.Combine(m_filePath, fileName);
                                    if (!File.Exists(path))
                                    {
                                        Logger.Warn("RepairCriWareTask.CheckFile error ! " + path + " doesn't exist!!" + check.Name);
                                        m_HasErrorFile = true;
                                        if (!m_ErrorFiles.Contains(check.Name))
                                            m_ErrorFiles.Add(check.Name);
                                    }
                                }
                            }
                            m_CheckFinish = true;
                        }
                        catch (Exception e)
                        {
                            m_CheckFinish = true;
                            m_HasErrorFile = true;
                            Logger.Error(" Check Criware File Error; " + e.Message);
                        }
                    }
                }
            }

        }
        #endregion


        #region ---------------- 代码更新 -----------


        public interface IGameCodeUpdater
        {

            void Start();
            ulong GetTotalSize();
            float GetSpeed();

            float GetProgress();

            bool IsFinish();
            UpCodeState CurUpCodeState();
        }

        /// <summary>
        /// Step of a code or client update. ReStart compares with &lt;=, so None and
        /// WaitGetContentSize must stay first.
        /// </summary>
        public enum UpCodeState
        {
            None = 0,
            WaitGetContentSize,//请求contentsize中
            Down,//下载中
            DownError,//下载错误
            Unzip,//解压
            UnzipError,//解压错误
            Stop,//停止
            Finish,//完成
        }




        /// <summary>
        /// Code stage. It compares the stored code version with the remote one, sizes the two code
        /// archives synchronously, then downloads and unpacks them through GameGameCodeUpdater.
        /// When done, it saves the version and the size.
        /// </summary>
        private class GameCodeState : IState
        {

            GameGameCodeUpdater m_GameCodeUpdater;
            string m_LocalCachePath;
            string m_HotUpdatePath;
            long m_CodeSize;
            UpdateState m_State;
            public int ErrorType;
            public int CurrentState
            {
                get
                {
                    return (int)m_State;
                }
            }
            public void OnInit(string localCachePath, string hotUpdatePath)
            {
                m_LocalCachePath = localCachePath;
                m_HotUpdatePath = hotUpdatePath;
                m_State = UpdateState.None;
            }

            public int OnEnter()
            {
                CompareVersion();
                return 0;
            }
            private void CompareVersion()
            {
                // Equal versions finish at once with the stored size, which defaults to 1;
                // otherwise sizing starts.
                string localCodeVersion = GameSettingConfig.GetString(ClientConfig.PREF_KEY_CODE_RES_VERSION, "0");
                string remoteCodeVersion = this.GetRemoteCodeVersion();
                if (string.Equals(localCodeVersion, remoteCodeVersion))
                {
                    m_CodeSize = (long)GameSettingConfig.GetULong(ClientConfig.PREF_KEY_CODE_SIZE, 1);
                    m_State = UpdateState.Finish;
                }
                else
                {
                    if (m_GameCodeUpdater == null)
                    {
                        m_GameCodeUpdater = new GameGameCodeUpdater(this);
                    }
                    StartReqContentSize();
                }
            }

            private void StartReqContentSize()
            {
                // Sizing is synchronous, so the outcome is known on return: both sizes give
                // WaitReadyDownload, and any failure gives DownloadError.
                m_State = UpdateState.WaitGetDownloadSize;
                m_GameCodeUpdater?.StartReqContentSize();
                if (m_GameCodeUpdater.HasGetContentSize())
                {
                    m_State = UpdateState.WaitReadyDownload;
                    return;
                }
                OnError(UpCodeState.DownError);
            }

            private void StartDownLoadCode()
            {
                m_GameCodeUpdater?.Start();
                m_State = UpdateState.DownloadFile;
            }

            public void NextState()
            {
            }

            private string GetRemoteCodeVersion()
            {
                // Five parts, with 0 in the fourth slot and the code number last.
                int major = ClientConfig.ClientVersion.Major;
                int minor = ClientConfig.ClientVersion.Minor;
                int client = ClientConfig.ClientVersion.Client;
                int code = 0;
                int res = ClientConfig.ResVersion.Code;
                return String.Format("{0}.{1}.{2}.{3}.{4}", major, minor, client, code, res);
            }

            public void OnUpdate(float elapseSeconds, float realElapseSeconds)
            {
                // Finish and error are checked before the tick, so a finished or failed updater is
                // not ticked again.
                if (m_GameCodeUpdater != null)
                {
                    if (m_GameCodeUpdater.IsFinish())
                    {
                        OnUpdateFinish();
                        return;
                    }
                    if (m_GameCodeUpdater.IsError())
                    {
                        OnError(m_GameCodeUpdater.CurUpCodeState());
                        return;
                    }

                    m_GameCodeUpdater.Update();
                }
            }

            private void OnError(UpCodeState errorType)
            {
                // Maps updater failures to ErrorCode values; other steps leave ErrorType
                // unchanged.
                if (errorType == UpCodeState.UnzipError)
                {
                    ErrorType = ErrorCode.UnZipError;
                }
                else if (errorType == UpCodeState.DownError)
                {
                    ErrorType = ErrorCode.DownloadError;
                }
            }

            public int GetErrorType()
            {
                return ErrorType;
            }

            public void OnLeave()
            {
                m_GameCodeUpdater?.Release();
                m_GameCodeUpdater = null;
            }

            public float Progress()
            {
                if (m_State == UpdateState.Finish)
                {
                    return 100;
                }
                return m_GameCodeUpdater.GetProgress();
            }

            public float ProgressPercent()
            {
                if (m_State == UpdateState.Finish)
                {
                    return 1;
                }
                return m_GameCodeUpdater.GetProgressPercent();
            }

            public long CurrentSize()
            {

                // Returns 0 in fix mode; otherwise the updater's figure, or the stored size once
                // the updater is gone.
                if (CommonFrameWork.Singleton<GameProcess>.Instance.FixMode()) return 0;
                return m_GameCodeUpdater?.GetCurrent() ?? m_CodeSize;
            }

            public long TotalSize()
            {
                if (CommonFrameWork.Singleton<GameProcess>.Instance.FixMode()) return 0;
                return m_GameCodeUpdater?.GetTotal() ?? m_CodeSize;
            }

            private void OnUpdateFinish()
            {
                // Saving the remote version and size lets the next CompareVersion finish at once
                // with this size.
                string remoteCodeVersion = this.GetRemoteCodeVersion();
                GameSettingConfig.SetString(ClientConfig.PREF_KEY_CODE_RES_VERSION, remoteCodeVersion);
                GameSettingConfig.SetULong(ClientConfig.PREF_KEY_CODE_SIZE, (ulong)m_GameCodeUpdater.GetTotal());
                m_State = UpdateState.Finish;
            }
            public int ReStart()
            {
                ErrorType = 0;
                if (m_State == UpdateState.Finish) return 1;
                m_GameCodeUpdater?.ReStart();
                return 1;
            }
            public void Stop()
            {
                if (m_State == UpdateState.Finish) return;
                m_GameCodeUpdater?.Stop();
            }

            public bool StartDownload()
            {
                // Returns false, unlike the other stages' StartDownload.
                StartDownLoadCode();
                return false;
            }

            public void Clear()
            {

            }

            /// <summary>
            /// Downloads two code archives, then unpacks both; progress counts 80% for download and
            /// 20% for unpacking. A failed download restarts at once unless its handler refuses,
            /// and a refusal ends in DownError.
            /// </summary>
            private class GameGameCodeUpdater : IGameCodeUpdater
            {
                private LuaGameCodeDownloadHandler m_LuaGameDownLoaderHandler;

                private CSharpGameCodeDownloader m_CSharpGameDownLoaderHandler;
                private LuaCodeUnZipHandler m_LuaCodeUnZipHandler;
                private CSharpCodeUnZipHandler m_CSharpCodeUnZipHandler;
                private GameCodeState m_Owner;
                private UpCodeState m_State;
                private ulong luaDownSize, csharpDownSize, luaCodeSize, csharpCodeSize;
                public GameGameCodeUpdater(GameCodeState owner)
                {
                    m_Owner = owner;
                }

                void InitDownload()
                {
                    // Each handler is created only once, and it subscribes to download events in
                    // its Init.
                    if (m_LuaGameDownLoaderHandler == null)
                    {
                        m_LuaGameDownLoaderHandler = new LuaGameCodeDownloadHandler();
                        m_LuaGameDownLoaderHandler.Init(m_Owner.m_LocalCachePath, m_Owner.m_HotUpdatePath);
                    }

                    if (m_CSharpGameDownLoaderHandler == null)
                    {
                        m_CSharpGameDownLoaderHandler = new CSharpGameCodeDownloader();
                        m_CSharpGameDownLoaderHandler.Init(m_Owner.m_LocalCachePath, m_Owner.m_HotUpdatePath);
                    }
                }

                bool m_HasGetContentSize = false;

                public void StartReqContentSize()
                {
                    // Both size requests must succeed; one failure releases both handlers and sets
                    // DownError.
                    m_HasGetContentSize = false;
                    InitDownload();
                    this.m_State = UpCodeState.WaitGetContentSize;
                    var result1 = m_LuaGameDownLoaderHandler.RequestContentSize();
                    var result2 = m_CSharpGameDownLoaderHandler.RequestContentSize();
                    if (result1 && result2)
                    {
                        m_HasGetContentSize = true;
                    }
                    else
                    {
                        OnDownLoadFailed();
                    }
                }


                public void Start()
                {
                    StartDownLoadCodeRes();
                }

                private void StartDownLoadCodeRes()
                {
                    InitDownload();
                    m_LuaGameDownLoaderHandler.Start();
                    m_CSharpGameDownLoaderHandler.Start();
                    m_State = UpCodeState.Down;

                }
                //OnUpdate;
                public void Update()
                {
                    // While downloading, it finishes once both handlers have succeeded, or else
                    // ticks them and restarts failed ones. While unpacking, a null handler counts
                    // as finished.
                    if (m_State == UpCodeState.Down)
                    {
                        if (m_LuaGameDownLoaderHandler.IsFinish() && m_CSharpGameDownLoaderHandler.IsFinish())
                        {
                            OnDownLoadFinish();
                            return;
                        }

                        m_LuaGameDownLoaderHandler.Update();
                        m_CSharpGameDownLoaderHandler.Update();
                        if (m_LuaGameDownLoaderHandler.IsFailed())
                        {
                            var result = m_LuaGameDownLoaderHandler.ReStart();
                            if (!result)
                            {
                                OnDownLoadFailed();
                            }
                        }

                        if (m_CSharpGameDownLoaderHandler.IsFailed())
                        {
                            var result = m_CSharpGameDownLoaderHandler.ReStart();
                            if (!result)
                            {
                                OnDownLoadFailed();
                                return;
                            }

                        }
                    }
                    else if (m_State == UpCodeState.Unzip)
                    {
                        if ((m_LuaCodeUnZipHandler == null || m_LuaCodeUnZipHandler.IsFinish()) && (m_CSharpCodeUnZipHandler == null || m_CSharpCodeUnZipHandler.IsFinish()))
                        {
                            OnUnZipFinish();
                            return;
                        }

                        if ((m_LuaCodeUnZipHandler != null && m_LuaCodeUnZipHandler.IsError()) || (m_CSharpCodeUnZipHandler != null && m_CSharpCodeUnZipHandler.IsError()))
                        {
                            OnUnZipError();
                            return;
                        }

                        if (m_LuaCodeUnZipHandler != null) m_LuaCodeUnZipHandler.Update();
                        if (m_CSharpCodeUnZipHandler != null) m_CSharpCodeUnZipHandler.Update();
                    }
                }

                private void OnDownLoadFailed()
                {
                    if (m_LuaGameDownLoaderHandler != null)
                    {
                        m_LuaGameDownLoaderHandler.Release();
                        m_LuaGameDownLoaderHandler = null;
                    }

                    if (m_CSharpGameDownLoaderHandler != null)
                    {
                        m_CSharpGameDownLoaderHandler.Release();
                        m_CSharpGameDownLoaderHandler = null;
                    }
                    m_State = UpCodeState.DownError;
                }

                private void OnDownLoadFinish()
                {
                    // The handlers are released, which unsubscribes them, but kept, so their sizes
                    // can still be read; unpacking starts right after.
                    if (m_LuaGameDownLoaderHandler != null)
                    {
                        m_LuaGameDownLoaderHandler.Release();
                    }
                    if (m_CSharpGameDownLoaderHandler != null)
                    {
                        m_CSharpGameDownLoaderHandler.Release();
                    }
                    StartUnzip();
                }

                void StartUnzip()
                {
                    m_LuaCodeUnZipHandler = new LuaCodeUnZipHandler();
                    m_LuaCodeUnZipHandler.Init(m_Owner.m_LocalCachePath);
                    m_LuaCodeUnZipHandler.Start();
                    m_CSharpCodeUnZipHandler = new CSharpCodeUnZipHandler();
                    m_CSharpCodeUnZipHandler.Init(m_Owner.m_LocalCachePath);
                    m_CSharpCodeUnZipHandler.Start();
                    m_State = UpCodeState.Unzip;
                }

                private void OnUnZipFinish()
                {
                    m_State = UpCodeState.Finish;
                }

                private void OnUnZipError()
                {

                    if (m_CSharpCodeUnZipHandler != null)
                    {
                        m_CSharpCodeUnZipHandler.Release();
                        m_CSharpCodeUnZipHandler = null;
                    }
                    if (m_LuaCodeUnZipHandler != null)
                    {
                        m_LuaCodeUnZipHandler.Release();
                        m_LuaCodeUnZipHandler = null;
                    }
                    m_State = UpCodeState.UnzipError;
                }
                public bool HasGetContentSize()
                {
                    return m_HasGetContentSize;
                }

                //IsFinish
                public bool IsFinish()
                {
                    return m_State == UpCodeState.Finish;
                }

                public bool IsDownLoading()
                {
                    if (this.m_LuaGameDownLoaderHandler == null || this.m_LuaGameDownLoaderHandler.IsDownloading())
                    {
                        return m_CSharpGameDownLoaderHandler == null || m_CSharpGameDownLoaderHandler.IsDownloading();
                    }
                    return false;
                }

                //IsError
                public bool IsError()
                {
                    if (m_State == UpCodeState.DownError || m_State == UpCodeState.UnzipError)
                    {
                        return true;
                    }
                    return false;
                }

                //CurUpCodeState
                public UpCodeState CurUpCodeState()
                {
                    return m_State;
                }

                //GetCurrent
                public long GetCurrent()
                {
                    // During the download this is the sum of bytes received; afterwards it is the
                    // sizes that GetTotal cached.
                    if (m_State == UpCodeState.Down)
                    {
                        luaDownSize = m_LuaGameDownLoaderHandler != null ? m_LuaGameDownLoaderHandler.GetDownLoadSize() : 0;
                        csharpDownSize = m_CSharpGameDownLoaderHandler != null ? m_CSharpGameDownLoaderHandler.GetDownLoadSize() : 0;
                        long result = (long)(luaDownSize + csharpDownSize);
                        return result;
                    }
                    return (long)(luaCodeSize + csharpCodeSize);
                }

                //GetTotal
                public long GetTotal()
                {
                    // Nonzero only once both handlers know their size. The figures are cached so
                    // they remain after downloading ends.
                    if (m_State == UpCodeState.Down)
                    {
                        if (m_LuaGameDownLoaderHandler.HasGetDownSize() && m_CSharpGameDownLoaderHandler.HasGetDownSize())
                        {
                            luaCodeSize = m_LuaGameDownLoaderHandler != null ? m_LuaGameDownLoaderHandler.GetTotalSize() : 0;
                            csharpCodeSize = m_CSharpGameDownLoaderHandler != null ? m_CSharpGameDownLoaderHandler.GetTotalSize() : 0;
                            long result = (long)(luaCodeSize + csharpCodeSize);
                            return result;
                        }
                        return 0;
                    }
                    return (long)(luaCodeSize + csharpCodeSize);
                }
                //GetProgressPercent
                public float GetProgressPercent()
                {
                    // Download fills 0 to 0.8 and unpacking fills 0.8 to 1. With 100 of 200 bytes
                    // received it gives 0.4; while unpacking, 75 of 150 bytes gives 0.8 + 0.1 =
                    // 0.9.
                    if (m_State == UpCodeState.Down)
                    {
                        if (!m_LuaGameDownLoaderHandler.HasGetDownSize() || !m_CSharpGameDownLoaderHandler.HasGetDownSize())
                        {
                            return 0;
                        }
                        ulong luaTotalSize = m_LuaGameDownLoaderHandler != null ? m_LuaGameDownLoaderHandler.GetTotalSize() : 0;
                        ulong luaDownSize = m_LuaGameDownLoaderHandler != null ? m_LuaGameDownLoaderHandler.GetDownLoadSize() : 0;
                        ulong csharpTotalSize = m_CSharpGameDownLoaderHandler != null ? m_CSharpGameDownLoaderHandler.GetTotalSize() : 0;
                        ulong csharpDownSize = m_CSharpGameDownLoaderHandler != null ? m_CSharpGameDownLoaderHandler.GetDownLoadSize() : 0;

                        if (luaTotalSize + csharpTotalSize == 0)
                        {
                            return 0;
                        }

                        return (float)(csharpDownSize + luaDownSize) * 0.8f / (luaTotalSize + csharpTotalSize);
                    }
                    else if (m_State == UpCodeState.Unzip)
                    {
                        ulong luaFileSize = m_LuaCodeUnZipHandler != null ? m_LuaCodeUnZipHandler.GetFileSize() : 0;
                        ulong csharpFileSize = m_CSharpCodeUnZipHandler != null ? m_CSharpCodeUnZipHandler.GetFileSize() : 0;
                        ulong luaUnzipSize = m_LuaCodeUnZipHandler != null ? m_LuaCodeUnZipHandler.GetUnzipSize() : 0;
                        ulong cshaupUnzipSize = m_CSharpCodeUnZipHandler != null ? m_CSharpCodeUnZipHandler.GetUnzipSize() : 0;

                        if (luaFileSize + csharpFileSize == 0)
                        {
                            return 0.8f;
                        }
                        return 0.8f + (float)(luaUnzipSize + cshaupUnzipSize) * 0.2f / (luaFileSize + csharpFileSize);
                    }
                    else
                    {
                        return 1;
                    }
                }

                //GetProgress
                public float GetProgress()
                {
                    // Uses the same split on a 0 to 100 scale.
                    if (m_State == UpCodeState.Down)
                    {
                        if (!m_LuaGameDownLoaderHandler.HasGetDownSize() || !m_CSharpGameDownLoaderHandler.HasGetDownSize())
                        {
                            return 0;
                        }
                        ulong luaTotalSize = m_LuaGameDownLoaderHandler != null ? m_LuaGameDownLoaderHandler.GetTotalSize() : 0;
                        ulong luaDownSize = m_LuaGameDownLoaderHandler != null ? m_LuaGameDownLoaderHandler.GetDownLoadSize() : 0;
                        ulong csharpTotalSize = m_CSharpGameDownLoaderHandler != null ? m_CSharpGameDownLoaderHandler.GetTotalSize() : 0;
                        ulong csharpDownSize = m_CSharpGameDownLoaderHandler != null ? m_CSharpGameDownLoaderHandler.GetDownLoadSize() : 0;
                        return (float)(csharpDownSize + luaDownSize) / (luaTotalSize + csharpTotalSize) * 80f;
                    }
                    else if (m_State == UpCodeState.Unzip)
                    {
                        ulong luaFileSize = m_LuaCodeUnZipHandler != null ? m_LuaCodeUnZipHandler.GetFileSize() : 0;
                        ulong csharpFileSize = m_CSharpCodeUnZipHandler != null ? m_CSharpCodeUnZipHandler.GetFileSize() : 0;
                        ulong luaUnzipSize = m_LuaCodeUnZipHandler != null ? m_LuaCodeUnZipHandler.GetUnzipSize() : 0;
                        ulong cshaupUnzipSize = m_CSharpCodeUnZipHandler != null ? m_CSharpCodeUnZipHandler.GetUnzipSize() : 0;
                        return (float)(luaUnzipSize + cshaupUnzipSize) * 20f / (luaFileSize + csharpFileSize) + 80f;
                    }
                    else
                    {
                        return 100f;
                    }
                }

                //GetTotalSize
                public ulong GetTotalSize()
                {
                    ulong totalSize = 0;
                    if (m_State == UpCodeState.Down)
                    {
                        totalSize = m_LuaGameDownLoaderHandler != null ? m_LuaGameDownLoaderHandler.GetTotalSize() : 0;
                        totalSize += m_CSharpGameDownLoaderHandler != null ? m_CSharpGameDownLoaderHandler.GetTotalSize() : 0;
                    }
                    else if (m_State == UpCodeState.Unzip)
                    {
                        totalSize = m_LuaCodeUnZipHandler != null ? m_LuaCodeUnZipHandler.GetFileSize() : 0;
                        totalSize += m_CSharpCodeUnZipHandler != null ? m_CSharpCodeUnZipHandler.GetFileSize() : 0;
                    }
                    return totalSize;
                }
                //GetSpeed
                public float GetSpeed()
                {
                    return CommonFrameWork.Singleton<DownloadManager>.Instance.CurrentSpeed;
                }

                public void Stop()
                {
                    if (m_State == UpCodeState.Finish)
                        return;
                    if (m_LuaGameDownLoaderHandler != null)
                    {
                        m_LuaGameDownLoaderHandler.Stop();
                        m_LuaGameDownLoaderHandler = null;
                    }

                    if (m_CSharpGameDownLoaderHandler != null)
                    {
                        m_CSharpGameDownLoaderHandler.Stop();
                        m_CSharpGameDownLoaderHandler = null;
                    }

                    if (m_LuaCodeUnZipHandler != null)
                    {
                        m_LuaCodeUnZipHandler.Stop();
                        m_LuaCodeUnZipHandler = null;
                    }

                    if (m_CSharpCodeUnZipHandler != null)
                    {
                        m_CSharpCodeUnZipHandler.Stop();
                        m_CSharpCodeUnZipHandler = null;
                    }
                }

                public int ReStart()
                {
                    // Before the download starts it requests sizes again; later it downloads both
                    // archives again from scratch.
                    if (m_State == UpCodeState.Finish) return 1;
                    if (m_State <= UpCodeState.WaitGetContentSize)
                    {
                        m_State = UpCodeState.None;
                        StartReqContentSize();
                    }
                    else
                    {
                        m_State = UpCodeState.None;
                        Start();
                    }

                    return 1;
                }
                public void Release()
                {
                    if (m_LuaGameDownLoaderHandler != null)
                    {
                        m_LuaGameDownLoaderHandler.Release();
                        m_LuaGameDownLoaderHandler = null;
                    }

                    if (m_CSharpGameDownLoaderHandler != null)
                    {
                        m_CSharpGameDownLoaderHandler.Release();
                        m_CSharpGameDownLoaderHandler = null;
                    }

                    if (m_CSharpCodeUnZipHandler != null)
                    {
                        m_CSharpCodeUnZipHandler.Release();
                        m_CSharpCodeUnZipHandler = null;
                    }

                    if (m_LuaCodeUnZipHandler != null)
                    {
                        m_LuaCodeUnZipHandler.Release();
                        m_LuaCodeUnZipHandler = null;
                    }
                    m_State = UpCodeState.None;
                    m_HasGetContentSize = false;
                }
            }


            /// <summary>
            /// Unpacks Codes.zip. A missing archive leaves the size at 0, and Start then reports
            /// success instead of an error. Because the downloader also treats a 404 as success,
            /// the stage passes when the server has no C# archive.
            /// </summary>
            private class CSharpCodeUnZipHandler : GameUnZipBaseHandler
            {
                public override void Init(string localCachePath)
                {
                    m_UnzipFileName = "Codes";
                    base.Init(localCachePath);
                }
                public override void Start()
                {
                    if (m_FileSize == 0)
                    {
                        m_State = CodeUnZipState.Success;
                        return;
                    }
                    base.Start();
                }
            }

            /// <summary>
            /// The archive name is the MD5 hash string of a fixed label, the same as the Lua
            /// downloader's file name without ".zip".
            /// </summary>
            private class LuaCodeUnZipHandler : GameUnZipBaseHandler
            {
                public override void Init(string localCachePath)
                {
                    m_UnzipFileName = MD5Utils.GetMD5HashCode("LuaScripts");
                    base.Init(localCachePath);
                }
            }

            private class LuaGameCodeDownloadHandler : GameDownloadBaseHandler
            {
                public override void Init(string localCachePath, string hotUpdatePath)
                {
                    m_fileName = MD5Utils.GetMD5HashCode("LuaScripts") + ".zip";
                    base.Init(localCachePath, hotUpdatePath);
                }

                int downloadTask = -1;
            }

            /// <summary>
            /// Downloads Codes.zip. Success sets a flag that records whether content actually
            /// arrived, which a 404 treated as success does not set.
            /// </summary>
            private class CSharpGameCodeDownloader : GameDownloadBaseHandler
            {
                private bool m_downloadConent;

                public override void Init(string localCachePath, string hotUpdatePath)
                {
                    m_fileName = "Codes.zip";
                    m_downloadConent = false;
                    base.Init(localCachePath, hotUpdatePath);
                }

                protected override void OnDownLoadFileFailure(object sender, DownloadFailureEventArgs e)
                {
                    if (m_DownloadTask != e.SerialId)
                        return;
                    // A 404 in the error message counts as success. Any other failure ends this
                    // attempt, and GameGameCodeUpdater then restarts it unless the disk has no
                    // free space.
                    if (e.ErrorMessage.Contains("404"))
                    {
                        m_State = DownLoadState.Success;
                        return;
                    }
                    m_State = DownLoadState.Failed;
                    if (DiskSpaceUtils.GetFreeSpace(Path.GetPathRoot(m_TargetPath)) == 0)
                    {
                        m_CanRestart = false;
                    }
                }

                protected override void OnDownLoadFileSuccess(object sender, DownloadSuccessEventArgs e)
                {
                    if (m_DownloadTask != e.SerialId)
                        return;
                    base.OnDownLoadFileSuccess(sender, e);
                    m_downloadConent = true;
                }

                public bool IsDownloadedContent()
                {
                    return m_downloadConent;
                }
            }

        }

        /// <summary>
        /// Client stage, index 0 in m_States. It compares the stored client version with the one
        /// passed to Init, sizes the client archive synchronously, then downloads and unpacks it
        /// into the client folder.
        /// </summary>
        private class GameClientState : IState
        {

            GmaeClientUpdater m_GameClientUpdater;
            string m_RemoteClientVersion;
            string m_ClientUrl;
            string m_ClientPath;
            long m_ClientSize;
            UpdateState m_State;
            public int ErrorType;

            public int CurrentState
            {
                get
                {
                    switch (m_State)
                    {
                        case UpdateState.Finish:
                            return (int)UpdateState.Finish;
                        default:
                            return (int)m_State;
                    }

                }
            }
            public void OnInit(string localCachePath, string hotUpdatePath)
            {
                // Ignores its arguments; InitClient supplies the client paths and URL.
                m_State = UpdateState.None;
            }
            public void InitClient(string clientPath, string clientVersion, string clientUrl)
            {
                m_ClientPath = clientPath;
                m_RemoteClientVersion = clientVersion;
                m_ClientUrl = clientUrl;
            }

            public int OnEnter()
            {
                CompareVersion();

                return 0;
            }
            private void CompareVersion()
            {
                // Equal versions finish at once with the stored size; otherwise the archive is
                // sized.
                string localClientVersion = GameSettingConfig.GetString(ClientConfig.PREF_KEY_CLIENT_VERSION, "0");
                if (string.Equals(m_RemoteClientVersion, localClientVersion))
                {
                    m_ClientSize = (long)GameSettingConfig.GetULong(ClientConfig.PREF_KEY_CLIENT_SIZE, 0);
                    m_State = UpdateState.Finish;
                }
                else
                {
                    StartReqConentSize();
                }
            }
            private void StartReqConentSize()
            {
                // The updater is created once per run. Sizing is synchronous, so the outcome is
                // known on return.
                if (m_GameClientUpdater == null)
                {
                    m_GameClientUpdater = new GmaeClientUpdater(this);
                    m_GameClientUpdater.InitClient(m_ClientPath, m_ClientUrl, m_RemoteClientVersion);
                }
                m_State = UpdateState.WaitGetDownloadSize;
                m_GameClientUpdater.StartReqContentSize();
                if (m_GameClientUpdater.HasGetContentSize())
                {
                    m_State = UpdateState.WaitReadyDownload;
                    return;
                }
                OnError(UpCodeState.DownError);
            }
            private void StartDownLoadClient()
            {
                if (m_GameClientUpdater == null)
                {
                    m_GameClientUpdater = new GmaeClientUpdater(this);
                    m_GameClientUpdater.InitClient(m_ClientPath, m_ClientUrl, m_RemoteClientVersion);
                }
                m_State = UpdateState.DownloadFile;
                m_GameClientUpdater.Start();
            }
            public void OnUpdate(float elapseSeconds, float realElapseSeconds)
            {
                if (m_GameClientUpdater != null)
                {
                    if (m_GameClientUpdater.IsFinish())
                    {
                        OnUpdateFinish();
                        return;
                    }
                    if (m_GameClientUpdater.IsError())
                    {
                        OnError(m_GameClientUpdater.CurUpCodeState());
                        return;
                    }
                    m_GameClientUpdater.Update();
                }
            }

            public void OnLeave()
            {
                m_GameClientUpdater?.Release();
                m_GameClientUpdater = null;
            }

            public float Progress()
            {
                return m_GameClientUpdater.GetProgress();
            }

            public float ProgressPercent()
            {
                return m_GameClientUpdater.GetProgressPercent();
            }

            public long CurrentSize()
            {

                // Returns 0 in fix mode; otherwise the updater's figure, or the stored size once
                // the updater has been released.
                if (CommonFrameWork.Singleton<GameProcess>.Instance.FixMode()) return 0;

                return m_GameClientUpdater?.GetCurrent() ?? m_ClientSize;
            }

            public long TotalSize()
            {
                if (CommonFrameWork.Singleton<GameProcess>.Instance.FixMode()) return 0;
                return m_GameClientUpdater?.GetTotal() ?? m_ClientSize;
            }

            public void NextState()
            {
            }

            private void OnError(UpCodeState errorType)
            {
                if (errorType == UpCodeState.UnzipError)
                {
                    ErrorType = ErrorCode.UnZipError;
                }
                else if (errorType == UpCodeState.DownError)
                {
                    ErrorType = ErrorCode.DownloadError;
                }
            }
            public int GetErrorType()
            {
                return ErrorType;
            }
            private void OnUpdateFinish()
            {
                GameSettingConfig.SetString(ClientConfig.PREF_KEY_CLIENT_VERSION, m_RemoteClientVersion);
                // The size is kept in m_ClientSize too, which the sizes fall back to once the
                // updater below is released.
                m_ClientSize = m_GameClientUpdater.GetTotal();
                GameSettingConfig.SetULong(ClientConfig.PREF_KEY_CLIENT_SIZE, (ulong)m_ClientSize);
                m_State = UpdateState.Finish;
                m_GameClientUpdater.Release();
                m_GameClientUpdater = null;
            }

            public int ReStart()
            {
                // Before the download starts it requests the size again; later it lets the updater
                // restart its current phase.
                ErrorType = 0;
                if (m_State == UpdateState.Finish)
                {
                    return 1;
                }
                if (m_State <= UpdateState.WaitGetDownloadSize)
                {
                    StartReqConentSize();
                }
                else
                {
                    m_GameClientUpdater?.Restart();
                }
                return 1;
            }

            public void Stop()
            {
                if (m_State == UpdateState.Finish)
                    return;
                m_GameClientUpdater?.Stop();
            }

            public bool StartDownload()
            {
                StartDownLoadClient();
                return true;
            }

            public void Clear()
            {
                // A second Init starts from scratch, without the last run's error.
                ErrorType = 0;
            }
        }

        /// <summary>
        /// Download-then-unpack runner for the client archive. GetTotal caches the size while
        /// downloading, and that cached size is what Finish reports.
        /// </summary>
        private class GmaeClientUpdater : IGameCodeUpdater
        {
            private ClientDownloadHandler m_ClientDownLoadHandler;
            private ClientUnZipHandler m_ClientUnZipHandler;
            private UpCodeState m_State;
            private ulong clientDownSize;
            private ulong clientSize;

            private string m_RemoteClientVersion;
            private string m_ClientUrl;

            private string m_ClientPath;
            private bool m_HasGetContentSize = false;
            public GmaeClientUpdater(GameClientState owner)
            {
            }

            public void InitClient(string clientPath, string clientUrl, string clientVersion)
            {
                // The URL is the client URL followed by the version, so the archive is fetched
                // from a folder named after the version.
                m_ClientPath = clientPath;
                m_ClientUrl = clientUrl;
                m_RemoteClientVersion = clientVersion;
                m_ClientDownLoadHandler = new ClientDownloadHandler();
                m_ClientDownLoadHandler.Init(m_ClientPath, m_ClientUrl + m_RemoteClientVersion);
            }
            //GetContentSize
            public void StartReqContentSize()
            {
                // Sizing is synchronous, and the flag reflects the result on return.
                m_HasGetContentSize = false;
                m_ClientDownLoadHandler?.RequestContentSize();
                if (m_ClientDownLoadHandler.HasGetDownSize())
                {
                    m_HasGetContentSize = true;
                }
            }

            public void Start()
            {
                StartDownLoadCodeRes();
            }

            private void StartDownLoadCodeRes()
            {
                if (m_ClientDownLoadHandler == null)
                {
                    m_ClientDownLoadHandler.Init(m_ClientPath, m_ClientUrl + m_RemoteClientVersion);
                }

                m_State = UpCodeState.Down;
                m_ClientDownLoadHandler.Start();
            }
            //OnUpdate;
            public void Update()
            {
                // While downloading, a failed handler is restarted, and a refused restart becomes
                // DownError. Once the download finishes, unpacking starts in the client folder.
                if (m_State == UpCodeState.Down)
                {
                    if (m_ClientDownLoadHandler.IsFinish())
                    {
                        OnDownLoadFinish();
                        return;
                    }

                    if (m_ClientDownLoadHandler.IsFailed())
                    {
                        var result = m_ClientDownLoadHandler.ReStart();
                        if (result == false)
                        {
                            OnDownLoadFailed();
                            return;
                        }
                    }
                    else
                    {
                        m_ClientDownLoadHandler.Update();
                    }
                }
                else if (m_State == UpCodeState.Unzip)
                {
                    if (m_ClientUnZipHandler.IsFinish())
                    {
                        OnUnZipFinish();
                        return;
                    }

                    if (m_ClientUnZipHandler.IsError())
                    {
                        OnUnZipError();
                        return;
                    }

                    if (m_ClientUnZipHandler != null) m_ClientUnZipHandler.Update();
                }
            }
            public bool HasGetContentSize()
            {
                return m_HasGetContentSize;
            }

            private void OnDownLoadFailed()
            {
                m_State = UpCodeState.DownError;
            }

            private void OnDownLoadFinish()
            {
                StartUnzip();
            }

            void StartUnzip()
            {
                m_ClientUnZipHandler = new ClientUnZipHandler();
                m_ClientUnZipHandler.Init(m_ClientPath);
                m_ClientUnZipHandler.Start();
                m_State = UpCodeState.Unzip;
            }

            private void OnUnZipFinish()
            {
                m_State = UpCodeState.Finish;
            }

            private void OnUnZipError()
            {
                m_State = UpCodeState.UnzipError;
                if (m_ClientUnZipHandler != null)
                {
                    m_ClientUnZipHandler.Release();
                }
            }

            //IsFinish
            public bool IsFinish()
            {
                return m_State == UpCodeState.Finish;
            }

            //IsError
            public bool IsError()
            {
                if (m_State == UpCodeState.DownError || m_State == UpCodeState.UnzipError)
                {
                    return true;
                }
                return false;
            }

            public bool IsDownLoading()
            {
                if (m_ClientDownLoadHandler == null || m_ClientDownLoadHandler.IsDownloading())
                {
                    return true;
                }
                return false;
            }
            //CurUpCodeState
            public UpCodeState CurUpCodeState()
            {
                return m_State;
            }

            //GetCurrent
            public long GetCurrent()
            {
                // After Finish, both current and total return the size GetTotal cached while
                // downloading; GameClientState.OnUpdateFinish reads it at that point.
                if (m_State == UpCodeState.Finish)
                {
                    return (long)clientSize;
                }
                else
                {

                    clientDownSize = m_ClientDownLoadHandler != null ? m_ClientDownLoadHandler.GetDownLoadSize() : 0;
                    return (long)clientDownSize;
                }
            }

            //GetTotal
            public long GetTotal()
            {
                if (m_State == UpCodeState.Finish)
                {
                    return (long)clientSize;
                }
                else
                {
                    if (m_ClientDownLoadHandler.HasGetDownSize())
                    {
                        clientSize = m_ClientDownLoadHandler != null ? m_ClientDownLoadHandler.GetTotalSize() : 0;
                        return (long)clientSize;
                    }
                    return 0;
                }
            }

            public float GetProgressPercent()
            {
                // Download fills 0 to 0.8 and unpacking fills 0.8 to 1; while unpacking, 0 bytes
                // done reports 0.8.
                if (m_State == UpCodeState.Down)
                {
                    if (!m_ClientDownLoadHandler.HasGetDownSize())
                    {
                        return 0;
                    }
                    ulong totalSize = m_ClientDownLoadHandler != null ? m_ClientDownLoadHandler.GetTotalSize() : 0;
                    ulong downSize = m_ClientDownLoadHandler != null ? m_ClientDownLoadHandler.GetDownLoadSize() : 0;

                    if (totalSize == 0)
                    {
                        return 0;
                    }

                    return downSize / (float)totalSize * 0.8f;
                }
                else if (m_State == UpCodeState.Unzip)
                {
                    ulong fileSize = m_ClientUnZipHandler != null ? m_ClientUnZipHandler.GetFileSize() : 0;
                    ulong unzipSize = m_ClientUnZipHandler != null ? m_ClientUnZipHandler.GetUnzipSize() : 0;
                    if (unzipSize == 0)
                    {
                        return 0.8f;
                    }
                    return unzipSize * 0.2f / (float)fileSize + 0.8f;
                }
                else
                {
                    return 1;
                }
            }

            //GetProgress
            public float GetProgress()
            {
                if (m_State == UpCodeState.Down)
                {
                    if (!m_ClientDownLoadHandler.HasGetDownSize())
                    {
                        return 0;
                    }
                    ulong totalSize = m_ClientDownLoadHandler != null ? m_ClientDownLoadHandler.GetTotalSize() : 0;
                    ulong downSize = m_ClientDownLoadHandler != null ? m_ClientDownLoadHandler.GetDownLoadSize() : 0;
                    return downSize / (float)totalSize * 80f;
                }
                else if (m_State == UpCodeState.Unzip)
                {
                    ulong fileSize = m_ClientUnZipHandler != null ? m_ClientUnZipHandler.GetFileSize() : 0;
                    ulong unzipSize = m_ClientUnZipHandler != null ? m_ClientUnZipHandler.GetUnzipSize() : 0;
                    if (fileSize == 0)
                    {
                        return 80f;
                    }
                    return unzipSize * 20f / (float)fileSize + 80f;
                }
                else
                {
                    return 100f;
                }
            }

            //GetTotalSize
            public ulong GetTotalSize()
            {
                ulong totalSize = 0;
                if (m_State == UpCodeState.Down)
                {
                    totalSize = m_ClientDownLoadHandler != null ? m_ClientDownLoadHandler.GetTotalSize() : 0;
                }
                else if (m_State == UpCodeState.Unzip)
                {
                    totalSize = m_ClientUnZipHandler != null ? m_ClientUnZipHandler.GetFileSize() : 0;
                }
                return totalSize;
            }
            //GetSpeed
            public float GetSpeed()
            {
                return CommonFrameWork.Singleton<Framework.Download.DownloadManager>.Instance.CurrentSpeed;
            }

            public void ResetState()
            {

            }

            //Restart
            public void Restart()
            {

                // After an error it sizes the archive again and, if that works, downloads it again
                // from scratch. Otherwise it restarts whichever phase is running.
                if (IsError())
                {
                    m_State = UpCodeState.None;
                    StartReqContentSize();
                    if (m_HasGetContentSize)
                        StartDownLoadCodeRes();
                }
                else
                {
                    if (m_State == UpCodeState.Down)
                    {
                        m_ClientDownLoadHandler?.ReStart();
                    }
                    else if (m_State == UpCodeState.Unzip)
                    {
                        m_ClientUnZipHandler?.ReStart();
                    }
                }
            }

            //Stop
            public void Stop()
            {
                if (m_State == UpCodeState.Finish)
                    return;
                m_ClientDownLoadHandler?.Stop();
                m_ClientUnZipHandler?.Stop();
            }

            //Release
            public void Release()
            {
                if (m_ClientDownLoadHandler != null)
                {
                    m_ClientDownLoadHandler.Release();
                    m_ClientDownLoadHandler = null;
                }

                if (m_ClientUnZipHandler != null)
                {
                    m_ClientUnZipHandler.Release();
                    m_ClientUnZipHandler = null;
                }
                m_State = UpCodeState.None;
            }
        }


        /// <summary>
        /// Downloads the client archive into the client folder. With URL prefix P and version
        /// 1.2.3, the request goes to P1.2.3/&lt;archive&gt;.zip. A trailing backslash is trimmed
        /// from the folder, and any older archive there is deleted first.
        /// </summary>
        private class ClientDownloadHandler : GameDownloadBaseHandler
        {
            public override void Init(string clientPath, string hotUpdatePath)
            {
                var archiveName = m_fileName = "DRADEDEX_Exilium_Origin";
                m_fileName = archiveName + ".zip";

                m_DownUrl = hotUpdatePath + "/" + m_fileName;
                var path = clientPath.TrimEnd('\\');
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }


                m_TargetPath = Path.Combine(path, m_fileName);
                if (File.Exists(m_TargetPath))
                {
                    File.Delete(m_TargetPath);
                }
                m_State = DownLoadState.None;
                AddDownLoadListener();
            }
        }

        /// <summary>
        /// Unpacks the client archive inside the client folder itself rather than the code folder.
        /// A missing archive sets Error.
        /// </summary>
        private class ClientUnZipHandler : GameUnZipBaseHandler
        {
            public override void Init(string localCachePath)
            {
                m_UnzipFileName = "DRADEDEX_Exilium_Origin";
                m_TargetPath = localCachePath.TrimEnd('\\');
                m_FilePath = Path.Combine(m_TargetPath, m_UnzipFileName + ZIP);
                if (!File.Exists(m_FilePath))
                {
                    m_FileSize = 0;
                    m_Percent = 100f;
                    m_State = CodeUnZipState.Error;
                    return;
                }
                CalculateFileSize();
                m_State = CodeUnZipState.None;
            }
        }


        /// <summary>
        /// Wraps one UnZipTaskAsync. By default the archive and its output live in
        /// ClientRes_Windows/&lt;major.minor.client&gt; under the cache. A missing archive sets
        /// Error with size 0 in Init. Update polls the task and deletes the archive on success.
        /// </summary>
        private class GameUnZipBaseHandler
        {
            public enum CodeUnZipState
            {
                Success = 0,
                Error = 1,
                Running = 2,
                None = 3,
            };

            protected const string ZIP = ".zip";
            protected string m_UnzipFileName;
            protected string m_FilePath;
            protected string m_TargetPath;
            protected UnZipTaskAsync m_UnZipTaskAsync;
            protected CodeUnZipState m_State;
            protected long m_FileSize;
            protected float m_Percent;
            protected int m_maxRestrtTimes = 1;
            protected int m_RestartTimes = 0;

            public virtual void Init(string localCachePath)
            {
                m_TargetPath = Path.Combine(localCachePath, strCodeBasePath, ClientConfig.ClientVersion.Major + "." + ClientConfig.ClientVersion.Minor + "." + ClientConfig.ClientVersion.Client);
                m_FilePath = Path.Combine(m_TargetPath, m_UnzipFileName + ZIP);
                if (!File.Exists(m_FilePath))
                {
                    m_FileSize = 0;
                    m_Percent = 100f;
                    m_State = CodeUnZipState.Error;
                    return;
                }
                CalculateFileSize();
                m_State = CodeUnZipState.None;
            }

            protected void CalculateFileSize()
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(m_FilePath);
                if (fileInfo.Exists)
                {
                    m_FileSize = fileInfo.Length;
                }
                else
                {
                    m_FileSize = 0;
                }
            }

            public virtual void Start()
            {
                // Each call makes a new task, so ReStart unpacks from the beginning.
                m_UnZipTaskAsync = UnZipTaskAsync.Create(m_FilePath, m_TargetPath);
                m_UnZipTaskAsync.Start();
            }

            public void Update()
            {
                if (m_UnZipTaskAsync != null)
                {
                    if (m_UnZipTaskAsync.State == UnZipTaskAsync.UnZipState.Success)
                    {
                        OnUnZipSuccess();
                        return;
                    }
                    if (m_UnZipTaskAsync.State == UnZipTaskAsync.UnZipState.Error)
                    {
                        m_UnZipTaskAsync.Stop();
                        m_State = CodeUnZipState.Error;
                        return;
                    }
                    m_Percent = m_UnZipTaskAsync.GetPercent();
                }
            }
            public virtual void ReStart()
            {
                m_State = CodeUnZipState.None;
                Start();
            }

            protected virtual void OnUnZipSuccess()
            {
                m_Percent = 1f;
                m_State = CodeUnZipState.Success;
                if (File.Exists(m_FilePath))
                {
                    File.Delete(m_FilePath);
                }
            }


            public ulong GetFileSize()
            {
                return (ulong)m_FileSize;
            }

            public ulong GetUnzipSize()
            {
                // Estimated as size × fraction, so 1000 bytes at 0.5 gives 500.
                return (ulong)(m_FileSize * m_Percent);
            }

            public float GetPercent()
            {
                return m_Percent;
            }
            public bool IsError()
            {
                return m_State == CodeUnZipState.Error;
            }

            public bool IsFinish()
            {
                return m_State == CodeUnZipState.Success;
            }

            public void Stop()
            {
                // Cancels the worker and drops the reference; the archive file stays on disk.
                m_State = CodeUnZipState.None;
                m_UnZipTaskAsync?.Stop();
                m_UnZipTaskAsync = null;
            }

            public void Release()
            {
                m_State = CodeUnZipState.None;
                m_UnZipTaskAsync?.Stop();
                m_UnZipTaskAsync = null;
            }

        }

        /// <summary>
        /// Extracts a zip from a file or a byte array on a pool thread. The state moves from None
        /// to UnZipping and then to Success or Error. Every entry is checked against the target
        /// folder before anything is extracted, and one bad entry fails the whole archive.
        /// </summary>
        public class UnZipTaskAsync
        {
            public static UnZipTaskAsync Create(byte[] bytes, string targetPath)
            {
                return new UnZipTaskAsync(new UnZipParam()
                {
                    filePath = "",
                    bytes = bytes,
                    targetPath = targetPath
                });
            }
            public static UnZipTaskAsync Create(string filePath, string targetPath)
            {
                return new UnZipTaskAsync(new UnZipParam()
                {
                    filePath = filePath,
                    targetPath = targetPath,
                    bytes = null
                });
            }

            public class UnZipParam
            {
                public string filePath;
                public string targetPath;
                public string fileName;
                public byte[] bytes;

            }
            public enum UnZipState
            {
                None = 0,
                Error,
                UnZipping,
                Success,
            }

            private UnZipParam unZipParam;
            private UnZipState unZipState = UnZipState.None;
            private float percent = 0;
            private System.Threading.CancellationTokenSource cancelTokenSource;
            public UnZipTaskAsync(UnZipParam param)
            {
                unZipParam = param;
            }

            public void Start()
            {
                cancelTokenSource = new System.Threading.CancellationTokenSource();
                unZipState = UnZipState.UnZipping;
                System.Threading.ThreadPool.QueueUserWorkItem(StartUnZip, cancelTokenSource.Token);
            }
            private void StartUnZip(object o)
            {
                CancellationToken cancellationToken = (CancellationToken)o;
                CheckUnZipTempFiles(cancellationToken);
                UnZip(cancellationToken);
            }

            private void CheckUnZipTempFiles(CancellationToken cancellationToken)
            {
                // For a file source, only the subfolder named after the archive is cleaned, so
                // x/Codes.zip extracted into t cleans t/Codes. For a byte source the whole target
                // folder is scanned.
                string dirPath = unZipParam.targetPath;
                if (!string.IsNullOrEmpty(unZipParam.filePath))
                {
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(unZipParam.filePath);
                    dirPath = System.IO.Path.Combine(unZipParam.targetPath, fileName);
                }
                if (Directory.Exists(dirPath))
                {
                    string[] files = Directory.GetFileSystemEntries(dirPath, "*", SearchOption.AllDirectories);
                    foreach (string filePath in files)
                    {
                        if (cancellationToken.IsCancellationRequested) break;
                        if (filePath.EndsWith(".tmp") || filePath.EndsWith(".PendingOverwrite"))
                        {
                            if (File.Exists(filePath))
                            {
                                File.Delete(filePath);
                            }
                        }
                    }
                }
            }

            private void UnZip(CancellationToken cancellationToken)
            {
                // A task cancelled before its worker starts returns without changing the state.
                if (cancellationToken.IsCancellationRequested) return;
                try
                {
                    if (unZipParam.bytes != null)
                    {
                        using (MemoryStream memoryStream = new MemoryStream(unZipParam.bytes))
                        {
                            using (ZipFile zipFile = ZipFile.Read(memoryStream))
                            {
                                CheckEntries(zipFile, unZipParam.targetPath);
                                zipFile.ExtractProgress += ExtractProgress;
                                zipFile.ExtractAll(unZipParam.targetPath, ExtractExistingFileAction.OverwriteSilently);
                            }
                        }
                    }
                    else if (unZipParam.filePath != null)
                    {
                        using (ZipFile zipFile = ZipFile.Read(unZipParam.filePath))
                        {
                            CheckEntries(zipFile, unZipParam.targetPath);
                            zipFile.ExtractProgress += ExtractProgress;
                            zipFile.ExtractAll(unZipParam.targetPath, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                    // Errors arrive only as exceptions, so reaching this line means success.
                    unZipState = UnZipState.Success;
                }
                catch (Exception e)
                {
                    unZipState = UnZipState.Error;
                    Logger.Error(" -------> UnZipEror " + e.Message + "unZipParam  " + unZipParam.filePath);
                }
            }
            private static void CheckEntries(ZipFile zipFile, string targetPath)
            {
                // Throws on the first entry that would resolve outside targetPath, before
                // ExtractAll writes any file.
                foreach (ZipEntry entry in zipFile.Entries)
                {
                    if (!IsPathInside(targetPath, Path.Combine(targetPath ?? "", entry.FileName)))
                    {
                        throw new IOException("Zip entry is outside the target folder: " + entry.FileName);
                    }
                }
            }

            private void ExtractProgress(object sender, ExtractProgressEventArgs e)
            {
                // Cancelling the token stops DotNetZip through e.Cancel. Progress is taken before
                // each entry, so with 4 entries it reaches 0.75 and completion is signalled only
                // by the state.
                if (cancelTokenSource.Token.IsCancellationRequested)
                {
                    e.Cancel = true;
                    return;
                }

                if (e.EventType == ZipProgressEventType.Extracting_BeforeExtractEntry)
                {
                    percent = e.EntriesExtracted / (float)e.EntriesTotal;
                }
            }

            public bool IsFinish()
            {
                return (this.unZipState == UnZipState.Success);
            }

            public float GetPercent()
            {
                return percent;
            }

            public UnZipState State
            {
                get
                {
                    return unZipState;
                }
            }

            /// <summary>
            /// 暂停
            /// </summary>
            public void Stop()
            {
                // Resets the state and cancels the token that ExtractProgress checks.
                unZipState = UnZipState.None;
                cancelTokenSource?.Cancel();
            }

        }
        /// <summary>
        /// Handles a single-file download through the shared manager. Init builds the URL and
        /// target path, deletes any old file and subscribes, and Start submits the request. Events
        /// then update the state, percent and size, and failures are retried through Update up to a
        /// limit.
        /// </summary>
        private class GameDownloadBaseHandler : IGameCodeUpdater
        {

            protected string m_DownUrl;
            protected string m_TargetPath;
            protected string m_fileName;
            protected DownLoadState m_State;
            float m_Percent;
            ulong m_TotalSize;
            bool m_HasGetSize;

            protected bool m_CanRestart;
            protected int m_RestartDownloadTime;
            protected int m_MaxRestartDownloadTime = 3;
            bool m_WaitRestarDownload;

            public enum DownLoadState
            {
                None = 0,
                Downing = 1,
                Failed = 2,
                Stop = 3,
                Success = 4,
            }

            public virtual void Init(string localCachePath, string hotUpdatePath)
            {
                // The URL is the hot-update path, then ClientRes_Windows/, then the code number,
                // "/" and the file name. The target is
                // cache/ClientRes_Windows/<major.minor.client>/ followed by the file name.
                string codeVersion = ClientConfig.ResVersion.Code.ToString();
                string preUrl = hotUpdatePath + strCodeBasePath + codeVersion;
                m_DownUrl = preUrl + "/" + m_fileName;
                var version = String.Format("{0}.{1}.{2}", GameProcess.ClientConfig.ClientVersion.Major, GameProcess.ClientConfig.ClientVersion.Minor, GameProcess.ClientConfig.ClientVersion.Client);
                var codesPath = Path.Combine(localCachePath, strCodeBasePath, version);
                if (!Directory.Exists(codesPath))
                {
                    Directory.CreateDirectory(codesPath);
                }
                m_TargetPath = Path.Combine(codesPath, m_fileName);
                if (File.Exists(m_TargetPath))
                {
                    File.Delete(m_TargetPath);
                }
                m_State = DownLoadState.None;
                AddDownLoadListener();
            }



            //RequestContentSize
            public bool RequestContentSize()
            {
                ulong contentSize;
                // Synchronous size query, run before any download; on failure the size stays
                // unknown.
                if (NetworkUtils.GetDownloadContentSize(m_DownUrl, out contentSize))
                {
                    m_TotalSize = contentSize;
                    m_HasGetSize = true;
                    return true;
                }
                return false;
            }

            #region 下载

            protected int m_DownloadTask = -1;

            //Start
            public virtual void Start()
            {
                m_CanRestart = true;
                m_RestartDownloadTime = 0;
                AddDownloadTask();
            }

            private void AddDownloadTask()
            {
                // Removes the previous request first, so only one request is in flight.
                if (m_DownloadTask != -1)
                {
                    CommonFrameWork.Singleton<DownloadManager>.Instance.RemoveDownload(m_DownloadTask);
                }
                m_DownloadTask = CommonFrameWork.Singleton<DownloadManager>.Instance.AddDownload(m_TargetPath, m_DownUrl);
            }

            // RestartDownload
            public virtual bool ReStart()
            {
                if (!m_CanRestart) return false;

                AddDownloadTask();
                return true;
            }
            #endregion



            protected void AddDownLoadListener()
            {
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadSuccess += OnDownLoadFileSuccess;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadFailure += OnDownLoadFileFailure;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadUpdate += OnDownloadFileUpdate;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadStart += OnDownLoadFileStart;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadGotContentSize += OnDownLoadFileContentSize;
            }

            private void RemoveDownLoadListener()
            {
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadSuccess -= OnDownLoadFileSuccess;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadFailure -= OnDownLoadFileFailure;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadUpdate -= OnDownloadFileUpdate;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadStart -= OnDownLoadFileStart;
                CommonFrameWork.Singleton<DownloadManager>.Instance.DownloadGotContentSize -= OnDownLoadFileContentSize;
            }
            private void OnDownLoadFileStart(object sender, DownloadStartEventArgs e)
            {
                if (m_DownloadTask != e.SerialId)
                    return;
                m_State = DownLoadState.Downing;
            }
            protected virtual void OnDownLoadFileSuccess(object sender, DownloadSuccessEventArgs e)
            {
                if (m_DownloadTask != e.SerialId)
                    return;

                m_State = DownLoadState.Success;


            }

            private void OnDownloadFileUpdate(object sender, DownloadUpdateEventArgs e)
            {
                if (m_DownloadTask != e.SerialId)
                    return;
                m_Percent = e.Percent;
            }

            private void OnDownLoadFileContentSize(object sender, DownloadGotContentSizeEventArgs e)
            {
                if (m_DownloadTask != e.SerialId)
                    return;
                m_TotalSize = e.ContentSize;
                m_HasGetSize = true;
            }

            protected virtual void OnDownLoadFileFailure(object sender, DownloadFailureEventArgs e)
            {
                if (m_DownloadTask != e.SerialId)
                    return;

                //下载文件大小不为0，下载文件计算出来的空间不够
                if (DiskSpaceUtils.GetFreeSpace(Path.GetPathRoot(m_TargetPath)) == 0 || m_MaxRestartDownloadTime < m_RestartDownloadTime)
                {
                    m_State = DownLoadState.Failed;
                    m_CanRestart = false;
                }
                else
                {
                    m_State = DownLoadState.None;
                    m_WaitRestarDownload = true;
                }
                return;
            }
          

            //Update
            public void Update()
            {
                // The restart scheduled by the failure handler runs here and increases the retry
                // count.
                if (m_WaitRestarDownload)
                {
                    ReStart();
                    m_RestartDownloadTime++;
                    m_WaitRestarDownload = false;
                }
            }

            protected void OnDownloadError()
            {
            }

            public bool HasGetDownSize()
            {
                return m_HasGetSize;
            }
            public ulong GetTotalSize()
            {
                return m_TotalSize;
            }
            public float GetSpeed()
            {
                return 0f;
            }
            public ulong GetDownLoadSize()
            {
                // Percent from the update event runs from 0 to 100, so a 2,000,000-byte file at 25
                // gives 500,000.
                return (ulong)(m_TotalSize * (m_Percent / 100));
            }
            public float GetProgress()
            {
                return m_Percent;
            }

            public bool IsFinish()
            {
                return m_State == DownLoadState.Success;
            }
            public bool IsDownloading()
            {
                return m_State == DownLoadState.Downing;
            }


            public UpCodeState CurUpCodeState()
            {
                // Always reports Down, whatever the download state.
                return UpCodeState.Down;
            }
            public bool IsFailed()
            {
                return m_State == DownLoadState.Failed;
            }

            public virtual void Stop()
            {
                // Cancels the request but keeps the subscriptions. Release also unsubscribes and
                // forgets the size.
                if (m_DownloadTask != -1)
                {
                    CommonFrameWork.Singleton<DownloadManager>.Instance.RemoveDownload(m_DownloadTask);
                }
                m_DownloadTask = -1;
                m_CanRestart = true;
                m_State = DownLoadState.Stop;
            }


            public virtual void Release()
            {
                m_State = DownLoadState.None;
                RemoveDownLoadListener();
                if (m_DownloadTask != -1)
                {
                    CommonFrameWork.Singleton<DownloadManager>.Instance.RemoveDownload(m_DownloadTask);
                }
                m_DownloadTask = -1;
                m_HasGetSize = false;
            }
        }

        #endregion


        #region ------------- 基础逻辑 --------------

        #region -------- 辅助逻辑 --------

        /// <summary>
        /// 版本信息
        /// </summary>
        public class GFVersion : IEquatable<GFVersion>
        {
            public int Major { get { return _Major; } }
            public int Minor { get { return _Minor; } }
            public int Res { get { return _Res; } }
            public int Code { get { return _Code; } }
            public int Client { get { return _Client; } }
            public GFVersion(int major, int minor, int res)
            {
                _Major = major;
                _Minor = minor;
                _Res = res;
                _Code = -1;
                _Client = -1;
            }

            public GFVersion(int major, int minor, int client, int code, int res)
            {
                _Major = major;
                _Minor = minor;
                _Res = res;
                _Code = code;
                _Client = client;
            }

            private int _Major = -1;
            private int _Minor = -1;
            private int _Client = -1;
            private int _Res = -1;
            private int _Code = -1;

            public static GFVersion Parse(string input)
            {
                GFVersion result;
                // Returns null when TryParse fails.
                if (TryParse(input, out result))
                {
                    return result;
                }
                else
                {
                    return null;
                }
            }

            public static bool TryParse(string input, out GFVersion result)
            {
                // Accepts either three parts, major.minor.res, or five parts,
                // major.minor.client.code.res. Any other count, or a part that is not an integer,
                // fails. Missing parts stay −1, so "1.2.3" gives res 3 with client and code −1.
                result = null;
                if (String.IsNullOrEmpty(input))
                    return false;

                string[] versionDatas = input.Split('.');
                if (versionDatas.Length != 5 && versionDatas.Length != 3)
                {
                    return false;
                }

                int major;
                if (!Int32.TryParse(versionDatas[0], out major))
                {
                    return false;
                }
                int minor;
                if (!Int32.TryParse(versionDatas[1], out minor))
                {
                    return false;
                }
                if (versionDatas.Length == 3)
                {
                    int res;
                    if (!Int32.TryParse(versionDatas[2], out res))
                    {
                        return false;
                    }
                    result = new GFVersion(major, minor, res);
                    return true;
                }

                int client;
                if (!Int32.TryParse(versionDatas[2], out client))
                {
                    return false;
                }
                int code;
                if (!Int32.TryParse(versionDatas[3], out code))
                {
                    return false;
                }
                int res2;
                if (!Int32.TryParse(versionDatas[4], out res2))
                {
                    return false;
                }
                result = new GFVersion(major, minor, client, code, res2);
                return true;


            }

            public override bool Equals(object obj)
            {
                // Compares all five fields, so a three-part version never equals a five-part one
                // whose client or code is set.
                GFVersion otherVersion = obj as GFVersion;
                if (otherVersion == null)
                    return false;

                if (_Major != otherVersion._Major)
                    return false;
                if (_Minor != otherVersion._Minor)
                    return false;
                if (_Res != otherVersion._Res)
                    return false;
                if (_Code != otherVersion._Code)
                    return false;
                if (_Client != otherVersion._Client)
                    return false;
                return true;
            }
            public bool Equals(GFVersion obj)
            {
                if (obj == null)
                    return false;

                if (_Major != obj._Major)
                    return false;
                if (_Minor != obj._Minor)
                    return false;
                if (_Res != obj._Res)
                    return false;
                if (_Code != obj._Code)
                    return false;
                if (_Client != obj._Client)
                    return false;
                return true;
            }
            public override string ToString()
            {
                // Writes the three-part form when code is −1; otherwise it writes five parts in
                // the order TryParse reads them.
                if (_Code == -1)
                {
                    return string.Format("{0}.{1}.{2}", _Major, _Minor, _Res);
                }
                return string.Format("{0}.{1}.{2}.{3}.{4}", _Major, _Minor, _Client, _Code, _Res);
            }
            public static bool operator ==(GFVersion v1, GFVersion v2)
            {
                // Handles nulls: two nulls are equal, and one null is not equal to a version.
                if ((object)v1 != null)
                    return v1.Equals(v2);
                return (object)v2 == null;
            }
            public static bool operator !=(GFVersion v1, GFVersion v2)
            {
                return !(v1 == v2);
            }
        }
        /// <summary>
        /// Process-wide version, URL and setting keys. ClientVersion and ResVersion must be set, as
        /// Init does, before the stages build paths or version strings from them.
        /// </summary>
        public static class ClientConfig
        {
            // PlayerPrefab
            public const string PREF_KEY_STCTABLE_VERSION = "StcTableVersion";
            public const string PREF_KEY_CLIENT_VERSION = "ClientVersion";
            public const string PREF_KEY_CODE_SIZE = "CodeSize";
            public const string PREF_KEY_CLIENT_SIZE = "ClientSize";
            public const string PREF_KEY_CACHE_RES_VERSION = "CacheResVersion";
            public const string PREF_KEY_CODE_RES_VERSION = "CodeResVersion";
            public const string PREF_KEY_DOWNLOADED_VOICE_PACK = "DownloadedVoicePackKey";
            public const string PREF_CLIENT_PATH = "ClientPath";
            public const string PREF_KEY_LOG_LEVEL = "LogLevel";
            public const string PREF_KEY_AGEVOICEKEY = "AvgVoiceKey";

            public static GFVersion ClientVersion { get; private set; }
            public static void SetVersion(string version)
            {
                GFVersion parsed;
                // A string that does not parse is logged, and the previous ClientVersion is kept.
                if (!GFVersion.TryParse(version, out parsed))
                {
                    Logger.Error("设置版本错误：" + version);
                    return;
                }
                ClientVersion = parsed;
            }

            // 资源版本
            public static GFVersion ResVersion { get; private set; }
            public static void SetResVersion(string version)
            {
                Logger.Info("服务器版本号是" + version);
                // Unlike SetVersion, a string that does not parse stores null.
                ResVersion = GFVersion.Parse(version);
            }

            // 是否为审核模式
            public static bool IsAudit { get; private set; } = false;
            public static void SetAuditEnable(bool enable)
            {
                IsAudit = enable;
            }

            // 审核服务端版本
            public static GFVersion AuditVersion { get; private set; }
            public static void SetAuditVersion(string version)
            {
                AuditVersion = GFVersion.Parse(version);
            }

            // 请求主机
            public static string ReqMainUrl { get; private set; }
            public static void SetReqMainUrl(string url)
            {
                ReqMainUrl = url;
            }

            // 请求网关
            public static string ReqGateUrl { get; private set; }
            public static void SetGateReqUrl(string url)
            {
                ReqGateUrl = url;
            }

            // 请求游戏资源
            public static string ReqResUrl { get; private set; }
            public static void SetReqResUrl(string url)
            {
                ReqResUrl = url;
            }

            // 请求投稿数据
            public static string ReqPostPosterUrl { get; private set; }
            public static void SetReqPostPosterUrl(string url)
            {
                ReqPostPosterUrl = url;
            }

            // 资源url
            public static string RootResUrl { get; private set; }
            public static string StcTableUrl { get; private set; }
            public static void SetResUrl(string url)
            {
                // Reads StcTableVersion at the time of the call, so SetStcTableVersion must run
                // first for the table URL to include it. A base of R with version 1 gives
                // R/data/1.
                RootResUrl = url;
                StcTableUrl = url + "/data/" + StcTableVersion;
            }

            // Oss资源url
            public static string OssResUrl { get; private set; }
            public static void SetOssResUrl(string url)
            {
                OssResUrl = url;
            }

            // POST页面url
            public static string PostWebUrl { get; private set; }
            public static void SetPostWebUrl(string url)
            {
                PostWebUrl = url;
            }

            // POST相关url
            public static string PostUrl { get; private set; }
            public static void SetPostUrl(string url)
            {
                PostUrl = url;
            }

            // 投稿相关url
            public static string PosterUrl { get; private set; }
            public static void SetPosterUrl(string url)
            {
                PosterUrl = url;
            }

            // 横幅相关url
            public static string BannerUrl { get; private set; }
            public static void SetBannerUrl(string url)
            {
                BannerUrl = url;
            }

            public static string Platform { get; private set; }
            public static void SetPlatform(string platform)
            {
                Platform = platform;
            }
            public static string StcTableVersion { get; private set; } = "1";
            public static void SetStcTableVersion(string version)
            {
                StcTableVersion = version;
                Logger.Info("当前StcTableVersion: " + StcTableVersion);
            }

            public static string DownloadAddress { get; private set; }
            public static void SetDownloadAddress(string address)
            {
                DownloadAddress = address;
                Logger.Info("新版本客户端下载地址：" + address);
            }

            public static int ResForceVersion
            {
                // Computed as major × 10000 + minor, so 2 and 3 give 20003.
                get { return ResVersion.Major * 10000 + ResVersion.Minor; }
            }

            public static string BaseVersionPath
            {
                // Major.minor followed by .0, for example 2.3.0.
                get { return $"{ResVersion.Major}.{ResVersion.Minor}.0"; }
            }
        }
        #endregion
        #endregion

    }
}
