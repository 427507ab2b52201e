/*
 * Tests the built FlightLogWatcher executable end to end by launching it as a child process with
 * one folder argument and a chosen PATH, so each test controls which docker the watcher can run.
 * Start redirects the child's input and output, and NextLine reads its output one line at a time
 * with a timeout. Each test checks the printed lines, writes .txt logs into a fresh temp folder,
 * then inspects the .json results or the error line. Dispose kills the process after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

// Runs the built watcher as its own process, with the docker stand-in from stubs/
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Resolved four directories above the test binaries; putting it first on PATH makes its docker
    /// win over any installed one.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    private Process process;

    private void Start(string folder, string path)
    {
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FlightLogWatcher"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        info.ArgumentList.Add(folder);
        // PATH is replaced, not extended, so with only a temp folder in it the script written
        // there is the only docker found.
        info.Environment["PATH"] = path;
        process = Process.Start(info);
    }

    private void StartWatching(string folder, string path)
    {
        Start(folder, path);
        Assert.Equal($"Watching folder: {folder}", NextLine());
        Assert.Equal("Press 'q' to quit.", NextLine());
    }

    // Gives up after a minute and a half
    private string NextLine()
    {
        var line = process.StandardOutput.ReadLineAsync();
        // Wait returns false after 90 seconds, so a silent watcher fails the test instead of
        // hanging it.
        Assert.True(line.Wait(90000));
        return line.Result;
    }

    private static string[] JsonLines(string file)
    {
        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(file));
        // Expects the JSON root to hold a lines array of strings, compared in order with the lines
        // written.
        return json.RootElement.GetProperty("lines").EnumerateArray().Select(line => line.GetString()).ToArray();
    }

    public void Dispose()
    {
        // Runs after each test, so a watcher that never quit is still stopped.
        process.Kill();
        process.Dispose();
    }

    [Fact]
    public void MissingFolderIsReportedAndEnds()
    {
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Start(missing, Environment.GetEnvironmentVariable("PATH"));

        Assert.Equal($"The directory {missing} does not exist.", NextLine());
        Assert.True(process.WaitForExit(10000));
    }

    [Fact]
    public void NewLogsBecomeJsonThenQuitEnds()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        StartWatching(folder, Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));

        string[] first = { "10:00 takeoff", "10:42 landing" };
        // The embedded quotes must be escaped in the JSON and read back unchanged.
        string[] second = { "11:30 \"go around\"" };
        File.WriteAllLines(Path.Combine(folder, "flight1.txt"), first);
        File.WriteAllLines(Path.Combine(folder, "flight2.txt"), second);

        // Each log is deleted last, once its JSON is in place
        for (int i = 0; i < 90 && Directory.GetFiles(folder, "*.txt").Length > 0; i++)
        {
            // Polls once a second for up to 90 seconds until no .txt file remains.
            Thread.Sleep(1000);
        }
        Assert.Empty(Directory.GetFiles(folder, "*.txt"));
        Assert.Equal(first, JsonLines(Path.Combine(folder, "flight1.json")));
        Assert.Equal(second, JsonLines(Path.Combine(folder, "flight2.json")));

        process.StandardInput.WriteLine("q");
        Assert.True(process.WaitForExit(10000));
    }

    [Fact]
    public void FailedConversionKeepsTheLog()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // A docker whose parse fails partway
        string bin = Directory.CreateTempSubdirectory().FullName;
        string docker = Path.Combine(bin, "docker");
        // Prints an unterminated JSON fragment and exits with status 1, giving the watcher both
        // bad output and a failed exit.
        File.WriteAllText(docker, "#!/bin/sh\necho '{\"file\": '\nexit 1\n");
        File.SetUnixFileMode(docker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        StartWatching(folder, bin);
        File.WriteAllText(Path.Combine(folder, "flight.txt"), "10:00 takeoff");

        // The first line after the greeting must be an error, and the log must stay with no JSON
        // written.
        Assert.StartsWith("Error:", NextLine());
        Assert.True(File.Exists(Path.Combine(folder, "flight.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "flight.json")));
    }
}
