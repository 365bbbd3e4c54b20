// Stand-in for the Windows Portable Devices API (WPD) and a connected device, served from the
// device's folder: device.ini holds FriendlyName=, Model= and SerialNumber= lines; its subfolders
// are the storages, and everything below them the device's folders and files. Object ids are the
// paths below the device folder; the root object is "DEVICE".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PortableDeviceTypesLib;

namespace PortableDeviceApiLib
{
    public interface IPortableDeviceContent
    {
        void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppenum);
        void Properties(out IPortableDeviceProperties ppProperties);
        void Transfer(out IPortableDeviceResources ppResources);
    }

    public interface IPortableDeviceProperties
    {
        void GetSupportedProperties(string pszObjectID, out IPortableDeviceKeyCollection ppKeys);
        void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues);
    }

    public interface IPortableDeviceKeyCollection
    {
    }

    public interface IEnumPortableDeviceObjectIDs
    {
        void Next(uint cObjects, out string pObjIDs, ref uint pcFetched);
    }

    public interface IPortableDeviceResources
    {
        void GetStream(string pszObjectID, ref _tagpropertykey Key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream);
    }

    public class PortableDeviceClass
    {
        private static readonly Guid WPD_PROPERTY_COMMON_ = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        private static readonly Guid WPD_COMMAND_OBJECT_PROPERTIES_ = new Guid("9E5582E4-0814-44E6-981A-B2998D583804");

        private DeviceContent _content;

        public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
        {
            // The device id is taken as the device's folder path, and pClientInfo is ignored; WPD
            // instead opens the connected device that the Plug and Play id names.
            _content = new DeviceContent(pszPnPDeviceID);
        }

        public void Close()
        {
            _content = null;
        }

        public void Content(out IPortableDeviceContent ppContent)
        {
            ppContent = _content;
        }

        /// <summary>
        /// Serves the object-properties command 5: the date modified among the values sent becomes
        /// the file's last write time; the other values are read-only and left alone.
        /// </summary>
        public void SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults)
        {
            var parameters = (PortableDeviceValuesClass)pParameters;
            // Every command but this one fails here with E_NOTIMPL, while WPD serves a wide set of
            // commands.
            if ((Guid)parameters.Get(PortableDeviceValuesClass.Key(WPD_PROPERTY_COMMON_, 1001)) != WPD_COMMAND_OBJECT_PROPERTIES_ ||
                (uint)parameters.Get(PortableDeviceValuesClass.Key(WPD_PROPERTY_COMMON_, 1002)) != 5)
                throw new COMException("Not implemented", unchecked((int)0x80004001));
            string objectId = (string)parameters.Get(PortableDeviceValuesClass.Key(WPD_COMMAND_OBJECT_PROPERTIES_, 1001));
            var values = (PortableDeviceValuesClass)parameters.Get(PortableDeviceValuesClass.Key(WPD_COMMAND_OBJECT_PROPERTIES_, 1004));
            object dateModified;
            if (values.Values.TryGetValue(PortableDeviceValuesClass.Key(DeviceContent.WPD_OBJECT_, 19), out dateModified) && dateModified is DateTime)
                File.SetLastWriteTimeUtc(_content.PathOf(objectId), (DateTime)dateModified);
            ppResults = new PortableDeviceValuesClass();
        }
    }

    internal class DeviceContent : IPortableDeviceContent, IPortableDeviceProperties, IPortableDeviceResources
    {
        internal static readonly Guid WPD_OBJECT_ = new Guid("EF6B490D-5CD8-437A-AFFC-DA8B60EE4A3C");
        private static readonly Guid WPD_DEVICE_ = new Guid("26D4979A-E643-4626-9E2B-736DC0C92FDC");
        private static readonly Guid WPD_CONTENT_TYPE_FOLDER = new Guid("27E2E392-A111-48E0-AB0C-E17705A05F85");
        private static readonly Guid WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT = new Guid("99ED0160-17FF-4C44-9D98-1D7A6F941921");
        private static readonly Guid WPD_CONTENT_TYPE_GENERIC_FILE = new Guid("0085E0A6-8D34-45D7-BC5C-447E59C73D48");

        private readonly string _folder;

        public DeviceContent(string folder)
        {
            _folder = folder;
        }

        internal string PathOf(string objectId)
        {
            return objectId == "DEVICE" ? _folder : Path.Combine(_folder, objectId);
        }

        /// <summary>
        /// Children in name order. Files directly in the device folder (device.ini) are no objects.
        /// </summary>
        public void EnumObjects(uint dwFlags, string pszParentObjectID, IPortableDeviceValues pFilter, out IEnumPortableDeviceObjectIDs ppenum)
        {
            string path = PathOf(pszParentObjectID);
            string[] children = pszParentObjectID == "DEVICE" ? Directory.GetDirectories(path) : Directory.GetFileSystemEntries(path);
            ppenum = new ObjectIds(children.Select(child => child.Substring(_folder.Length + 1)).OrderBy(id => id, StringComparer.Ordinal));
        }

        public void Properties(out IPortableDeviceProperties ppProperties)
        {
            ppProperties = this;
        }

        public void Transfer(out IPortableDeviceResources ppResources)
        {
            ppResources = this;
        }

        public void GetSupportedProperties(string pszObjectID, out IPortableDeviceKeyCollection ppKeys)
        {
            ppKeys = new KeyCollection(ValuesOf(pszObjectID).Values.Keys);
        }

        /// <summary>
        /// With pKeys null, all of the object's values.
        /// </summary>
        public void GetValues(string pszObjectID, IPortableDeviceKeyCollection pKeys, out IPortableDeviceValues ppValues)
        {
            PortableDeviceValuesClass values = ValuesOf(pszObjectID);
            if (pKeys != null)
                foreach (_tagpropertykey key in values.Values.Keys.Except(((KeyCollection)pKeys).Keys).ToList())
                    values.Values.Remove(key);
            ppValues = values;
        }

        public void GetStream(string pszObjectID, ref _tagpropertykey Key, uint dwMode, ref uint pdwOptimalBufferSize, out IStream ppStream)
        {
            // Key, dwMode and pdwOptimalBufferSize are ignored here: the stream is always the
            // whole file, opened for reading, and the buffer size is left as passed in, whereas
            // WPD writes an optimal buffer size back.
            ppStream = NativeStream.Open(PathOf(pszObjectID));
        }

        /// <summary>
        /// The device's own properties from device.ini; storages with a name and no original file
        /// name; folders and files with both, and files also with their length and date modified.
        /// </summary>
        private PortableDeviceValuesClass ValuesOf(string objectId)
        {
            var values = new PortableDeviceValuesClass();
            string path = PathOf(objectId);
            if (objectId == "DEVICE")
            {
                var lines = File.ReadAllLines(Path.Combine(path, "device.ini")).Select(line => line.Split(new[] { '=' }, 2)).ToList();
                Func<string, string> read = setting => lines.Where(pair => pair.Length == 2 && pair[0] == setting).Select(pair => pair[1]).FirstOrDefault() ?? "";
                values.Values[PortableDeviceValuesClass.Key(WPD_DEVICE_, 12)] = read("FriendlyName");
                values.Values[PortableDeviceValuesClass.Key(WPD_DEVICE_, 8)] = read("Model");
                values.Values[PortableDeviceValuesClass.Key(WPD_DEVICE_, 9)] = read("SerialNumber");
                return values;
            }
            string name = Path.GetFileName(path);
            values.Values[PortableDeviceValuesClass.Key(WPD_OBJECT_, 4)] = name;
            bool storage = !objectId.Contains(Path.DirectorySeparatorChar);
            if (storage)
            {
                values.Values[PortableDeviceValuesClass.Key(WPD_OBJECT_, 7)] = WPD_CONTENT_TYPE_FUNCTIONAL_OBJECT;
                return values;
            }
            values.Values[PortableDeviceValuesClass.Key(WPD_OBJECT_, 12)] = name;
            if (Directory.Exists(path))
            {
                values.Values[PortableDeviceValuesClass.Key(WPD_OBJECT_, 7)] = WPD_CONTENT_TYPE_FOLDER;
                return values;
            }
            values.Values[PortableDeviceValuesClass.Key(WPD_OBJECT_, 7)] = WPD_CONTENT_TYPE_GENERIC_FILE;
            values.Values[PortableDeviceValuesClass.Key(WPD_OBJECT_, 11)] = new FileInfo(path).Length;
            values.Values[PortableDeviceValuesClass.Key(WPD_OBJECT_, 19)] = File.GetLastWriteTimeUtc(path);
            return values;
        }

        private class KeyCollection : IPortableDeviceKeyCollection
        {
            public readonly List<_tagpropertykey> Keys;

            public KeyCollection(IEnumerable<_tagpropertykey> keys)
            {
                Keys = keys.ToList();
            }
        }

        /// <summary>
        /// Hands out the ids one at a time.
        /// </summary>
        private class ObjectIds : IEnumPortableDeviceObjectIDs
        {
            private readonly Queue<string> _ids;

            public ObjectIds(IEnumerable<string> ids)
            {
                _ids = new Queue<string>(ids);
            }

            public void Next(uint cObjects, out string pObjIDs, ref uint pcFetched)
            {
                // At most one id per call, whatever cObjects asks for, while WPD can hand out up
                // to cObjects ids in one call.
                pcFetched = _ids.Count > 0 ? 1u : 0u;
                pObjIDs = _ids.Count > 0 ? _ids.Dequeue() : null;
            }
        }
    }
}
