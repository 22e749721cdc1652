/*
 * Appends timestamped lines to a per-user log file in roaming application data; every failure is
 * swallowed, so logging never throws into the caller.
 */
using System;
using System.IO;

namespace ObneTix.Navisworks
{
    public static class Logger
    {
        static string LogFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"ObneTix\plugin_log.txt");

        public static void Log(string message)
        {
            try
            {
                // Creating the folder on every call covers a folder deleted after startup;
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                File.AppendAllText(LogFilePath, $"{DateTime.Now}: {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }
    }
}
