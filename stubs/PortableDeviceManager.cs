// Stand-in for the Windows Portable Devices API (WPD) device manager: the connected devices are the
// subfolders of the folder named by the environment variable WPD_DEVICES, in name order; a device's
// id is its folder's full path. None when the variable is unset or empty.
using System;
using System.IO;
using System.Linq;

namespace PortableDeviceApiLib
{
    public interface PortableDeviceManager
    {
        void RefreshDeviceList();
        void GetDevices(string[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs);
    }

    public class PortableDeviceManagerClass : PortableDeviceManager
    {
        private string[] _deviceIds = new string[0];

        public void RefreshDeviceList()
        {
            string devicesFolder = Environment.GetEnvironmentVariable("WPD_DEVICES");
            _deviceIds = string.IsNullOrEmpty(devicesFolder) ? new string[0] :
                Directory.GetDirectories(Path.GetFullPath(devicesFolder)).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// With a null array only the count is returned; else up to pcPnPDeviceIDs ids are filled
        /// in and the count becomes the number written.
        /// </summary>
        public void GetDevices(string[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
        {
            if (pPnPDeviceIDs == null)
            {
                pcPnPDeviceIDs = (uint)_deviceIds.Length;
                return;
            }
            pcPnPDeviceIDs = (uint)Math.Min(Math.Min(pcPnPDeviceIDs, pPnPDeviceIDs.Length), _deviceIds.Length);
            Array.Copy(_deviceIds, pPnPDeviceIDs, pcPnPDeviceIDs);
        }
    }
}
