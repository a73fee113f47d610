/*
 * Keeps one process-wide dictionary of settings, stored as text and saved to a file named
 * GameConfig.cfg in the directory given to Init. Init must run first: it stores that directory and
 * loads the file, which replaces any entries already in memory. The typed getters read an entry's
 * text and parse it, and fall back to the caller's default when the key is missing or the text
 * doesn't parse. Every setter, DeleteKey and ResetDefaultAll changes the dictionary and then
 * rewrites the whole file. Load and save errors are logged through Logger, not thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;

public class GameSettingConfig 
    {
        //默认本地存储KEY值
        private static readonly string m_strLogDir = @"Log/";
        private static readonly string m_strDataDir = @"Data/";
        private static readonly string m_strLocalCache = @"LocalCache/";
        private static readonly string m_strVerSign = @"?v=";

        private const string LOCAL_GAME_CONFIG = "GameConfig.cfg";
        /// <summary>
        /// This is the only in-memory copy of the settings; getters parse the stored text on each
        /// call, and setters store formatted text.
        /// </summary>
        private static Dictionary<string, string> _localGameConfigDic = new Dictionary<string, string>();
        /// <summary>
        /// Stays null until Init runs; while it is null, Path.Combine throws, so Load and Save only
        /// log an error.
        /// </summary>
        private static string _resourceCachePath;
        
        public static void Init(string path)
        {
            _resourceCachePath = path;
            LoadGameConfig();
        }

        /// <summary>
        /// 检测Key是否存在
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        public static bool CheckHasAttribute(string attr)
        {
            return _localGameConfigDic.ContainsKey(attr);
        }

        /// <summary>
        /// 获取String类型Key值
        /// </summary>
        /// <param name="attr"></param>
        /// <param name="defaultStr"></param>
        /// <returns></returns>
        public static string GetString(string attr, string defaultStr = "")
        {
            if (!CheckHasAttribute(attr))
                return defaultStr;
            return _localGameConfigDic[attr];
        }

        /// <summary>
        /// 设置String类型Key值
        /// </summary>
        /// <param name="attr">Key值</param>
        /// <param name="value">Value值</param>
        public static void SetString(string attr, string value)
        {
            // Adds the key or overwrites it, then rewrites the file; if saving fails, the new
            // value exists only in memory.
            _localGameConfigDic[attr] = value;
            SaveGameConfig();
        }

        /// <summary>
        /// 获取Int类型Key值
        /// </summary>
        /// <param name="attr"></param>
        /// <param name="defaultInt"></param>
        /// <returns></returns>
        public static int GetInt(string attr, int defaultInt = 0)
        {
            if (!CheckHasAttribute(attr))
                return defaultInt;
            int retInt;
            // Parsing fails for text that isn't a number or is outside the int range, so
            // "3000000000" gives defaultInt.
            if (int.TryParse(_localGameConfigDic[attr], out retInt))
            {
                return retInt;
            }

            return defaultInt;
        }

        public static bool GetBool(string attr, bool defaultBool = false)
        {
            if (!CheckHasAttribute(attr))
                return defaultBool;

            bool retBool;
            // bool.TryParse accepts only "True" or "False", in any case and with surrounding
            // spaces, so "1" or "yes" return defaultBool.
            if (!bool.TryParse(_localGameConfigDic[attr], out retBool))
            {
                return defaultBool;
            }

            return retBool;
        }


        /// <summary>
        /// 设置Int类型Key值
        /// </summary>
        /// <param name="attr"></param>
        /// <param name="value"></param>
        public static void SetInt(string attr, int value)
        {
            _localGameConfigDic[attr] = value.ToString();
            SaveGameConfig();
        }

        public static float GetFloat(string attr, float defaultFloat = 0)
        {
            if (!CheckHasAttribute(attr))
                return defaultFloat;
            float returnValue;

            // Parses with the current culture, as SetFloat formats with it, so the decimal
            // separator in the stored text follows that culture.
            if (float.TryParse(_localGameConfigDic[attr], out returnValue))
            {
                return returnValue;
            }

            return defaultFloat;
        }

        public static void SetFloat(string attr, float value)
        {
            // "F8" keeps eight decimals, so 0.5f is stored as "0.50000000", using the current
            // culture's separator.
            _localGameConfigDic[attr] = value.ToString("F8");
            SaveGameConfig();
        }

        public static ulong GetULong(string attr, ulong defaultULong = 0)
        {
            if (!CheckHasAttribute(attr))
                return defaultULong;
            ulong retLong;

            if (UInt64.TryParse(_localGameConfigDic[attr], out retLong))
            {
                return retLong;
            }

            return defaultULong;
        }

        public static void SetULong(string attr, UInt64 value)
        {
            _localGameConfigDic[attr] = value.ToString();
            SaveGameConfig();
        }

        public static void DeleteKey(string attr)
        {
            // Removing a key that isn't there does nothing, but the file is still rewritten.
            _localGameConfigDic.Remove(attr);
            SaveGameConfig();
        }

        public static void ResetDefaultAll()
        {
            // Removes every setting and writes an empty file, so a later load also finds no keys.
            _localGameConfigDic.Clear();
            SaveGameConfig();
        }

        /// <summary>
        /// 保存数据到本地
        /// </summary>
        public static void SaveGameConfig()
        {
            try
            {
                // The directory comes from Init; any missing directories are created before
                // writing.
                string filePath = Path.Combine(_resourceCachePath, LOCAL_GAME_CONFIG);
                string dirName = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dirName))
                    Directory.CreateDirectory(dirName);

                // FileMode.Create truncates an existing file, so after each save the file matches
                // the whole dictionary, one "key:value" line per entry.
                using (FileStream fs = new FileStream(filePath, FileMode.Create))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        foreach (KeyValuePair<string, string> item in _localGameConfigDic)
                        {
                            string data = item.Key + ":" + item.Value;
                            sw.WriteLine(data);
                        }

                        sw.Close();
                        fs.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("GameSettingConfig.SaveGameConfig error: " + e);
            }
        }

        /// <summary>
        /// 读取本地数据
        /// </summary>
        public static void LoadGameConfig()
        {
            try
            {
                string filePath = Path.Combine(_resourceCachePath, LOCAL_GAME_CONFIG);
                // Clearing comes first, so a missing file leaves no settings, and a read error
                // leaves only the lines read before it failed.
                _localGameConfigDic.Clear();

                if (CheckFileExist(filePath))
                {
                    using (FileStream fs = new FileStream(filePath, FileMode.Open))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            sr.BaseStream.Position = 0;
                            string str = null;
                            while ((str = sr.ReadLine()) != null)
                            {
                                // Splits at the first colon only, so "a:b:c" gives key "a" and
                                // value "b:c"; lines with no colon are skipped, and a repeated key
                                // keeps its last value.
                                int index = str.IndexOf(':');
                                if (index != -1)
                                {
                                    _localGameConfigDic[str.Substring(0, index)] =
                                        str.Substring(index + 1, str.Length - index - 1);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("GameSettingConfig.LoadGameConfig error: " + e);
            }
        }

        public static bool CheckFileExist(string filePath)
        {
            // Any existing \\?\ prefix is stripped and, on Windows only, added back once to the
            // full path, since a prefixed path is not normalised. There this prefix lifts the
            // usual path length limit for long cache paths; where the separator is '/' it would
            // make the path relative.
            string filePathTemp = filePath.Replace(@"\\?\", "");
            if (Path.DirectorySeparatorChar == '\\')
                filePathTemp = @"\\?\" + Path.GetFullPath(filePathTemp);
            return new FileInfo(filePathTemp).Exists;
        }
    }
