using System;
using System.IO;

namespace Framework.FileSystem
{
    /// <summary>
    /// 文件系统管理器。Every file system file is opened through the helper given to
    /// SetFileSystemHelper. Callers lock this object around loads made on worker threads.
    /// </summary>
    public class FileSystemManager
    {
        private IFileSystemHelper m_FileSystemHelper;

        public void SetFileSystemHelper(IFileSystemHelper fileSystemHelper)
        {
            m_FileSystemHelper = fileSystemHelper;
        }

        /// <summary>
        /// Makes a new empty file system, replacing any file at fullPath; null when it can't.
        /// maxBlockCount is taken for callers' sake: this format has no blocks.
        /// </summary>
        public IFileSystem CreateFileSystem(string fullPath, FileSystemAccess access, int maxFileCount, int maxBlockCount)
        {
            FileSystemStream stream = null;
            try
            {
                stream = m_FileSystemHelper.CreateFileSystemStream(fullPath, access, true);
                return FileSystem.Create(fullPath, stream, maxFileCount);
            }
            catch (Exception e)
            {
                stream?.Close();
                Logger.Error("FileSystemManager.CreateFileSystem error: " + fullPath + " " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Opens an existing file system; throws when the file is missing or not a file system.
        /// </summary>
        public IFileSystem LoadFileSystem(string fullPath, FileSystemAccess access)
        {
            FileSystemStream stream = m_FileSystemHelper.CreateFileSystemStream(fullPath, access, false);
            try
            {
                return FileSystem.Load(fullPath, stream);
            }
            catch
            {
                stream.Close();
                throw;
            }
        }

        /// <summary>
        /// Closes the file system's file, and deletes it when asked; one already destroyed is
        /// closed no further.
        /// </summary>
        public void DestroyFileSystem(IFileSystem fileSystem, bool deletePhysicalFile)
        {
            FileSystem target = (FileSystem)fileSystem;
            target.Shutdown();
            if (deletePhysicalFile)
            {
                File.Delete(target.FullPath);
            }
        }
    }
}
