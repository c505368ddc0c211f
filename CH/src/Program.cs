/*
 * Fills the shared game title fields, then passes the command-line arguments to the common
 * launcher.
 */
using System;
using Common;

namespace CH
{
    internal static class Program
    {
        /// <summary>
        /// Runs the main thread in a single-threaded COM apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            GameInfo.Title = "Contract Hunters";
            GameInfo.TitleUpper = "CONTRACT HUNTERS";
            GameInfo.TitleSuffix = "";
            GameInfo.MainMenuTitleLines = new[] { "CONTRACT", "HUNTERS" };

            AppLauncher.Run(args);
        }
    }
}
