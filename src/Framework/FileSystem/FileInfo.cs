/*
 * Pairs a stored file's name with its length in bytes, as GetAllFileInfos reports them.
 */
namespace Framework.FileSystem
{
    /// <summary>
    /// 文件信息。
    /// </summary>
    public struct FileInfo
    {
        private readonly string m_Name;
        /// <summary>
        /// The byte count of the stored data, taken from its array length.
        /// </summary>
        private readonly int m_Length;

        public FileInfo(string name, int length)
        {
            m_Name = name;
            m_Length = length;
        }

        /// <summary>
        /// 文件名称。
        /// </summary>
        public string Name
        {
            get
            {
                return m_Name;
            }
        }

        /// <summary>
        /// 文件长度。
        /// </summary>
        public int Length
        {
            get
            {
                return m_Length;
            }
        }
    }
}
