/*
 * Opens ordinary disk files as file system streams. CreateFileSystemStream maps the framework's
 * access mode onto a FileStream and returns a private wrapper. The wrapper passes position,
 * length, reads, writes, flush and close straight to that single FileStream, so the stream's state
 * is the file's own state.
 */
using System.IO;
using Framework.FileSystem;

namespace Framework.Runtime
{
    /// <summary>
    /// 默认文件系统辅助器，文件系统流是一个磁盘上的文件。
    /// </summary>
    public class DefaultFileSystemHelper : IFileSystemHelper
    {
        /// <summary>
        /// Each call opens a new, independent stream; the caller owns it and must call Close to
        /// release the file.
        /// </summary>
        public FileSystemStream CreateFileSystemStream(string fullPath, FileSystemAccess access, bool createNew)
        {
            return new CommonFileSystemStream(fullPath, access, createNew);
        }

        /// <summary>
        /// Holds one FileStream for its whole life and adds no buffering or bookkeeping of its own.
        /// </summary>
        private class CommonFileSystemStream : FileSystemStream
        {
            private readonly FileStream m_FileStream;

            public CommonFileSystemStream(string fullPath, FileSystemAccess access, bool createNew)
            {
                // Read maps to Read and Write maps to Write; any other access value falls through
                // to ReadWrite. FileShare.ReadWrite lets other streams open the same file while
                // this one is open.
                FileAccess fileAccess = access == FileSystemAccess.Read ? FileAccess.Read : access == FileSystemAccess.Write ? FileAccess.Write : FileAccess.ReadWrite;
                // createNew makes or empties the file; otherwise the file must already exist.
                m_FileStream = new FileStream(fullPath, createNew ? FileMode.Create : FileMode.Open, fileAccess, FileShare.ReadWrite);
            }

            public override long Position
            {
                get
                {
                    return m_FileStream.Position;
                }
                set
                {
                    m_FileStream.Position = value;
                }
            }

            public override long Length
            {
                get
                {
                    return m_FileStream.Length;
                }
            }

            public override int Read(byte[] buffer, int startIndex, int length)
            {
                return m_FileStream.Read(buffer, startIndex, length);
            }

            public override void Write(byte[] buffer, int startIndex, int length)
            {
                m_FileStream.Write(buffer, startIndex, length);
            }

            public override void Flush()
            {
                // Passing true flushes through the operating system's buffers to the disk, not
                // only out of the FileStream's own buffer.
                m_FileStream.Flush(true);
            }

            public override void Close()
            {
                // Disposing the FileStream means the wrapper cannot be read or written after
                // Close.
                m_FileStream.Dispose();
            }
        }
    }
}
