// Stand-in for the Crestron SDK's console, error log and file info (Crestron.SimplSharp), holding only what src/ calls.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string line)
        {
            Console.WriteLine(line);
        }
    }

    /// <summary>
    /// In this stub errors go to standard error, while the SDK's ErrorLog writes them to the
    /// control system's error log.
    /// </summary>
    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine("ERROR " + message);
        }

        public static void Exception(string message, Exception ex)
        {
            Console.Error.WriteLine("EXCEPTION " + message + " : " + ex.Message);
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    public class FileInfo
    {
        public FileInfo(string path)
        {
            Exists = System.IO.File.Exists(path);
        }

        public bool Exists { get; }
    }
}
