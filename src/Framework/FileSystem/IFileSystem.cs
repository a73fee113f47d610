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
    /// 文件系统接口。
    /// </summary>
    public interface IFileSystem
    {
        /// <summary>
        /// 检查是否存在指定文件。
        /// </summary>
        bool HasFile(string name);

        /// <summary>
        /// 读取指定文件到缓冲区，返回实际读取的字节数（文件长度与缓冲区长度的较小者）。
        /// </summary>
        int ReadFile(string name, byte[] buffer);

        /// <summary>
        /// 读取指定文件，文件不存在时返回 null。
        /// </summary>
        byte[] ReadFile(string name);

        /// <summary>
        /// 写入指定文件，已存在则替换。
        /// </summary>
        bool WriteFile(string name, byte[] buffer);

        /// <summary>
        /// 删除指定文件，文件不存在时返回 false。
        /// </summary>
        bool DeleteFile(string name);

        /// <summary>
        /// 获取所有文件信息。
        /// </summary>
        FileInfo[] GetAllFileInfos();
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
