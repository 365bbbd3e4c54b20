using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PortableDevices.Tests
{
    public class BackupRunTests : IDisposable
    {
        /// <summary>
        /// The 678 milliseconds make the date asserts require the copy to keep the device date to
        /// the millisecond.
        /// </summary>
        private static readonly DateTime Date = new DateTime(2020, 1, 2, 3, 4, 5, 678, DateTimeKind.Utc);
        private readonly Backup _backup = new Backup();
        private readonly string _phone;

        public BackupRunTests()
        {
            // The friendly name, not the folder name, becomes the top folder under the
            // destination, as the expected paths show.
            _phone = _backup.Device("phone", "Phone");
        }

        public void Dispose()
        {
            _backup.Dispose();
        }

        [Fact]
        public void BacksUpEveryFileWithItsDeviceDateAndLogsTheOutput()
        {
            Backup.PutFile(_phone, "Internal storage/Documents/a.txt", "alpha", Date);
            // The NUL and U+00FF (two bytes in the UTF-8 that WriteAllText writes) make the byte
            // comparison check a binary copy.
            Backup.PutFile(_phone, "Internal storage/Music/b.bin", "bravo\0\u00ff", Date.AddDays(1));

            var run = _backup.Run(_backup.Dest);

            Assert.Equal(File.ReadAllBytes(Path.Combine(_phone, "Internal storage/Documents/a.txt")), File.ReadAllBytes(_backup.Out("Phone/Internal storage/Documents/a.txt")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(_phone, "Internal storage/Music/b.bin")), File.ReadAllBytes(_backup.Out("Phone/Internal storage/Music/b.bin")));
            Assert.Equal(Date, File.GetLastWriteTimeUtc(_backup.Out("Phone/Internal storage/Documents/a.txt")));
            Assert.Equal(Date.AddDays(1), File.GetLastWriteTimeUtc(_backup.Out("Phone/Internal storage/Music/b.bin")));
            // Folders examined counts the storage and both folders: Internal storage, Documents
            // and Music make 3. Paths print with backslashes even on this host.
            Assert.Equal(new[] { "Phone", @"(Copied) Phone\Internal storage\Documents\a.txt", @"(Copied) Phone\Internal storage\Music\b.bin", "2 Copied", "3 Folders examined" }, run.Lines);
            // The single .Log file in the run's working folder must hold exactly what went to
            // standard output and standard error.
            Assert.Equal(run.Output, Assert.Single(run.Logs));
        }

        [Fact]
        public void ReRunSkipsUnchangedFilesAndCopiesChangedOnes()
        {
            Backup.PutFile(_phone, "S/same.txt", "same", Date);
            string changed = Backup.PutFile(_phone, "S/changed.txt", "old", Date);
            Backup.PutFile(_phone, "S/shrunk.txt", "longer content", Date);
            _backup.Run(_backup.Dest);
            // changed.txt gets new bytes and a later date; shrunk.txt keeps its date and only its
            // size drops, so the size alone must trigger its copy.
            Backup.PutFile(_phone, "S/changed.txt", "new!", Date.AddHours(1));
            Backup.PutFile(_phone, "S/shrunk.txt", "short", Date);

            // ResLevelMax=6 raises the output so that the per-file skip line of same.txt is
            // printed.
            var run = _backup.Run(_backup.Dest, "ResLevelMax=6");

            Assert.Contains(@"(Skip exists sam siz & dat) Phone\S\same.txt", run.Lines);
            Assert.Contains("1 Skipped, existing with same size and stamp", run.Lines);
            Assert.Contains(@"(Copied) Phone\S\changed.txt", run.Lines);
            Assert.Equal("new!", File.ReadAllText(_backup.Out("Phone/S/changed.txt")));
            Assert.Equal(Date.AddHours(1), File.GetLastWriteTimeUtc(_backup.Out("Phone/S/changed.txt")));
            Assert.Equal("short", File.ReadAllText(_backup.Out("Phone/S/shrunk.txt")));
        }

        [Fact]
        public void CompareSwitchesDecideOverExistingFiles()
        {
            Backup.PutFile(_phone, "S/unchanged.txt", "unchanged", Date);
            Backup.PutFile(_phone, "S/resized.txt", "short", Date);
            Backup.PutFile(_phone, "S/redated.txt", "abcd", Date);
            _backup.Run(_backup.Dest);
            // After the first run, resized.txt differs in size and date, redated.txt only in date
            // and bytes (4 bytes either way), and unchanged.txt not at all.
            Backup.PutFile(_phone, "S/resized.txt", "much longer", Date.AddHours(1));
            Backup.PutFile(_phone, "S/redated.txt", "wxyz", Date.AddHours(1));

            // With IgnoreSize an existing file is skipped although its size and date both differ,
            // so the old content stays.
            Assert.Contains(@"(Skip exists) Phone\S\resized.txt", _backup.Run(_backup.Dest, "IgnoreSize").Lines);
            Assert.Equal("short", File.ReadAllText(_backup.Out("Phone/S/resized.txt")));

            // IgnoreStamp goes by size only: redated.txt, same size but a later date, is skipped
            // and keeps abcd.
            Assert.Contains(@"(Skip exists sam siz) Phone\S\redated.txt", _backup.Run(_backup.Dest, "IgnoreStamp").Lines);
            Assert.Equal("abcd", File.ReadAllText(_backup.Out("Phone/S/redated.txt")));

            // For the count of two binary-equal files to hold, these must be unchanged.txt and
            // resized.txt, whose copy the IgnoreStamp run, seeing another size, brought up to
            // date; redated.txt has the same size but other bytes, so it is copied.
            var overrule = _backup.Run(_backup.Dest, "OverruleStamp");
            Assert.Contains(overrule.Lines, line => line.StartsWith(@"(Cmp: bin equ") && line.EndsWith(@"Phone\S\unchanged.txt"));
            Assert.Contains("2 Compared binary equal", overrule.Lines);
            Assert.Equal("wxyz", File.ReadAllText(_backup.Out("Phone/S/redated.txt")));

            // AlwaysCopy copies even a file that matches in size, date and content.
            Assert.Contains(@"(Copied) Phone\S\unchanged.txt", _backup.Run(_backup.Dest, "AlwaysCopy").Lines);
        }

        [Fact]
        public void ExclMasksLeaveFoldersAndFilesOut()
        {
            Backup.PutFile(_phone, "S/thumbcache/sub/t.jpg", "t", Date);
            Backup.PutFile(_phone, "S/scratch.tmp", "tmp", Date);
            Backup.PutFile(_phone, "S/mycache", "kept", Date);

            // The trailing backslash makes *cache* match folders only: thumbcache and everything
            // below it stay out, while the file mycache is copied; *.tmp drops scratch.tmp.
            var run = _backup.Run(_backup.Dest, "Excl", @"*cache*\", "*.tmp");

            Assert.False(Directory.Exists(_backup.Out("Phone/S/thumbcache")));
            Assert.False(File.Exists(_backup.Out("Phone/S/scratch.tmp")));
            Assert.Equal("kept", File.ReadAllText(_backup.Out("Phone/S/mycache")));
            // Only S counts as examined, since the excluded thumbcache folder is not counted.
            Assert.Equal(new[] { "Phone", @"(Copied) Phone\S\mycache", "1 Copied", "1 Folders examined" }, run.Lines);

            var device = new PortableDevice(_phone);
            var names = new List<string>();
            device.Connect();
            device.GetContents(device, "Phone", null, new List<string> { "*.tmp" });
            // This walk has no masks and must still reach scratch.tmp, so the masks of the earlier
            // call do not stay with the device object.
            device.GetContents(device, "Phone", (d, parent, item, path) => names.Add(item.Name), new List<string>());
            Assert.Contains("scratch.tmp", names);
        }

        [Fact]
        public void AFileThatFailsIsReportedAndTheRestIsCopied()
        {
            Backup.PutFile(_phone, "S/a.txt", "a", Date);
            Backup.PutFile(_phone, "S/b.txt", "b", Date);
            // A folder in the place of a.txt's copy makes writing that one file fail.
            Directory.CreateDirectory(_backup.Out("Phone/S/a.txt"));

            var run = _backup.Run(_backup.Dest);

            Assert.Contains(run.Lines, line => line.StartsWith("**** Skipping ") && line.EndsWith(@"Phone\S\a.txt"));
            Assert.Contains("1 Exceptions", run.Lines);
            Assert.Equal("b", File.ReadAllText(_backup.Out("Phone/S/b.txt")));
        }

        [Fact]
        public void ResLevelMaxSetsTheOutputAndIsNoDestination()
        {
            Backup.PutFile(_phone, "S/a.txt", "a", Date);

            // ResLevelMax=0 must be read as a switch; taken as a second destination it would print
            // the usage and copy nothing.
            var first = _backup.Run(_backup.Dest, "ResLevelMax=0");
            var second = _backup.Run(_backup.Dest, "IgnoreSize", "ResLevelMax=0");

            Assert.Equal("a", File.ReadAllText(_backup.Out("Phone/S/a.txt")));
            // Even at level 0 the copied line is printed, and it is the only line holding a path.
            Assert.Equal(new[] { @"(Copied) Phone\S\a.txt" }, first.Lines.Where(line => line.Contains(@"\")));
            Assert.Contains("1 Skipped existing", second.Lines);
            // At level 0 the second run's skip shows only in the totals, with no per-file line.
            Assert.DoesNotContain(second.Lines, line => line.Contains(@"\"));
        }

        [Fact]
        public void FolderLinesAndLogFollowTheirSwitches()
        {
            Backup.PutFile(_phone, "S/a.txt", "a", Date);

            var plain = _backup.Run(_backup.Dest);
            var folders = _backup.Run(_backup.Dest, "IncludeFolderOutput", "ResLevelMax=7", "NoLog");

            Assert.DoesNotContain(plain.Lines, line => line.StartsWith("(folder)"));
            // Without NoLog the log repeats the output; each run's logs come from its own working
            // folder, so with NoLog none is found.
            Assert.Equal(plain.Output, Assert.Single(plain.Logs));
            Assert.Contains(@"(folder) Phone\S", folders.Lines);
            Assert.Empty(folders.Logs);
        }

        [Fact]
        public void UsageIsPrintedWithExitCodeOne()
        {
            var help = _backup.Run("/?");
            // Two destination folders are an error like /?: usage, exit code 1, and no destination
            // folder is created.
            var twoDestinations = _backup.Run(_backup.Dest, _backup.Dest + "2");

            Assert.Equal(1, help.ExitCode);
            Assert.Contains("[DestFolderRoot]", help.Output);
            Assert.Equal(1, twoDestinations.ExitCode);
            Assert.Contains("[DestFolderRoot]", twoDestinations.Output);
            Assert.False(Directory.Exists(_backup.Dest));
        }

        [Fact]
        public void PauseAtEndWaitsForAKey()
        {
            // The x on standard input is the key that ends the pause; the prompt must be the last
            // line printed.
            var run = _backup.RunWithInput("x", _backup.Dest, "PauseAtEnd");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Press any key to continue.", run.Lines.Last());
        }

        [Fact]
        public void ImageGetsItsCaptureDateHereAndOnTheDevice()
        {
            string image = Path.Combine(_phone, "S/IMG_0001.tif");
            Directory.CreateDirectory(Path.GetDirectoryName(image));
            // The image's file date is set to Date, which differs from the capture date it
            // carries.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IMG_0001.tif"), image);
            File.SetLastWriteTimeUtc(image, Date);
            var captured = new DateTime(2019, 6, 15, 5, 0, 0, DateTimeKind.Utc); // 10:30 at UTC+5:30

            // The capture date must replace Date on the copy and, through the device's property
            // command, on the device file, so the second run finds both equal in size and stamp.
            _backup.Run(_backup.Dest);
            var second = _backup.Run(_backup.Dest);

            Assert.Equal(captured, File.GetLastWriteTimeUtc(_backup.Out("Phone/S/IMG_0001.tif")));
            Assert.Equal(captured, File.GetLastWriteTimeUtc(image));
            Assert.Contains("1 Skipped, existing with same size and stamp", second.Lines);
        }
    }

    public class DeviceNameTests : IDisposable
    {
        private readonly Backup _backup = new Backup();

        public void Dispose()
        {
            _backup.Dispose();
        }

        private void DeviceWithFile(string folder, string friendlyName, string model = "", string serial = "")
        {
            Backup.PutFile(_backup.Device(folder, friendlyName, model, serial), "S/f.txt", folder, DateTime.UtcNow);
        }

        [Fact]
        public void DriveVolumesAreLeftOutAndANamelessDeviceTakesItsModel()
        {
            // A device whose friendly name looks like a drive root is left out, the nameless one
            // is backed up under its model, and Empty, having no storage, gives the No folders?
            // hint but not the No devices? one.
            DeviceWithFile("a", @"E:\", serial: "V1");
            DeviceWithFile("b", "", "Cam");
            _backup.Device("c", "Empty");

            var run = _backup.Run(_backup.Dest);

            Assert.Equal(new[] { "Cam" }, Directory.GetDirectories(_backup.Dest).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("b", File.ReadAllText(_backup.Out("Cam/S/f.txt")));
            Assert.DoesNotContain(run.Lines, line => line.Contains("E:"));
            Assert.Contains("No folders? Android: select MTP (or PTP) in connection mode notification", run.Lines);
            Assert.DoesNotContain("No devices? Android: select MTP (or PTP) in connection mode notification", run.Lines);
        }

        [Fact]
        public void SharedNamesGetTheSerialAndDriveVolumesStayOut()
        {
            // The two devices named Phone get their serials appended; the drive volume, with its
            // own serial, adds no third folder.
            DeviceWithFile("a", @"E:\", serial: "V1");
            DeviceWithFile("b", "Phone", serial: "P1");
            DeviceWithFile("c", "Phone", serial: "P2");

            var run = _backup.Run(_backup.Dest);

            Assert.Equal(new[] { "Phone_[P1]", "Phone_[P2]" }, Directory.GetDirectories(_backup.Dest).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Equal("c", File.ReadAllText(_backup.Out("Phone_[P2]/S/f.txt")));
            Assert.DoesNotContain(run.Lines, line => line.Contains("E:"));
        }

        [Fact]
        public void AFirstDeviceWithNoNameIsBackedUpUnderItsSerial()
        {
            // With neither name nor model the folder name is only the serial suffix.
            DeviceWithFile("a", "", "", "X1");

            var run = _backup.Run(_backup.Dest);

            Assert.Equal("a", File.ReadAllText(_backup.Out("_[X1]/S/f.txt")));
            Assert.DoesNotContain(run.Lines, line => line.StartsWith("No devices?"));
        }

        [Fact]
        public void NoDeviceIsReported()
        {
            // No device folder at all gives the single No devices? hint and nothing else.
            var run = _backup.Run(_backup.Dest);

            Assert.Equal(new[] { "No devices? Android: select MTP (or PTP) in connection mode notification" }, run.Lines);
        }
    }
}
