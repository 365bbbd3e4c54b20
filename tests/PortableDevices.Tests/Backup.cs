using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace PortableDevices.Tests
{
    /// <summary>
    /// Device folders for the WPD stand-in, a destination folder, and runs of PortableDevices.exe
    /// under mono as its users start it, each run in a working folder of its own and in a time zone
    /// other than UTC (UTC+5:30), so that local and UTC dates differ.
    /// </summary>
    public sealed class Backup : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "PortableDevices.Tests", Guid.NewGuid().ToString("N"));
        public readonly string Devices;
        private int _runs;

        public Backup()
        {
            Devices = Path.Combine(Root, "devices");
            Directory.CreateDirectory(Devices);
        }

        public string Dest
        {
            get { return Path.Combine(Root, "out"); }
        }

        /// <summary> A device folder with its device.ini; returns the folder. </summary>
        public string Device(string folder, string friendlyName, string model = "", string serial = "")
        {
            string path = Path.Combine(Devices, folder);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "device.ini"), "FriendlyName=" + friendlyName + "\nModel=" + model + "\nSerialNumber=" + serial + "\n");
            return path;
        }

        /// <summary> A file below a device folder, with its date modified. </summary>
        public static string PutFile(string device, string relativePath, string text, DateTime dateUtc)
        {
            string path = Path.Combine(device, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            File.SetLastWriteTimeUtc(path, dateUtc);
            return path;
        }

        public string Out(string relativePath)
        {
            return Path.Combine(Dest, relativePath);
        }

        public Result Run(params string[] args)
        {
            return RunWithInput(null, args);
        }

        public Result RunWithInput(string input, params string[] args)
        {
            string workFolder = Path.Combine(Root, "run" + ++_runs);
            Directory.CreateDirectory(workFolder);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PortableDevices.exe");
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(arg => "'" + arg + "'")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workFolder,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["WPD_DEVICES"] = Devices;
            start.EnvironmentVariables["TZ"] = "Asia/Kolkata";
            using (Process process = Process.Start(start))
            {
                if (input != null) process.StandardInput.Write(input);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "PortableDevices.exe did not end");
                string[] logs = Directory.GetFiles(workFolder, "*.Log");
                return new Result
                {
                    ExitCode = process.ExitCode,
                    Output = output + error.Result,
                    Lines = output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries),
                    Logs = logs.Select(File.ReadAllText).ToArray(),
                };
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
            public string[] Lines;
            /// <summary> The text of each .Log file written in the run's working folder. </summary>
            public string[] Logs;
        }
    }
}
