/*
 * Keeps string settings in memory as key/value pairs and mirrors them to a plain-text file under
 * the user's home folder. The constructor works out the file path and loads it at once, so each
 * new instance starts with either the file's contents or two defaults. Callers change values with
 * UpdateSetting and must call SaveConfig to persist them. SaveConfig makes the folder and an empty
 * file first when needed, then rewrites the whole file from the table. Failures are written to the
 * console and are not thrown to the caller.
 */
using System;
using System.Collections;
using System.IO;

namespace WelteDex
{
    class Config
    {
        public string homePath;
        public string configFolder;
        public string configFileName;
        public string configFilePath;
        public Hashtable configTable;

        public Config()
        {
            // Unix-like platforms read HOME; elsewhere the home drive and home path variables are
            // joined into one path.
            homePath = (Environment.OSVersion.Platform == PlatformID.Unix ||
                       Environment.OSVersion.Platform == PlatformID.MacOSX)
                       ? Environment.GetEnvironmentVariable("HOME")
                       : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

            // The folder ends in a slash so the file name can be appended directly to build
            // configFilePath.
            configFolder = homePath + "/.rtudownloader/";
            configFileName = "config.ini";

            configFilePath = configFolder + configFileName;
            configTable = new Hashtable();
            LoadConfig();
        }

        public void SaveConfig()
        {
            Console.WriteLine("Saving Config...");
            try
            {
                if (!File.Exists(configFilePath))
                {
                    CreateConfigFile();
                }

                string fileText = string.Empty;
                foreach (string key in configTable.Keys)
                {
                    // Each entry becomes one "key=value" line. Hashtable order is not defined, so
                    // lines may come out in any order. The whole text is built first and then
                    // written once, replacing the previous file.
                    fileText = fileText + key + "=" + (string)configTable[key] + "\n";
                }
                File.WriteAllText(configFilePath, fileText);
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("File not found for writing");
            }
            catch (Exception e)
            {
                Console.WriteLine("Bad: " + e);
            }
        }

        public void LoadConfig()
        {
            try
            {
                if (File.Exists(configFilePath))
                {
                    Console.WriteLine("Using configuration file: " + configFilePath);
                    Console.WriteLine("Found Config File - Loading...");
                    using (StreamReader reader = new StreamReader(configFilePath))
                    {
                        string line = string.Empty;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Only the first two parts are used. A line without "=" makes index 1
                            // fail, and the catch below then stops reading the remaining lines. A
                            // value that contains "=" keeps only the text up to its next "=".
                            string[] paramDetails = line.Split("=", StringSplitOptions.None);
                            // Going through UpdateSetting means a key repeated later in the file
                            // overwrites the earlier value.
                            UpdateSetting(paramDetails[0], paramDetails[1]);
                        }
                    }
                }
                else {
                    Console.WriteLine("Did not find config file - Loading Defaults...");
                    // Defaults are held only in memory, and no file is written until SaveConfig
                    // runs. The literal "null" string is what NetworkConn.GetRootURL treats as
                    // unset.
                    UpdateSetting("defaultSavePath", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    UpdateSetting("downloadURL", "null");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not load config");
                Console.WriteLine(e);
            }
        }

        public void UpdateSetting(string param, string value)
        {
            // Hashtable.Add throws on an existing key, so the check picks assignment for known
            // keys and keeps one entry per key.
            if (configTable.ContainsKey(param))
            {
                configTable[param] = value;
            }
            else
            {
                configTable.Add(param, value);
            }
        }

        public string GetSetting(string param)
        {
            if (configTable.ContainsKey(param))
            {
                // Returns null both for a missing key and for a stored value that is not a string.
                return configTable[param] as string;
            }
            return null;
        }

        public void CreateConfigFile()
        {
            // If creating the folder fails, the error is logged and the file write below is still
            // attempted.
            if (!Directory.Exists(configFolder))
            {
                try
                {
                    Directory.CreateDirectory(configFolder);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cound not create config folder.");
                    Console.WriteLine(e);
                }
            }
            if (!File.Exists(configFilePath))
            {
                try
                {
                    // An empty file is created so that SaveConfig's later WriteAllText targets an
                    // existing path.
                    File.WriteAllText(configFilePath, "");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Cound not create new config file.");
                    Console.WriteLine(e);
                }
            }
        }
    }
}
