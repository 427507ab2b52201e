using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Converts each new flight-log text file in the watched folder to JSON and removes the text file
/// once the JSON is in place.
/// </summary>
class Program
{
    private static string folderToWatch;

    static void Main(string[] args)
    {
        // The watched folder must be given as the first argument.
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: FlightLogWatcher FOLDER");
            return;
        }
        folderToWatch = args[0];

        if (!Directory.Exists(folderToWatch))
        {
            Console.WriteLine($"The directory {folderToWatch} does not exist.");
            return;
        }

        Console.WriteLine($"Watching folder: {folderToWatch}");

        // Create a new FileSystemWatcher and set its properties.
        FileSystemWatcher watcher = new FileSystemWatcher
        {
            Path = folderToWatch,
            // Watch txt files
            Filter = "*.txt",
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName
        };

        // Add event handlers.
        watcher.Created += OnFileCreated;

        // Begin watching.
        watcher.EnableRaisingEvents = true;

        Console.WriteLine("Press 'q' to quit.");

        // Await specific character to stop
        while (Console.Read() != 'q') ;
    }
    
    private static void OnFileCreated(object sender, FileSystemEventArgs e)
    { 
        var processingFolder = Path.Combine(folderToWatch, "Processing");

        // sleep for 15 seconds for file to be closed
        System.Threading.Thread.Sleep(15000);
        
        try{
            string fileName = Path.GetFileName(e.FullPath);
            // For example, "flight1.txt" gives "flight1", so the output is
            // Processing/flight1.json.
            string fileNameWithoutText = Path.GetFileNameWithoutExtension(fileName);
            string outputFile = Path.Combine(processingFolder, fileNameWithoutText + ".json");
            
            // Prepare the parser container to be run on the host machine
            ProcessStartInfo processStartInfo = new ProcessStartInfo("docker")
            {
                // Use CreateNoWindow to avoid a window popping up
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            processStartInfo.ArgumentList.Add("run");
            processStartInfo.ArgumentList.Add("--rm");
            processStartInfo.ArgumentList.Add("-v");
            // The log's own folder is mounted at /tmp, so the container reads the file as
            // /tmp/{fileName}.
            processStartInfo.ArgumentList.Add($"{Path.GetDirectoryName(e.FullPath)}:/tmp");
            processStartInfo.ArgumentList.Add("pf");
            processStartInfo.ArgumentList.Add($"/tmp/{fileName}");
    
            Directory.CreateDirectory(processingFolder);

            // Execute command on host and write its output to the processing folder
            using Process process = Process.Start(processStartInfo);
            using (FileStream output = File.Create(outputFile))
            {
                // Reading all output before waiting keeps the parser from blocking on a full pipe.
                process.StandardOutput.BaseStream.CopyTo(output);
            }
            process.WaitForExit();
            // A failed parse keeps the text file, and its output stays in the processing folder
            if (process.ExitCode != 0)
            {
                throw new Exception($"docker exited with code {process.ExitCode}");
            }

            // Move the file to the destination folder
            File.Move(outputFile, Path.Combine(Path.GetDirectoryName(e.FullPath), fileNameWithoutText + ".json"));
            
            // Delete txt file
            File.Delete(e.FullPath);
        }
        catch (Exception ex)
        {
            // Any failure skips the deletion, so the text file stays in place.
            Console.WriteLine("Error: " + ex.Message);
        }
    }
}
