/*
 * Keeps named byte arrays in memory and mirrors each change in an append-only log on a
 * FileSystemStream. Create writes the header; Load reads the whole stream and replays its records
 * into the dictionary. WriteFile and DeleteFile append a record before changing the dictionary, so
 * memory and log agree after each call that succeeds. Reads are served from memory only, and after
 * Shutdown writes and deletes return false while reads still work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Framework.FileSystem
{
    /// <summary>
    /// 文件系统。The file is a header (magic, max file count) followed by a log of records: a
    /// write record (1, name, data) adds or replaces a file and a delete record (2, name) removes
    /// one. Loading replays the log; every write appends one record and flushes it to disk, so a
    /// write costs about its own size and survives the process ending right after it.
    /// </summary>
    internal sealed class FileSystem : IFileSystem
    {
        private const int Magic = 0x53465844; // "DXFS"
        private const byte WriteRecord = 1;
        private const byte DeleteRecord = 2;

        /// <summary>
        /// Ordinal keys compare names by exact characters, so names differing only in case are
        /// separate files.
        /// </summary>
        private readonly Dictionary<string, byte[]> m_Files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        /// <summary>
        /// Limits distinct names, not records: replacing a file that is already present succeeds
        /// even at the limit.
        /// </summary>
        private readonly int m_MaxFileCount;
        /// <summary>
        /// Null after Shutdown.
        /// </summary>
        private FileSystemStream m_Stream;

        private FileSystem(string fullPath, FileSystemStream stream, int maxFileCount)
        {
            FullPath = fullPath;
            m_Stream = stream;
            m_MaxFileCount = maxFileCount;
        }

        public string FullPath { get; private set; }

        public static FileSystem Create(string fullPath, FileSystemStream stream, int maxFileCount)
        {
            FileSystem fileSystem = new FileSystem(fullPath, stream, maxFileCount);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memoryStream))
                {
                    writer.Write(Magic);
                    writer.Write(maxFileCount);
                }
                fileSystem.Append(memoryStream.ToArray());
            }
            return fileSystem;
        }

        /// <summary>
        /// Replays the whole log; a wrong magic, an unknown record or a cut-off record throws.
        /// </summary>
        public static FileSystem Load(string fullPath, FileSystemStream stream)
        {
            // The whole log is read into memory; the loop is needed because Read may return fewer
            // bytes than asked.
            byte[] bytes = new byte[stream.Length];
            stream.Position = 0;
            int read = 0;
            while (read < bytes.Length)
            {
                int count = stream.Read(bytes, read, bytes.Length - read);
                if (count <= 0)
                {
                    throw new EndOfStreamException("File system is shorter than its length.");
                }
                read += count;
            }

            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes)))
            {
                // Checking for 8 bytes first makes a short file fail as "Not a file system" rather
                // than with a bare end-of-stream error.
                if (bytes.Length < 8 || reader.ReadInt32() != Magic)
                {
                    throw new InvalidDataException("Not a file system.");
                }
                FileSystem fileSystem = new FileSystem(fullPath, stream, reader.ReadInt32());
                while (reader.BaseStream.Position < bytes.Length)
                {
                    byte record = reader.ReadByte();
                    string name = Encoding.UTF8.GetString(ReadBlock(reader));
                    if (record == WriteRecord)
                    {
                        // The last record for a name wins: write "a", delete "a", write "a" leaves
                        // "a" holding the last data.
                        fileSystem.m_Files[name] = ReadBlock(reader);
                    }
                    else if (record == DeleteRecord)
                    {
                        fileSystem.m_Files.Remove(name);
                    }
                    else
                    {
                        throw new InvalidDataException("Unknown file system record " + record + ".");
                    }
                }
                return fileSystem;
            }
        }

        private static byte[] ReadBlock(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // With 10 bytes left and a stated length of 20, this throws instead of letting
            // ReadBytes return a short array.
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("File system record is cut off.");
            }
            return reader.ReadBytes(length);
        }

        public bool HasFile(string name)
        {
            return m_Files.ContainsKey(name);
        }

        public int ReadFile(string name, byte[] buffer)
        {
            byte[] data;
            if (!m_Files.TryGetValue(name, out data))
            {
                // A missing file returns 0, the same as an empty one.
                return 0;
            }
            int length = Math.Min(data.Length, buffer.Length);
            // With 100 stored bytes and a 64-byte buffer, 64 bytes are copied and 64 is returned.
            Array.Copy(data, buffer, length);
            return length;
        }

        public byte[] ReadFile(string name)
        {
            byte[] data;
            if (!m_Files.TryGetValue(name, out data))
            {
                return null;
            }
            // Returns a copy, so the caller cannot change the stored data.
            return (byte[])data.Clone();
        }

        public bool WriteFile(string name, byte[] buffer)
        {
            if (m_Stream == null || (!m_Files.ContainsKey(name) && m_Files.Count >= m_MaxFileCount))
            {
                return false;
            }
            // The record goes to disk first, so a failed write leaves memory unchanged; the clone
            // keeps later changes to the caller's buffer out of memory.
            Append(MakeRecord(WriteRecord, name, buffer));
            m_Files[name] = (byte[])buffer.Clone();
            return true;
        }

        public bool DeleteFile(string name)
        {
            if (m_Stream == null || !m_Files.ContainsKey(name))
            {
                return false;
            }
            // A delete record carries no data block, matching how Load reads one.
            Append(MakeRecord(DeleteRecord, name, null));
            m_Files.Remove(name);
            return true;
        }

        public FileInfo[] GetAllFileInfos()
        {
            List<FileInfo> fileInfos = new List<FileInfo>(m_Files.Count);
            foreach (KeyValuePair<string, byte[]> file in m_Files)
            {
                fileInfos.Add(new FileInfo(file.Key, file.Value.Length));
            }
            return fileInfos.ToArray();
        }

        /// <summary>
        /// Closes the file; a file system already shut down stays as it is.
        /// </summary>
        public void Shutdown()
        {
            if (m_Stream != null)
            {
                m_Stream.Close();
                m_Stream = null;
            }
        }

        /// <summary>
        /// WriteFile("ab") with 3 bytes of data gives 1 + 4 + 2 + 4 + 3 = 14 bytes: type, name
        /// length, UTF-8 name, data length, data.
        /// </summary>
        private static byte[] MakeRecord(byte record, string name, byte[] data)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memoryStream))
                {
                    byte[] nameBytes = Encoding.UTF8.GetBytes(name);
                    writer.Write(record);
                    writer.Write(nameBytes.Length);
                    writer.Write(nameBytes);
                    if (data != null)
                    {
                        writer.Write(data.Length);
                        writer.Write(data);
                    }
                }
                return memoryStream.ToArray();
            }
        }

        private void Append(byte[] bytes)
        {
            // Seeking to the end first appends the record wherever earlier reads left the
            // position, and the flush writes it to disk before the call returns.
            m_Stream.Position = m_Stream.Length;
            m_Stream.Write(bytes, 0, bytes.Length);
            m_Stream.Flush();
        }
    }
}
