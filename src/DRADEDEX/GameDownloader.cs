/*
 * Groups numeric error codes, a background connectivity monitor and static channel settings.
 * NetWorkDetect is driven by repeated Update calls with elapsed time. When its countdown reaches
 * zero and no check is running, it restarts the countdown and launches one HTTP request on a task,
 * and that task's result updates the shared failure count, IsConnecting and the countdown. Reset
 * works with a running task through m_WaitReset, which also pauses Update until the task clears
 * it. GFUtils keeps the current channel and voice channel in static fields and saves the first
 * non-NONE voice channel to game settings.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace DRADEDEX
{
    public class ErrorCode
    {
        // 磁盘空间不足
        public const int DiskSpaceNotEnough = 99901;

        public const int DownloadError = 99902;
        public const int UnZipError = 99903;
        public const int NetworkError = 99904;
    }
}
// 一个 网络连通监测工具
namespace DRADEDEX
{
    public class NetWorkDetect
    {
        /// <summary>
        /// The background task writes this and other threads read it, hence volatile; it starts
        /// true, so the link counts as up until more than m_DetectErrorMaxTime checks fail in a
        /// row.
        /// </summary>
        public volatile bool IsConnecting = true;

        // 检测间隔
        const float DetectInteval = 30f; 

        /// <summary>
        /// Starting at zero makes the first Update launch a check at once.
        /// </summary>
        public float m_NextDetectLeftTime = 0f;

        volatile bool m_IsDetecting = false;

        // 连续出错次数
        private int m_DetectHasErrorTimes = 0;

        // 连续出错次数上限
        private int m_DetectErrorMaxTime = 3;

        // 重置标志
        private bool m_WaitReset = false;

        // 请求 URL
        private string m_TargetUrl = null;

        /// <summary>
        /// Checks run only after this is called with a non-empty URL; otherwise each due check
        /// returns at once, and because Update has already reset the countdown, it retries every
        /// DetectInteval seconds.
        /// </summary>
        public void Init(string url)
        {
            m_TargetUrl = url;
        }

        // 开始一次新的监测
        private void StartCheck()
        {
            if (string.IsNullOrEmpty(m_TargetUrl))
            {
                return;
            }

            m_IsDetecting = true;

            // The request runs off the caller's thread so Update never blocks on the network.
            Task t = new Task(() => {
                bool result = true;
                HttpWebRequest request = null;
                HttpWebResponse response = null;

                try
                {
                    request = (HttpWebRequest)WebRequest.Create(m_TargetUrl);
                    // Timeout is in milliseconds, so a check gives up after five seconds.
                    request.Timeout = 5000;
                    request.Credentials = CredentialCache.DefaultNetworkCredentials;
                    response = (HttpWebResponse)request.GetResponse();
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                catch (System.Net.WebException)
                {
                    // A timeout counts as a failure too, so a link that only times out is
                    // reported as down like a refused one.
                    result = false;
                }
                finally
                {
                    if (request != null)
                    {
                        request.Abort();
                    }
                    if (response != null)
                    {
                        response.Dispose();
                    }
                }

                if (!result)
                {
                    m_DetectHasErrorTimes++;

                    // Only consecutive failures count, since a success clears the counter; with a
                    // limit of 3, the fourth failure in a row is the first to set IsConnecting
                    // false.
                    if (m_DetectHasErrorTimes > m_DetectErrorMaxTime)
                    {
                        IsConnecting = false;
                    }

                    // After a failure the next check is due in about one second instead of the
                    // full interval; Update set the timer to DetectInteval before the check
                    // started, so this value is kept.
                    m_NextDetectLeftTime = 1f;
                }
                else
                {
                    m_DetectHasErrorTimes = 0;
                    IsConnecting = true;
                }

                // A Reset made during this request is applied here, after the result, so the
                // counters end at zero and the next Update starts a fresh check.
                if (m_WaitReset)
                {
                    m_WaitReset = false;
                    m_IsDetecting = false;
                    m_NextDetectLeftTime = 0;
                    m_DetectHasErrorTimes = 0;
                }
                else
                {
                    m_IsDetecting = false;
                }
            });

            t.Start();
        }

        public void Update(float delta)
        {
            // While a reset waits on a running check, the countdown is frozen.
            if (m_WaitReset)
            {
                return;
            }

            // The countdown keeps falling while a check runs, so after a success the next check
            // starts when the remaining time from DetectInteval runs out.
            if (m_NextDetectLeftTime <= 0 && !m_IsDetecting)
            {
                m_NextDetectLeftTime = DetectInteval;
                StartCheck();
            }
            else
            {
                m_NextDetectLeftTime -= delta;
            }
        }

        public void Reset()
        {
            IsConnecting = true;

            // 如果正在监控， 等下一次结束重置
            if (m_IsDetecting)
            {
                m_WaitReset = true;
            }
            else
            {
                m_IsDetecting = false;
                m_NextDetectLeftTime = 0;
                m_DetectHasErrorTimes = 0;
            }
        }
    }
}

namespace DRADEDEX
{
    public class LauncherChannel
    {
        public const int CNChannel = 0;
        public const int VNChannel = 1;
    }

    public class GFUtils
    {
        /// <summary>
        /// 设置当前渠道
        /// </summary>
        public static void SetChannel(int channel)
        {
            mChannel = channel;
        }

        /// <summary>
        /// 设置语音渠道
        /// </summary>
        public static void SetVoiceChannel(int channel)
        {
            // Codes 1 to 3 map to CN, JP and KR, whose enum values are 0 to 2, and any other code
            // gives NONE; for example, SetVoiceChannel(2) sets JP.
            switch(channel)
            {
                case 1:
                    mVoiceChannel = VoiceChannel.CN;
                    break;
                case 2:
                    mVoiceChannel = VoiceChannel.JP;
                    break;
                case 3:
                    mVoiceChannel = VoiceChannel.KR;
                    break;
                default:
                    mVoiceChannel = VoiceChannel.NONE;
                    break;
            }

            if(mVoiceChannel != VoiceChannel.NONE)
            {
                // The setting is written only when absent, so the first channel stays stored: a
                // later call for JP after CN leaves the stored value at 0.
                if(GameSettingConfig.CheckHasAttribute(GameProcess.ClientConfig.PREF_KEY_AGEVOICEKEY) == false)
                {
                    GameSettingConfig.SetULong(GameProcess.ClientConfig.PREF_KEY_AGEVOICEKEY, (ulong)mVoiceChannel);
                }
            }
        }

        /// <summary>
        /// 获取语音渠道
        /// </summary>
        public static VoiceChannel GetVoiceChannel()
        {
            return mVoiceChannel;
        }

        /// <summary>
        /// 获取语音渠道对应的文件名冲突规避前缀
        /// </summary>
        public static string GetVoiceChannelPrefix()
        {
            switch (mVoiceChannel)
            { 
                case VoiceChannel.CN:
                    return "CN";
                case VoiceChannel.JP:
                    return "JP";
                case VoiceChannel.KR:
                    return "KR";
                // NONE falls back to the JP prefix.
                default:
                    return "JP";
            }
        }

        /// <summary>
        /// 这个方法拿到的 list 不要操作，暂时不复制一份副本传出
        /// </summary>
        public static List<string> GetVoiceChannelPrefixList()
        {
            return voicePrefix;
        }

        /// <summary>
        /// 是否是越南服
        /// </summary>
        public static bool IsVNServer()
        {
            // mChannel starts at -1, so this is false until SetChannel(1) is called.
            return mChannel == LauncherChannel.VNChannel;
        }

        #region Private

        static int mChannel = -1;

        static VoiceChannel mVoiceChannel = VoiceChannel.NONE;

        static List<string> voicePrefix = new List<string>
        {
            "CN",
            "JP",
            "KR"
        };

        #endregion

    }

    /// <summary>
    /// 语音渠道
    /// </summary>
    public enum VoiceChannel : int
    {
        NONE = -1,
        CN = 0,
        JP = 1,
        KR = 2
    }
}
