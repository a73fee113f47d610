using System;

namespace Framework.Download
{
    /// <summary>
    /// 下载开始事件。Raised for every task before any other of its events.
    /// </summary>
    public sealed class DownloadStartEventArgs : EventArgs
    {
        public DownloadStartEventArgs(int serialId)
        {
            SerialId = serialId;
        }

        public int SerialId { get; private set; }
    }

    /// <summary>
    /// 下载更新事件。CurrentLength is what was received so far, Percent is on a 0 to 100 scale.
    /// </summary>
    public sealed class DownloadUpdateEventArgs : EventArgs
    {
        public DownloadUpdateEventArgs(int serialId, long currentLength, float percent)
        {
            SerialId = serialId;
            CurrentLength = currentLength;
            Percent = percent;
        }

        public int SerialId { get; private set; }

        public long CurrentLength { get; private set; }

        public float Percent { get; private set; }
    }

    /// <summary>
    /// 下载成功事件。The whole file stands at its download path.
    /// </summary>
    public sealed class DownloadSuccessEventArgs : EventArgs
    {
        public DownloadSuccessEventArgs(int serialId)
        {
            SerialId = serialId;
        }

        public int SerialId { get; private set; }
    }

    /// <summary>
    /// 下载失败事件。ErrorMessage carries the HTTP status, such as "404 NotFound", or the
    /// exception's message.
    /// </summary>
    public sealed class DownloadFailureEventArgs : EventArgs
    {
        public DownloadFailureEventArgs(int serialId, string errorMessage)
        {
            SerialId = serialId;
            ErrorMessage = errorMessage;
        }

        public int SerialId { get; private set; }

        public string ErrorMessage { get; private set; }
    }

    /// <summary>
    /// 获得下载内容大小事件。
    /// </summary>
    public sealed class DownloadGotContentSizeEventArgs : EventArgs
    {
        public DownloadGotContentSizeEventArgs(int serialId, ulong contentSize)
        {
            SerialId = serialId;
            ContentSize = contentSize;
        }

        public int SerialId { get; private set; }

        public ulong ContentSize { get; private set; }
    }
}
