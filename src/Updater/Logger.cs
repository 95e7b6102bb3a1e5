/*
 * Writes timestamped lines to a log file in a folder under local app data. Initialize must run
 * before Log, because Log writes to the path that Initialize sets. Every file error is swallowed.
 */
using System;
using System.IO;

namespace Updater;

public static class Logger
{
    private static string? _logPath;

    public static string GetAppDataPath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sokoban");
    }

    public static void Initialize()
    {
        _logPath = Path.Combine(GetAppDataPath(), "Updater.log");

        // Clear log file at startup
        try
        {
            Directory.CreateDirectory(GetAppDataPath());
            // Deleting the old file means each run's log holds only that run's lines.
            if (File.Exists(_logPath)) File.Delete(_logPath);
            Log("Inicializováno");
        }
        catch (Exception)
        { /* ignore */ }
    }

    public static void Log(string record)
    {
        try
        {
            File.AppendAllText(_logPath!, $"{DateTime.Now}: {record}{Environment.NewLine}");
        }
        catch (Exception)
        { /* ignore */ }
    }
}
