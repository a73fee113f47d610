namespace Framework.FileSystem
{
    /// <summary>
    /// 文件系统流，文件系统只通过它读写磁盘。
    /// </summary>
    public abstract class FileSystemStream
    {
        /// <summary>
        /// 流的位置。
        /// </summary>
        public abstract long Position
        {
            get;
            set;
        }

        /// <summary>
        /// 流的长度。
        /// </summary>
        public abstract long Length
        {
            get;
        }

        /// <summary>
        /// 从流中读取，返回实际读取的字节数。
        /// </summary>
        public abstract int Read(byte[] buffer, int startIndex, int length);

        /// <summary>
        /// 向流中写入。
        /// </summary>
        public abstract void Write(byte[] buffer, int startIndex, int length);

        /// <summary>
        /// 将流写到磁盘上。
        /// </summary>
        public abstract void Flush();

        /// <summary>
        /// 关闭流。
        /// </summary>
        public abstract void Close();
    }
}
