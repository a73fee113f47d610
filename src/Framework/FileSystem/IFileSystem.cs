using System;

namespace Framework.FileSystem
{
    /// <summary>
    /// 文件系统访问权限。
    /// </summary>
    [Flags]
    public enum FileSystemAccess : byte
    {
        /// <summary>
        /// 未指定。
        /// </summary>
        Unspecified = 0,

        /// <summary>
        /// 读取权限。
        /// </summary>
        Read = 1,

        /// <summary>
        /// 写入权限。
        /// </summary>
        Write = 2,

        /// <summary>
        /// 读取和写入权限。
        /// </summary>
        ReadWrite = Read | Write
    }

    /// <summary>
    /// 文件系统辅助器接口。
    /// </summary>
    public interface IFileSystemHelper
    {
        /// <summary>
        /// 创建文件系统流。
        /// </summary>
        /// <param name="fullPath">文件系统的完整路径。</param>
        /// <param name="access">文件系统的访问方式。</param>
        /// <param name="createNew">是否创建新的文件系统，如果为 true 则覆盖旧文件系统，否则将在现有文件系统末尾继续写入。</param>
        /// <returns>创建的文件系统流。</returns>
        FileSystemStream CreateFileSystemStream(string fullPath, FileSystemAccess access, bool createNew);
    }
}
