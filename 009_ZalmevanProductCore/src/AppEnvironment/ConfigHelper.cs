/*
 * Reads and writes JSON configuration files through Newtonsoft.Json, and can read a decrypted
 * companion file in place of the plain one. The dictionary versions of Load and Save wrap the
 * generic Load<T> and SaveAsObject. UpdateConfig and RemoveConfig chain them: load the file,
 * change one key, then save the whole file. Errors are logged and turned into default(T) or false
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using Newtonsoft.Json;

namespace Zalmevan.ProductCore.AppEnvironment
{
    public class ConfigHelper
    {
        public static Dictionary<string, object> Load(string filePath, bool isDecryptionRequired = false)
        {
            return Load<Dictionary<string, object>>(filePath, isDecryptionRequired);
        }

        public static T Load<T>(string filePath, bool isDecryptionRequired = false)
        {
            try
            {
                T object1 = default(T);
                string text = "";
                // Decryption only happens outside dev builds; in a dev build a request with
                // decryption reads filePath as plain JSON like any other.
                if (!ExcelUtil.isDevBuild && isDecryptionRequired) {
                    Guid outGuid = Guid.Empty;;
                    // The encrypted file is named by a GUID. It is the file name itself when that
                    // parses as one. Otherwise it is looked up in guidMapper by the part of the
                    // path after "config\", with forward slashes turned into backslashes. A path
                    // without that segment makes the index throw, and the catch then returns
                    // default(T).
                    if (Guid.TryParse(Path.GetFileNameWithoutExtension(filePath), out Guid newGuid)) outGuid = newGuid; else outGuid = ExcelUtil.coreBindings.guidMapper[filePath.Replace('/','\\').Split(@"config\")[1]];
                    // On this branch the GUID-named .adj file in the same directory is what gets
                    // read; filePath itself is never opened.
                    if (File.Exists(Path.GetDirectoryName(filePath) + @"\" + outGuid.ToString() + ".adj")) text = EncryptionService.DecryptData(File.ReadAllBytes(Path.GetDirectoryName(filePath) + @"\" + outGuid.ToString() + ".adj"));
                    else  Log.Error("FILE NOT FOUND @ " + filePath);
                    // When the .adj file is missing, text is still empty here and is passed to the
                    // deserializer anyway.
                    object1 = JsonConvert.DeserializeObject<T>(text);
                }
                else if (File.Exists(filePath))
                {
                    text = File.ReadAllText(filePath);
                    object1 =  JsonConvert.DeserializeObject<T>(text);
                }
                else {
                    Log.Error("FILE NOT FOUND @ " + filePath);
                } 
                return object1;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Unexpected error occured. FilePath:" + filePath);
                return default(T);
            }
        }
        
        public static bool Save(string filePath, Dictionary<string, object> config)
        {
            return SaveAsObject(filePath, config);
        }

        public static bool SaveAsObject(string filePath, object config)
        {
            try
            {
                // Save always writes indented plain JSON to filePath, even for files that Load
                // reads in encrypted form.
                var jsonData = JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
                DirectoryUtil.CreateDirectoryIfNotExist(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, jsonData);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Could not save configurations, FilePath:" + filePath);
                return false;
            }
        }

        public static bool UpdateConfig(string filePath, string key, object value)
        {
            try
            {
                // If Load returns null because the file is missing or unreadable, the indexer
                // below throws and the method returns false, so this cannot create a new file.
                var config = Load(filePath);
                config[key] = value;
                return Save(filePath, config);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Could not update configuration: " + filePath);
                return false;
            }
        }

        public static bool RemoveConfig(string filePath, string key)
        {
            try
            {
                var config = Load(filePath);
                config.Remove(key);
                return Save(filePath, config);
            }
            catch (Exception ex)
            {
                Log.Exception(ex, "Could not remove configuration: " + filePath);
                return false;
            }
        }
    }
}
