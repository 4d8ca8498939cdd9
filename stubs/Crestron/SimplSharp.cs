/*
 * Stand-in for the SIMPL# runtime of the controller: its console and its application folder. It
 * is not the real runtime; it holds only what this project's code calls.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    /// <summary>
    /// The controller's application folder; its "user" subfolder holds the debug file flags and
    /// saved values. Taken from the SOLNOTEC_APP_FOLDER environment variable, else the current folder.
    /// </summary>
    public static class ApplicationFolder
    {
        public const string Variable = "SOLNOTEC_APP_FOLDER";

        public static string Root {
            get {
                string folder = Environment.GetEnvironmentVariable(Variable);
                return string.IsNullOrEmpty(folder) ? System.IO.Directory.GetCurrentDirectory() : folder;
            }
        }

        /// <summary>A subfolder of the application folder, e.g. "user".</summary>
        public static string Sub(string name) { return System.IO.Path.Combine(Root, name); }
    }
}
