using System;

namespace Common;

/// <summary>
/// The program's start: parses the launch options and dispatches to the job they ask for.
/// </summary>
public static class AppLauncher
{
    public static int Run(string[] args)
    {
        var options = LaunchOptions.Parse(args);
        return 0;
    }
}
