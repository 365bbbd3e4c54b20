/*
 * Command-line tool that copies every connected portable device under a local root folder, one
 * subfolder per device name. Main removes the switches it recognizes from the argument list, takes
 * everything after Excl as exclude masks and accepts at most one remaining argument as the root. A
 * first pass over the devices checks names for blanks or duplicates to decide whether serials are
 * appended. A second pass walks each device with DisplayFolderItemCallBack, which downloads each
 * file, prints its outcome by level and counts it in GlobalStat for the per-device summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;

namespace PortableDevices
{
 class Program
 {
  /// <summary> defaults and pseudo constants </summary>
  private static string BaseDir = "C:\\MTP_Devices\\";
  /// <summary>
  /// Copy modes passed to DownloadFile; Main sets at most one of them.
  /// </summary>
  private static bool AlwaysCopy = false;
  private static bool IgnoreSize = false;
  private static bool IgnoreStamp = false;
  private static bool OverruleStamp = false;
  /// <summary>
  /// Outcomes whose status code exceeds this level are not printed, though they are still counted.
  /// </summary>
  private static int reslevelMAX = 5;
  /// <summary>
  /// Folder lines are hidden unless IncludeFolderOutput is given.
  /// </summary>
  private static bool ignoreFolderOutput = true;
  private static bool NoLog = false;

  /// <summary>
  /// The executable's name without extension, used for the log file name and in the help text.
  /// </summary>
  private static string APP = System.IO.Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
  /// <summary>
  /// The log name is fixed once at startup, so all lines of one run go to one file.
  /// </summary>
  private static string LogFile = APP + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".Log";
  /// <summary>
  /// Nine counters indexed by status plus one, so EXCEPTIONMISS (-1) lands at 0 and FOLDER (7) at
  /// 8.
  /// </summary>
  private static int[] GlobalStat = new int[9];

  /// <summary> exclude masks given after Excl </summary>
  private static List<string> ExclMask = new List<string>();

  /// <summary>
  /// Values 0 to 6 equal DownloadFile's return codes; -1 and 7 are set by the callback. The numeric
  /// order is what ResLevelMax filters on.
  /// </summary>
  private enum EnumStatus
  {
   EXCEPTIONMISS = -1,
   COPIED = 0,
   TARGETEXIST = 1,
   TARGETEXIST_SAMESIZE = 2,
   BINARYEQUAL = 3,
   BINARYEQUALNEWER = 4,
   BINARYEQUALANDBAD = 5,
   SKIP = 6,
   FOLDER = 7
  }

  /// <summary>
  /// Case-insensitively finds and removes the first matching argument, so each switch is consumed
  /// and not seen again by later parsing.
  /// </summary>
  private static bool CheckListLow(ref List<string> TheList, string Item)
  {
   int Found = TheList.FindIndex(x => x.Equals(Item, StringComparison.OrdinalIgnoreCase));
   if (Found < 0) return false;
   TheList.RemoveAt(Found);
   return true;
  }

  /// <summary>
  /// Accepts a switch bare or prefixed with / or -, so "nolog", "/NoLog" and "-NOLOG" all match.
  /// </summary>
  private static bool CheckListLowSwitch(ref List<string> TheList, string Item)
  {
   if (CheckListLow(ref TheList, Item) || CheckListLow(ref TheList, '/' + Item)) return true;
   return CheckListLow(ref TheList, '-' + Item);
  
  }

  /// <summary>
  /// Prints usage and ends the process with exit code 1.
  /// </summary>
  private static void Help()
  {
   Console.WriteLine(APP + "  see http://tools.example/wordpress/?p=1668");
   Console.WriteLine(APP + " [DestFolderRoot] [NoLog] [IncludeFolderOutput]");
   Console.WriteLine("       [AlwaysCopy|IgnoreSize|IgnoreStamp|OverruleStamp] [ResLevelMax=n] [/?]");
   Console.WriteLine("       [Excl {<Folder>\\ | <File>}]");
   Console.WriteLine("   DestFolderRoot, Default C:\\MTP_Devices\\");
   Console.WriteLine("   NoLog, Default a log file is created apart from the console output");
   Console.WriteLine("   IncludeFolderOutput : if set include lines with folder names");
   Console.WriteLine("   ResLevelMax= : defines the amount of output. Default=5");
   Console.WriteLine("     0 or higher: include (Copied)");
   Console.WriteLine("     1 or higher: include (Skip exists)");
   Console.WriteLine("     2 or higher: include (Skip exists sam siz)");
   Console.WriteLine("     3 or higher: include (Cmp: bin equ)");
   Console.WriteLine("     4 or higher: include (Cmp: bin equ older on device)");
   Console.WriteLine("     5 or higher: include (Wrong size reported by WPD, bin equ)");
   Console.WriteLine("     6 or higher: include (Skip exists sam siz & dat)");
   Console.WriteLine("   PauseAtEnd : Yes you guessed it....");
   Console.WriteLine(" The next flags are mutually exclusive, checked in this order (default NONE)");
   Console.WriteLine("   AlwaysCopy : Always copy");
   Console.WriteLine("   IgnoreSize : Skip if file exist, ignore size");
   Console.WriteLine("   IgnoreStamp : Skip if same size, ignore stamp");
   Console.WriteLine("   OverruleStamp : Binary compare even if size and stamps matches");
   Console.WriteLine(" Excl the rest is seen as exclude masks list, e.g. *cache*\\ *.tmp");
   Environment.Exit(1);
  }


  static void Main(string[] args)
  {    
   List<string> TheParams = new List<string>(args);
   // "?" anywhere in the arguments shows help and exits before anything else runs.
   if (CheckListLowSwitch(ref TheParams, "?")) Help();
   if (CheckListLowSwitch(ref TheParams, "includeFolderOutput")) ignoreFolderOutput = false;
   if (CheckListLowSwitch(ref TheParams, "NoLog")) NoLog = true;
   bool bPause = CheckListLowSwitch(ref TheParams, "PauseAtEnd");
   // The else-if chain consumes only the first mode found in this order; a second mode stays in
   // the list and is then treated as a remaining argument.
   if (CheckListLowSwitch(ref TheParams, "AlwaysCopy")) AlwaysCopy = true;
   else if (CheckListLowSwitch(ref TheParams, "IgnoreSize")) IgnoreSize = true;
   else if (CheckListLowSwitch(ref TheParams, "IgnoreStamp")) IgnoreStamp = true;
   else if (CheckListLowSwitch(ref TheParams, "OverruleStamp")) OverruleStamp = true;

   // Scans backwards so RemoveAt and RemoveRange never shift entries not yet visited.
   for (int i = TheParams.Count - 1; i >= 0; i--)
   {
    string Item = TheParams[i];
    // A leading / or - is dropped before matching ResLevelMax= and Excl.
    Item = Item[0] == '/' || Item[0] == '-' ? Item.Substring(1) : Item;
    // The length test requires at least one character after the "="; a value that does not parse
    // leaves the level at 0.
    if (12 < Item.Length && string.Compare(Item.Substring(0, 12), "reslevelMAX=", true) == 0)
    {
     int.TryParse(Item.Substring(12), out reslevelMAX);
     // Any negative level becomes -1, which prints only exception lines.
     if (reslevelMAX < 0) reslevelMAX = -1;      
     TheParams.RemoveAt(i);
    }
    if (string.Compare(Item, "Excl", true) == 0)
    {
     // Everything after Excl becomes masks and is removed along with Excl, e.g. "Excl *cache*\
     // *.tmp".
     ExclMask.AddRange(TheParams.GetRange(i + 1, TheParams.Count - i - 1));
     TheParams.RemoveRange(i, TheParams.Count - i);
    }     
   }   
   // More than one leftover argument shows help; exactly one becomes the root folder.
   if (1 < TheParams.Count) Help();
   if (1 == TheParams.Count) BaseDir = TheParams[0];
   // Ensures exactly one trailing backslash: "D:\Backup" and "D:\Backup\" both become
   // "D:\Backup\". The leading "\\" of a network path such as "\\server\share" stays.
   BaseDir = (BaseDir.StartsWith("\\\\") ? "\\" : "") + (BaseDir + "\\").Replace("\\\\", "\\");

   // New transfer code using MTP
   PortableDeviceCollection devices;
   devices = new PortableDeviceCollection();
   devices.Refresh();

   // One flag decides for all devices: any blank or repeated name makes every device folder carry
   // its serial.
   bool AddDevNameSerial = false;
   List<string>  CheckNameDupes = new List<string>();
   foreach (var device in devices)
   {
    device.Connect();
    string sDevName = device.FriendlyName(false);
    if (sDevName.Length != 3 || sDevName.Substring(1, 2) != ":\\") // if friendlyname not a drive letter
    {
     // The break ends the first pass early and leaves that device open; Connect in the second pass
     // then returns at once.
     if(sDevName == "" || 0 <= CheckNameDupes.IndexOf(sDevName))
     { AddDevNameSerial = true; CheckNameDupes.Add(sDevName); break; }
     else
      CheckNameDupes.Add(sDevName);
    }  
    device.Disconnect();
   }

   foreach (var device in devices)
   {
    // Counters restart for each device so every summary covers one device only.
    GlobalStat = new int[9];
    device.Connect();
    string sDevName = device.FriendlyName(false);
    if (sDevName.Length != 3 || sDevName.Substring(1, 2) != ":\\") // if friendlyname not a drive letter
    {
     // This name becomes the top folder under BaseDir and the first segment of every path the
     // callback receives.
     sDevName = device.FriendlyName(AddDevNameSerial);
     Console_WriteLine(sDevName);
     // Downloading and counting happen in the callback as enumeration proceeds.
     device.GetContents(device, sDevName, DisplayFolderItemCallBack,ExclMask);
     // Summary lines appear only for counters above zero, read at status plus one.
     if (0 < GlobalStat[1 + (int)EnumStatus.EXCEPTIONMISS]) Console_WriteLine(string.Format("{0} Exceptions", GlobalStat[1 + (int)EnumStatus.EXCEPTIONMISS]));
     if (0 < GlobalStat[1 + (int)EnumStatus.COPIED]) Console_WriteLine(string.Format("{0} Copied", GlobalStat[1 + (int)EnumStatus.COPIED]));
     if (0 < GlobalStat[1 + (int)EnumStatus.TARGETEXIST]) Console_WriteLine(string.Format("{0} Skipped existing", GlobalStat[1 + (int)EnumStatus.TARGETEXIST]));
     if (0 < GlobalStat[1 + (int)EnumStatus.TARGETEXIST_SAMESIZE]) Console_WriteLine(string.Format("{0} Skipped existing of same size", GlobalStat[1 + (int)EnumStatus.TARGETEXIST_SAMESIZE]));
     if (0 < GlobalStat[1 + (int)EnumStatus.BINARYEQUAL]) Console_WriteLine(string.Format("{0} Compared binary equal", GlobalStat[1 + (int)EnumStatus.BINARYEQUAL]));
     if (0 < GlobalStat[1 + (int)EnumStatus.BINARYEQUALNEWER]) Console_WriteLine(string.Format("{0} Compared binary equal, older on device", GlobalStat[1 + (int)EnumStatus.BINARYEQUALNEWER]));
     if (0 < GlobalStat[1 + (int)EnumStatus.BINARYEQUALANDBAD]) Console_WriteLine(string.Format("{0} Wrong filesize reported by device binary equal!!", GlobalStat[1 + (int)EnumStatus.BINARYEQUALANDBAD]));
     if (0 < GlobalStat[1 + (int)EnumStatus.SKIP]) Console_WriteLine(string.Format("{0} Skipped, existing with same size and stamp", GlobalStat[1 + (int)EnumStatus.SKIP]));
     if (0 < GlobalStat[1 + (int)EnumStatus.FOLDER]) Console_WriteLine(string.Format("{0} Folders examined", GlobalStat[1 + (int)EnumStatus.FOLDER]));
     if (GlobalStat[1 + (int)EnumStatus.FOLDER] == 0) Console_WriteLine("No folders? Android: select MTP (or PTP) in connection mode notification");
    }
    device.Disconnect();
   }
   // The list is empty when no device was found or every device had a drive-letter name.
   if (CheckNameDupes.Count == 0) Console_WriteLine("No devices? Android: select MTP (or PTP) in connection mode notification");

   if (bPause)
   {
    Console.WriteLine();
    Console.WriteLine("Press any key to continue.");
    Console.ReadKey();
   }
  }

  /// <summary>
  /// Writes to the console and, unless NoLog is set, appends the same line to the log, reopening
  /// the file for each line.
  /// </summary>
  private static void Console_WriteLine(string s)
  {
   Console.WriteLine(s);
   if (!NoLog)
   {
    using (System.IO.StreamWriter w = System.IO.File.AppendText(LogFile))
    {
     w.WriteLine(s);
    }
   }
  }

  /// <summary>
  /// Alternative callback that builds the tree in memory by adding each object to its parent's
  /// list, for DisplayFolderContents to walk afterwards.
  /// </summary>
  public static void BuildATreeCallBack(PortableDevice device, PortableDeviceFolder parentObj, PortableDeviceObject obj, string parentPath)
  {
   parentObj.FilesAndFolders.Add(obj);
  }

  /// <summary>
  /// Downloads each file, maps the return code to a label, prints it subject to the level filter
  /// and counts it; folders are only counted and printed.
  /// </summary>
  public static void DisplayFolderItemCallBack(PortableDevice device, PortableDeviceFolder parentObj, PortableDeviceObject item, string subPath)
  {
   string txtHit = "(folder)";
   int iHit = (int)EnumStatus.FOLDER;
   if (item is PortableDeviceFile)
   {
    // Only files create local folders, so an empty device folder gets no local folder.
    Directory.CreateDirectory(BaseDir + subPath);
    try
    {
     // subPath starts with the device name, so the file lands in BaseDir, then the device name,
     // then the device's folder path.
     iHit = device.DownloadFile((PortableDeviceFile)item, BaseDir + subPath, AlwaysCopy, IgnoreSize, IgnoreStamp, OverruleStamp);
     switch (iHit)
     {
      case (int)EnumStatus.COPIED: txtHit = "(Copied)"; break;
      case (int)EnumStatus.TARGETEXIST: txtHit = "(Skip exists)"; break;
      case (int)EnumStatus.TARGETEXIST_SAMESIZE: txtHit = "(Skip exists sam siz)"; break;
      case (int)EnumStatus.BINARYEQUAL: txtHit = "(Cmp: bin equ)"; break;
      case (int)EnumStatus.BINARYEQUALNEWER: txtHit = "(Cmp: bin equ older on device)"; break;
      case (int)EnumStatus.BINARYEQUALANDBAD: txtHit = "(Wrong length reported by WPD, bin equ)"; break;
      case (int)EnumStatus.SKIP: txtHit = "(Skip exists sam siz & dat)"; break;
     }     
    }
    catch (Exception Ex)
    {
     // Any exception from the download is counted as -1 and printed; enumeration then continues
     // with the next object.
     iHit = (int)EnumStatus.EXCEPTIONMISS;
     txtHit = string.Format(@"**** Skipping {0} ***", Ex.Message);
    }
   }
   
   // With the default level 5, codes 6 and 7 are hidden; folder lines also need
   // IncludeFolderOutput.
   if (iHit <= reslevelMAX && (!ignoreFolderOutput ||  !(iHit == (int)EnumStatus.FOLDER)))
    Console_WriteLine(string.Format(@"{0} {1}\{2}", txtHit, subPath, item.Name));
   // Indexed at status plus one, matching the summary lookups in Main.
   GlobalStat[1 + iHit]++;
  }

  // Recursively displays the contents of the specified folder.
  public static void DisplayFolderContents(PortableDevice device, string subPath, PortableDeviceFolder folder, string OverruleFolderName = null)
  {
   // The folder name, or the override for the top call, is appended with a trailing backslash
   // before its items are shown.
   subPath = subPath + (OverruleFolderName != null ? OverruleFolderName : folder.Name) + '\\';

   // Each item is shown before any descent, giving a depth-first listing over the tree built by
   // BuildATreeCallBack.
   foreach (var item in folder.FilesAndFolders)
   {
    DisplayFolderItemCallBack(device, folder, item, subPath);
    if (item is PortableDeviceFolder)
    {
     DisplayFolderContents(device, subPath, (PortableDeviceFolder)item, null);
    }
   }
  }
 }
}
