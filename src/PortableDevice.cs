/*
 * Wraps one Windows Portable Devices device through the PortableDeviceApiLib COM interop. Connect
 * opens it by id, FriendlyName reads its device properties, GetContents walks its object tree, and
 * DownloadFile copies one file object to disk. GetContents compiles exclude masks into a static
 * list that the recursive EnumerateContents reads. WrapObject turns each object id into a folder
 * or file wrapper with a name, size and UTC modified date. DownloadFile either copies the file or
 * compares it chunk by chunk with an existing local file, then sets the local dates, preferring an
 * image's embedded date and writing that date back to the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using PortableDeviceApiLib;

namespace PortableDevices
{
    /// <summary>
    /// Exposes a portable device as an object.
    /// </summary>
    public class PortableDevice
    {
        #region Private Fields

        /// <summary>
        /// Tells us whether this device is connected or not. 
        /// (True = Connected, False = Not Connected).
        /// </summary>
        private bool _isConnected;
        /// <summary>
        /// Represents the current device.
        /// </summary>
        private readonly PortableDeviceClass _device;

        /// <summary>
        /// Holds the image property item found by TryAdjustImageDateWritten; being static it is
        /// shared by every instance, which is why that method resets it before each lookup.
        /// </summary>
        private static System.Drawing.Imaging.PropertyItem PrI;

        #endregion

        #region Private Constants

        /// <summary>
        /// Property-key format ids: each WPD property is addressed by one of these paired with a
        /// numeric pid in a _tagpropertykey.
        /// </summary>
        private static Guid WPD_OBJECT_ = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        private static Guid WPD_COMMAND_OBJECT_PROPERTIES_ = new Guid("9E5582E4-0814-44E6-981A-B2998D583804");
        /// <summary>
        /// The object-properties command category and the keys of its parameters use one format id,
        /// so both names hold the same value.
        /// </summary>
        private static Guid WPD_PROPERTY_OBJECT_PROPERTIES_ = WPD_COMMAND_OBJECT_PROPERTIES_;

        private static Guid WPD_DEVICE_ = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC");
        private static Guid WPD_RESOURCE_ = new Guid("E81E79BE-34F0-41BF-B53F-F1A06AE87842");
        private static Guid WPD_PROPERTY_COMMON_ = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");

        /// <summary>
        /// WrapObject treats only these two content types as folders; every other object becomes a
        /// file.
        /// </summary>
        private static Guid WPD_CONTENT_TYPE_FOLDER = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        private static Guid WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor, that takes the deviceId of a connected device, that we wish to control.
        /// </summary>
        /// <param name="deviceId">The device Id of the device.</param>
        public PortableDevice(string deviceId)
        {
            // Creating the COM object does not open the device; nothing talks to it until Connect
            // calls Open.
            _device = new PortableDeviceClass();
            // The id is kept only for Connect, so changing DeviceId later affects the next Open.
            DeviceId = deviceId;
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// Gets the device id.
        /// </summary>
        /// <value>The device id.</value>
        public string DeviceId { get; set; }
        #endregion

        #region Public Functions
        /// <summary>
        /// Reads the device property set of the "DEVICE" object; with InclSerial the serial is
        /// appended, e.g. name "Phone" and serial "A1" give "Phone_[A1]". Throws
        /// InvalidOperationException before Connect.
        /// </summary>
        public string FriendlyName(bool InclSerial)
        {
            string sName;
            if (!_isConnected)
                throw new InvalidOperationException("Not connected to device.");

            IPortableDeviceContent content;
            _device.Content(out content);

            IPortableDeviceProperties properties;
            content.Properties(out properties);
            IPortableDeviceValues values;

            // Retrieve the properties of the parent object(s)
            properties.GetValues("DEVICE", null, out values);

            // Get the name of the device
            PortableDeviceApiLib._tagpropertykey property = new _tagpropertykey();
            property.fmtid = WPD_DEVICE_;
            property.pid = 12;  // Device Friendly Name          
            values.GetStringValue(ref property, out sName);
            // An empty friendly name falls back to the model string, which Program relies on when
            // it detects blank or duplicate names.
            if (sName == "")
            {
                property = new _tagpropertykey();
                property.fmtid = WPD_DEVICE_;
                property.pid = 8;  // Device Model           
                values.GetStringValue(ref property, out sName);
            }
            if (!InclSerial) return sName;

            string sSerial;
            property = new _tagpropertykey();
            property.fmtid = WPD_DEVICE_;
            property.pid = 9;  // Device Serial No
            values.GetStringValue(ref property, out sSerial);
            return sName + "_[" + sSerial + "]";
        }

        /// <summary>
        /// Connect to the device.
        /// </summary>
        public void Connect()
        {
            // Connect can be called again safely; a second call does not reopen the device.
            if (_isConnected) return;

            // Open receives an empty client-information value set.
            var clientInformation = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();
            _device.Open(DeviceId, clientInformation);
            // The flag is set only after Open returns, so a failing Open leaves the object
            // disconnected.
            _isConnected = true;
        }

        /// <summary>
        /// Disconnect the device.
        /// </summary>
        public void Disconnect()
        {
            // Disconnect on a closed device does nothing, so Connect and Disconnect may be
            // unbalanced.
            if (!_isConnected) return;

            _device.Close();
            _isConnected = false;
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Called once per object that is not excluded, with the folder wrapper it was found in and
        /// the path of that folder, which starts with the device name.
        /// </summary>
        public delegate void ItemCallBack(PortableDevice device, PortableDeviceFolder parentObj, PortableDeviceObject obj, string parentPath);

        private static List<System.Text.RegularExpressions.Regex> ExclRegEx = new List<System.Text.RegularExpressions.Regex>();

        /// <summary>
        /// Escapes the mask, then turns the escaped * and ? back into .* and ., anchored and
        /// case-insensitive: "*.tmp" becomes ^.*\.tmp$ and matches "A.TMP"; "*cache*\" matches only
        /// names ending in a backslash.
        /// </summary>
        public static System.Text.RegularExpressions.Regex FileMaskToRegex(string sFileMask)
        {
            return new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(sFileMask).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Masks are compiled into the static list read by EnumerateContents, in place of those of
        /// an earlier call. The root folder is
        /// the "DEVICE" object; its name becomes the first segment of every parentPath.
        /// </summary>
        public PortableDeviceFolder GetContents(PortableDevice device, string devName, ItemCallBack itemCallBack, List<string> ExclMask)
        {
            // Masks from an earlier call are dropped; because the list is static, calls on
            // different devices at once would share it.
            ExclRegEx.Clear();
            foreach (string sMask in ExclMask)
                ExclRegEx.Add(FileMaskToRegex(sMask));

            // "DEVICE" is the id given to EnumObjects as the parent, so enumeration starts at the
            // device's root object.
            var rootFolder = new PortableDeviceFolder("DEVICE", devName);

            IPortableDeviceContent content;
            _device.Content(out content);
            // The same content interface is passed down every level of the recursion.
            EnumerateContents(device, ref content, rootFolder, rootFolder.Name, itemCallBack);

            return rootFolder;
        }

        /// <summary>
        /// Fetches the children of parent one id at a time, wraps each, applies the exclude masks,
        /// reports survivors to the callback and recurses depth-first into folders.
        /// </summary>
        private static void EnumerateContents(PortableDevice device, ref IPortableDeviceContent content, PortableDeviceFolder parent, string parentPath, ItemCallBack itemCallBack)
        {
            IPortableDeviceProperties properties;
            content.Properties(out properties);

            IEnumPortableDeviceObjectIDs objectIds;
            // EnumObjects lists only the direct children of parent.Id; deeper levels come from the
            // recursive call below.
            content.EnumObjects(0, parent.Id, null, out objectIds);

            uint fetched = 0;
            do
            {
                string objectId;
                // Next asks for one id; fetched becomes 0 when the enumeration is exhausted, which
                // ends the do-while.
                objectIds.Next(1, out objectId, ref fetched);
                if (fetched > 0)
                {
                    PortableDeviceObject obj = WrapObject(properties, objectId);
                    string sObjName = null;
                    if (obj is PortableDeviceFolder)
                    {
                        // Folder names get a trailing backslash so a mask ending in \ can match
                        // only folders, and an anchored mask like *.tmp cannot match a folder
                        // named x.tmp.
                        sObjName = obj.Name + '\\';
                    }
                    else if (obj is PortableDeviceFile)
                    {
                        sObjName = obj.Name;
                    }
                    bool Skip = sObjName == null;
                    foreach (System.Text.RegularExpressions.Regex RegEx in ExclRegEx)
                    {
                        // The first matching mask excludes the object; an excluded folder is
                        // neither reported nor descended into.
                        Skip = RegEx.IsMatch(sObjName);
                        if (Skip) break;  //  if found, skip, no reason to continue
                    }
                    if (!Skip)
                    {
                        if (itemCallBack != null)
                            itemCallBack(device, parent, obj, parentPath);
                        // The callback runs before descent, so a folder is reported before its
                        // contents; the child path appends the folder name, e.g. "Phone" then
                        // "Phone\Music".
                        if (obj is PortableDeviceFolder)
                            EnumerateContents(device, ref content, (PortableDeviceFolder)obj, parentPath + '\\' + obj.Name, itemCallBack);
                    }
                }
            }
            while (fetched > 0);
        }

        /// <summary>
        /// Reads every supported property of the object once, then picks name, original file name,
        /// content type and, for files, size and modified date from that value set.
        /// </summary>
        private static PortableDeviceObject WrapObject(IPortableDeviceProperties properties, string objectId)
        {
            IPortableDeviceKeyCollection keys;
            properties.GetSupportedProperties(objectId, out keys);

            IPortableDeviceValues values;
            properties.GetValues(objectId, keys, out values);

            // Get the name of the object
            _tagpropertykey property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 4;  // WPD_OBJECT_NAME

            string name;
            // The object name is read first and kept when the original file name is missing or
            // empty.
            values.GetStringValue(ref property, out name);

            property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 12;  // WPD_OBJECT_ORIGINAL_FILE_NAME
            try // not every device supports this property
            {
                string originalFileName;
                values.GetStringValue(ref property, out originalFileName);
                // The original file name wins when it is non-empty and differs, since it is what
                // the local copy is saved as.
                if (name != originalFileName && originalFileName != "") name = originalFileName;

            }
            catch
            {
            }

            Guid objectType;
            property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 7; //  WPD_OBJECT_CONTENT_TYPE
            values.GetGuidValue(ref property, out objectType);

            // Functional objects are wrapped as folders too, so EnumerateContents descends into
            // them and reaches the objects below.
            if (objectType == WPD_CONTENT_TYPE_FOLDER ||
                objectType == WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT)
            {
                return new PortableDeviceFolder(objectId, name);
            }

            long size;
            property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 11; // WPD_OBJECT_SIZE
            // Folders return before this point, so size and date are read only for files.
            values.GetSignedLargeIntegerValue(ref property, out size);

            // Get file UTC Date
            property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 19; // WPD_OBJECT_DATE_MODIFIED
            string date;
            values.GetStringValue(ref property, out date);
            // The date string must match the exact pattern; it is read as local time and converted
            // to UTC, and a mismatch throws out of GetContents.
            DateTime WrapObjDate = DateTime.ParseExact(date, "yyyy/MM/dd:HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal).ToUniversalTime();

            return new PortableDeviceFile(objectId, name, size, WrapObjDate);
        }

        /// <summary>
        /// Returns a code that Program maps onto its status enum: 0 written, 1 existed
        /// (IgnoreSize), 2 same size (ignoreStamp), 6 same size and stamp, and 3, 4 or 5 when a
        /// byte compare found the files equal. needToCopyFile means compare mode, not copy.
        /// </summary>
        public int DownloadFile(PortableDeviceFile file, string saveToPath, bool AlwaysCopy, bool IgnoreSize, bool ignoreStamp, bool overruleStamp)
        {
            string baseFilename = System.IO.Path.GetFileName(file.Name);
            string saveToFilename = System.IO.Path.Combine(saveToPath, baseFilename);
            bool destFileExist = System.IO.File.Exists(saveToFilename);

            bool needToCopyFile = false;
            bool StampSame = false;
            bool SizeSame = false;
            bool CompareCopyFileSame = false;

            // Every check is skipped when AlwaysCopy is set or no local file exists; the file is
            // then simply written.
            if (!AlwaysCopy & destFileExist)
            {
                // With IgnoreSize any existing file is kept without opening the device.
                if (IgnoreSize)
                    return 1;

                System.IO.FileInfo FI = new System.IO.FileInfo(saveToFilename);
                // The stamp matches on either local time because this method sets the local
                // creation time to the device date after every transfer.
                StampSame = (FI.LastWriteTimeUtc == file.dateUTC || FI.CreationTimeUtc == file.dateUTC);
                SizeSame = FI.Length == file.fileSize;
                // Equal sizes start compare mode unless ignoreStamp returns 2, or matching stamps
                // without overruleStamp return 6.
                if (SizeSame)
                {
                    needToCopyFile = true;
                    if (ignoreStamp) return 2;
                    if (!overruleStamp & StampSame) return 6;
                    // need to compare binary after all
                    // otherwise files may differ
                }
                else
                {
                    // With differing sizes, compare mode is used only when the stamps match;
                    // otherwise the file is overwritten outright.
                    CompareCopyFileSame = StampSame;  // if same date no reason to copy if size differents
                    needToCopyFile = CompareCopyFileSame;
                }
            }

            IPortableDeviceContent content;
            _device.Content(out content);

            IPortableDeviceResources resources;
            content.Transfer(out resources);
            // 4096 is requested as the chunk size; GetStream may replace it through the ref
            // argument.
            uint optimal_transfer_size = 4096;
            _tagpropertykey property = new _tagpropertykey();
            property.fmtid = WPD_RESOURCE_;
            property.pid = 0;
            IStream wpdStream;
            resources.GetStream(file.Id, ref property, 0, ref optimal_transfer_size, out wpdStream);
            // A returned size below 4096 is raised to 4096 unless the file is smaller than it: 512
            // with a 10000-byte file becomes 4096, 512 with a 100-byte file stays 512.
            if (optimal_transfer_size < 4096 && optimal_transfer_size <= file.fileSize) optimal_transfer_size = 4096;
            System.Runtime.InteropServices.ComTypes.IStream sourceStream;
            // The stream is cast to the framework's ComTypes.IStream, whose Read reports the byte
            // count through an IntPtr.
            sourceStream = (System.Runtime.InteropServices.ComTypes.IStream)wpdStream;
            System.IO.FileStream targetStream;

            // A plain copy truncates via Create. Compare mode opens the existing file read/write
            // so it can be overwritten in place from the first differing chunk, and cut where the
            // device's data ends when it is longer.
            if (!needToCopyFile)
                targetStream = new System.IO.FileStream(saveToFilename, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            else
                targetStream = new System.IO.FileStream(saveToFilename, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);

            // set the defaults
            IntPtr pcbRead = Marshal.AllocHGlobal(4);
            // pcbRead receives the byte count from the COM Read and is copied into bytesRead[0]. A
            // count of 0 ends the loop.
            int[] bytesRead = new int[1] { 0 };
            // n is the number of local bytes read for the current chunk in compare mode.
            int n = 0;
            byte[] bbuffer = new byte[optimal_transfer_size];
            byte[] bn = new byte[bbuffer.Length];
            try
            {
                do
                {
                    // Read fills up to one buffer and stores the count at pcbRead; the loop runs
                    // until a read returns 0 bytes.
                    sourceStream.Read(bbuffer, bbuffer.Length, pcbRead);
                    Marshal.Copy(pcbRead, bytesRead, 0, 1);

                    // do compare stuff 
                    if (needToCopyFile)
                    {
                        // Reads the local chunk at the same offset the device chunk came from.
                        n = targetStream.Read(bn, 0, bn.Length);
                        needToCopyFile = n == bytesRead[0] && bbuffer.SequenceEqual(bn);
                        // On the first mismatch the position moves back by n so the device chunk
                        // overwrites it in place; compare mode then stays off and every later
                        // chunk is written.
                        if (!needToCopyFile) targetStream.Position -= n;
                    }
                    // In compare mode nothing is written while chunks keep matching.
                    if (!needToCopyFile && 0 < bytesRead[0]) targetStream.Write(bbuffer, 0, bytesRead[0]);
                } while (bytesRead[0] > 0);
                // When the device data ends before the local file does, the file is cut at the
                // last written position.
                if (targetStream.Position < targetStream.Length) targetStream.SetLength(targetStream.Position);
            }
            finally
            {
                // The finally releases the file, the unmanaged count buffer and both stream
                // references even if a read or write throws.
                targetStream.Close();

                Marshal.FreeHGlobal(pcbRead); // some space recovered
                Marshal.ReleaseComObject(sourceStream);
                Marshal.ReleaseComObject(wpdStream);
                sourceStream = null; wpdStream = null;
            }
            // The new FileInfo reflects the file after its stream is closed.
            System.IO.FileInfo NFI = new System.IO.FileInfo(saveToFilename);

            // Taken before the next line overwrites the creation time, so it compares the device date
            // with the local file's previous creation time.
            bool CheckingDateCreated = file.dateUTC < NFI.CreationTimeUtc;
            // The local creation time is always set to the device date, which the stamp check
            // above depends on in later runs.
            NFI.CreationTimeUtc = file.dateUTC;
            // For images the embedded date may replace file.dateUTC, which is passed by ref; when
            // it does, the device's modified date is updated to match.
            bool ChangedFileWriteDate = TryAdjustImageDateWritten(NFI, ref file.dateUTC);
            if (ChangedFileWriteDate) SetDateWriteUTC(file.Id, file.dateUTC);
            // The last write time is set when the file was written or the date changed, and only
            // if it differs.
            if ((ChangedFileWriteDate || !needToCopyFile) && NFI.LastWriteTimeUtc != file.dateUTC)
                NFI.LastWriteTimeUtc = file.dateUTC;

            // All chunks matched: 5 when sizes differed but stamps matched, 4 when the device date
            // is before the previous local creation time, otherwise 3.
            if (needToCopyFile)
                return CompareCopyFileSame ? 5 : CheckingDateCreated ? 4 : 3;
            else
                return 0;
        }

        /// <summary>
        /// In Images from users with good hygiene, the file Write date
        /// is left unchanged to registered TimeTaken EXIF data
        /// </summary>
        private static bool TryAdjustImageDateWritten(System.IO.FileInfo FI, ref DateTime fileWriteTimeUTC)
        {
            bool ret = false;
            try
            {
                // Cleared first because the static field may still hold the item from an earlier
                // file.
                PrI = null;
                using (System.IO.FileStream Fs = new System.IO.FileStream(FI.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // The image is opened without embedded color management and without image data
                    // validation; only its property items are read.
                    using (System.Drawing.Image TheImage = System.Drawing.Image.FromStream(Fs, false, false))
                    {
                        // Three property ids are tried in order and the first present wins;
                        // GetPropertyItem throws when an id is absent, hence each try.
                        if (PrI == null) try { PrI = TheImage.GetPropertyItem(36867); } catch { PrI = null; }
                        if (PrI == null) try { PrI = TheImage.GetPropertyItem(36868); } catch { PrI = null; }
                        if (PrI == null) try { PrI = TheImage.GetPropertyItem(306); } catch { PrI = null; }
                    }
                }
                if (PrI != null)
                {
                    // The value bytes are decoded with the default encoding and must match the
                    // pattern exactly, including the trailing NUL; they are read as local time and
                    // converted to UTC.
                    DateTime TakeTime = DateTime.ParseExact(System.Text.Encoding.Default.GetString(PrI.Value), "yyyy:MM:dd HH:mm:ss\0", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal).ToUniversalTime();
                    // Reports true only when the embedded date differs from the date passed in.
                    if (fileWriteTimeUTC != TakeTime)
                    {
                        fileWriteTimeUTC = TakeTime;
                        ret = true;
                    }
                }
            }
            catch { }
            // Any failure, such as a file that is not an image, lacks all three items or holds an
            // unparsable value, returns false and leaves the date untouched.
            return ret;
        }
        /// <summary>
        /// Reads the object's modified date and returns false if it already equals dateWriteUTC;
        /// otherwise writes the new date into the PROPVARIANT and sends an object-properties
        /// command to the device. Requires compiling with unsafe code enabled.
        /// </summary>
        private unsafe bool SetDateWriteUTC(string objectId, DateTime dateWriteUTC)
        {
            IPortableDeviceContent content;
            _device.Content(out content);

            IPortableDeviceProperties properties;
            content.Properties(out properties);

            IPortableDeviceKeyCollection keys;
            properties.GetSupportedProperties(objectId, out keys);

            IPortableDeviceValues values;
            properties.GetValues(objectId, keys, out values);

            _tagpropertykey property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 19;  // WPD_OBJECT_DATE_MODIFIED
            string sDate;
            values.GetStringValue(ref property, out sDate);
            DateTime fileWriteTimeUTC = DateTime.ParseExact(sDate, "yyyy/MM/dd:HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal).ToUniversalTime();
            // Both sides are UTC after parsing, so equal dates end the method before any write.
            if (fileWriteTimeUTC == dateWriteUTC) return false;

            tag_inner_PROPVARIANT objDate = default(tag_inner_PROPVARIANT);
            property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 19;  // WPD_OBJECT_DATE_MODIFIED
            values.GetValue(ref property, out objDate);
            // The date is written only when the value is a 16-byte VT_DATE PROPVARIANT; any other
            // layout returns false without sending anything.
            if (Marshal.SizeOf(objDate) == 16 && objDate.vt == (ushort)VarEnum.VT_DATE)
            {
                // OLE Automation date in local time, as the device's dates are read: days since
                // 1899-12-30, e.g. noon on 1899-12-31 is 1.5. It is written straight into the
                // PROPVARIANT's 8-byte value field.
                double oleDate = (dateWriteUTC.ToLocalTime() - new System.DateTime(1899, 12, 30, 0, 0, 0)).TotalDays;
                *((double*)&(objDate.__MIDL____MIDL_itf_PortableDeviceApi_0001_00000001)) = oleDate;
            }
            else return false; // this value may be obfuscated by the rouge storage

            property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 19;  // WPD_OBJECT_DATE_MODIFIED
            // The changed value goes back into the full set read above, so the command carries
            // every supported property with only the date changed.
            values.SetValue(ref property, ref objDate);

            // send it back
            IPortableDeviceValues c = (IPortableDeviceValues)new PortableDeviceTypesLib.PortableDeviceValuesClass();

            // The category and command id together select the object-properties command; the
            // object id and the value set are its parameters.
            property = new _tagpropertykey();
            property.fmtid = WPD_PROPERTY_COMMON_;
            property.pid = 1001;  // WPD_PROPERTY_COMMON_COMMAND_CATEGORY
            c.SetGuidValue(ref property, ref WPD_COMMAND_OBJECT_PROPERTIES_);

            property = new _tagpropertykey();
            property.fmtid = WPD_PROPERTY_COMMON_;
            property.pid = 1002;  // WPD_PROPERTY_COMMON_COMMAND_ID
            c.SetUnsignedIntegerValue(ref property, 5);  // the overwise  not a documented "5" 	Windows Driver Toolkit WdkArch\inc\api\wpdmpress.h

            property = new _tagpropertykey();
            property.fmtid = WPD_PROPERTY_OBJECT_PROPERTIES_;
            property.pid = 1001;  // WPD_PROPERTY_OBJECT_PROPERTIES_OBJECT_ID 
            c.SetStringValue(ref property, objectId);

            property = new _tagpropertykey();
            property.fmtid = WPD_PROPERTY_OBJECT_PROPERTIES_;
            property.pid = 1004;  // WPD_PROPERTY_OBJECT_PROPERTIES_PROPERTY_VALUES
            c.SetIPortableDeviceValuesValue(ref property, values);

            IPortableDeviceValues outv;
            // Any failure reported by SendCommand propagates to DownloadFile's caller.
            _device.SendCommand(0, c, out outv);
            property = new _tagpropertykey();
            property.fmtid = WPD_OBJECT_;
            property.pid = 19;  // WPD_OBJECT_DATE_MODIFIED
            values.GetStringValue(ref property, out sDate);
            return true;
        }
        #endregion
    }
}
