using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built watcher as its own process, as a person would start it.
/// </summary>
public class ProgramTests
{
    // Starts the program's app host on a folder with the given PATH
    private static Process Start(string folder, string path)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FlightLogWatcher"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        info.ArgumentList.Add(folder);
        info.Environment["PATH"] = path;
        return Process.Start(info);
    }

    // Reads the program's next line, giving up after a minute and a half
    private static string NextLine(Process process)
    {
        var line = process.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(90000), "the program printed nothing");
        return line.Result;
    }

    [Fact]
    public void MissingFolderIsReportedAndEnds()
    {
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        using Process process = Start(missing, Environment.GetEnvironmentVariable("PATH"));

        Assert.Equal($"The directory {missing} does not exist.", NextLine(process));
        Assert.True(process.WaitForExit(10000));
    }
}
