// Stand-in for the Windows Portable Devices API (WPD): property keys, PROPVARIANT values and the
// property value set that the program reads and fills. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using PortableDeviceApiLib;

namespace PortableDeviceApiLib
{
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>
    /// A PROPVARIANT: the type and its 8-byte value, aligned so that the struct is 16 bytes long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct tag_inner_PROPVARIANT
    {
        public ushort vt;
        public long __MIDL____MIDL_itf_PortableDeviceApi_0001_00000001;
    }

    public interface IPortableDeviceValues
    {
        void GetStringValue(ref _tagpropertykey key, out string pValue);
        void GetGuidValue(ref _tagpropertykey key, out Guid pValue);
        void GetSignedLargeIntegerValue(ref _tagpropertykey key, out long pValue);
        void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue);
        void SetValue(ref _tagpropertykey key, ref tag_inner_PROPVARIANT pValue);
        void SetGuidValue(ref _tagpropertykey key, ref Guid Value);
        void SetUnsignedIntegerValue(ref _tagpropertykey key, uint Value);
        void SetStringValue(ref _tagpropertykey key, string Value);
        void SetIPortableDeviceValuesValue(ref _tagpropertykey key, IPortableDeviceValues pValue);
    }
}

namespace PortableDeviceTypesLib
{
    /// <summary>
    /// Values by key. A date (VT_DATE) is held as a UTC DateTime: as text it reads
    /// "yyyy/MM/dd:HH:mm:ss.fff" in local time, as a PROPVARIANT it is the OLE Automation date of
    /// the same local time.
    /// </summary>
    public class PortableDeviceValuesClass : IPortableDeviceValues
    {
        internal readonly Dictionary<_tagpropertykey, object> Values = new Dictionary<_tagpropertykey, object>();

        internal static _tagpropertykey Key(Guid fmtid, uint pid)
        {
            return new _tagpropertykey { fmtid = fmtid, pid = pid };
        }

        /// <summary>
        /// A missing key fails as WPD fails it, with HRESULT_FROM_WIN32(ERROR_NOT_FOUND).
        /// </summary>
        internal object Get(_tagpropertykey key)
        {
            object value;
            if (!Values.TryGetValue(key, out value))
                throw new COMException("Element not found.", unchecked((int)0x80070490));
            return value;
        }

        public void GetStringValue(ref _tagpropertykey key, out string pValue)
        {
            object value = Get(key);
            pValue = value is DateTime
                ? ((DateTime)value).ToLocalTime().ToString("yyyy/MM/dd:HH:mm:ss.fff", CultureInfo.InvariantCulture)
                : (string)value;
        }

        public void GetGuidValue(ref _tagpropertykey key, out Guid pValue)
        {
            pValue = (Guid)Get(key);
        }

        public void GetSignedLargeIntegerValue(ref _tagpropertykey key, out long pValue)
        {
            pValue = (long)Get(key);
        }

        public void GetValue(ref _tagpropertykey key, out tag_inner_PROPVARIANT pValue)
        {
            object value = Get(key);
            pValue = value is DateTime
                ? new tag_inner_PROPVARIANT { vt = (ushort)VarEnum.VT_DATE, __MIDL____MIDL_itf_PortableDeviceApi_0001_00000001 = BitConverter.DoubleToInt64Bits(((DateTime)value).ToLocalTime().ToOADate()) }
                : (tag_inner_PROPVARIANT)value;
        }

        public void SetValue(ref _tagpropertykey key, ref tag_inner_PROPVARIANT pValue)
        {
            if (pValue.vt == (ushort)VarEnum.VT_DATE)
                Values[key] = DateTime.SpecifyKind(DateTime.FromOADate(BitConverter.Int64BitsToDouble(pValue.__MIDL____MIDL_itf_PortableDeviceApi_0001_00000001)), DateTimeKind.Local).ToUniversalTime();
            else
                Values[key] = pValue;
        }

        public void SetGuidValue(ref _tagpropertykey key, ref Guid Value)
        {
            Values[key] = Value;
        }

        public void SetUnsignedIntegerValue(ref _tagpropertykey key, uint Value)
        {
            Values[key] = Value;
        }

        public void SetStringValue(ref _tagpropertykey key, string Value)
        {
            Values[key] = Value;
        }

        public void SetIPortableDeviceValuesValue(ref _tagpropertykey key, IPortableDeviceValues pValue)
        {
            Values[key] = pValue;
        }
    }
}
