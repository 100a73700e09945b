/*
 * Holds the agent's settings in one shared static object that is loaded from and saved to
 * cfg/config.json under the program's base directory.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace SNMPAgent
{
    public static class ServerConfig
    {
        public static ConfigData ConfData = new ConfigData();

        private static string MainConfPath => GetServerDir() + "cfg/config.json";

        public static string GetServerDir()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static void ReadMainConf()
        {
            // A missing file throws before the assignment, so the old settings stay; a file
            // holding only null leaves ConfData null.
            ConfData = JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(MainConfPath));
        }

        public static void WriteMainConf()
        {
            File.WriteAllText(MainConfPath, JsonConvert.SerializeObject(ConfData, Formatting.Indented));
        }
    }
}
