using System;
using System.IO;
using System.Threading;
using DRADEDEX;

/// <summary>
/// The launcher's part, in its shortest form: Init, InitDownload or InitFix, then Update every
/// 100 ms until everything is finished (1111) or an error code (99901 to 99904) comes back.
/// Usage: Launcher WORK_FOLDER [--url URL] [--repair] [--speed KB/s] [--channel N] [--voice N]
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: Launcher WORK_FOLDER [--url URL] [--repair] [--speed KB/s] [--channel N] [--voice N]");
            return 1;
        }
        string workFolder = Path.GetFullPath(args[0]);
        string url = Option(args, "--url", "http://127.0.0.1:8000/");
        bool repair = Array.IndexOf(args, "--repair") >= 0;

        GameProcess process = GameProcess.Instance;
        process.InitChannel(int.Parse(Option(args, "--channel", "0")));
        process.Init(Path.Combine(workFolder, "cache"), url, "1.0.1", Path.Combine(workFolder, "client"), "1.0.0", url + "client/");
        // The voice is stored in the settings that Init has just loaded.
        process.InitVoiceChannel(int.Parse(Option(args, "--voice", "2")));
        if (Option(args, "--speed", null) != null)
        {
            process.SetDownloadSpeed(int.Parse(Option(args, "--speed", null)));
        }
        if (repair)
        {
            process.InitFix();
        }
        else
        {
            process.InitDownload();
        }

        bool confirmed = false;
        DateTime nextPrint = DateTime.MinValue;
        int status;
        while (true)
        {
            status = process.Update();
            if (status == 1111 || status >= 99901)
            {
                break;
            }
            // The hundreds pair is the resource state: 5 is WaitPlayerInteract, the player's go-ahead.
            if (repair && !confirmed && status / 100 % 100 == 5)
            {
                Console.WriteLine("damaged files: " + string.Join(", ", process.GetErrorFiles()));
                process.NextState();
                confirmed = true;
            }
            if (DateTime.Now >= nextPrint)
            {
                Console.WriteLine("status {0}  {1}/{2} bytes  {3:P0}  {4:F0} B/s  {5:F0} s left", status, process.CurrentSize(), process.TotalSize(), process.ProgressPercent(), process.CurrentSpeed(), process.EstimatedTime());
                nextPrint = DateTime.Now.AddSeconds(1);
            }
            Thread.Sleep(100);
        }
        Console.WriteLine("status {0}", status);
        process.Release();
        return status == 1111 ? 0 : 1;
    }

    private static string Option(string[] args, string name, string defaultValue)
    {
        int index = Array.IndexOf(args, name);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : defaultValue;
    }
}
