using System.Collections.ObjectModel;
using PortableDeviceApiLib;

namespace PortableDevices
{
    /// <summary>
    /// Retrieves all portable devices currently connected.
    /// </summary>
    public class PortableDeviceCollection : Collection<PortableDevice>
    {
        #region Private Fields

        /// <summary>
        /// The device manager object.
        /// </summary>
        private readonly PortableDeviceManager _deviceManager;

        #endregion

        #region Constructor

        /// <summary>
        /// Empty until Refresh is called.
        /// </summary>
        public PortableDeviceCollection()
        {
            _deviceManager = new PortableDeviceManagerClass();
        }

        #endregion

        #region Public Functions
        /// <summary>
        /// Refreshes the collection of devices.
        /// </summary>
        public void Refresh()
        {
            _deviceManager.RefreshDeviceList();

            // Deteremine how many WPD devices are connected
            uint devicecount = 8;
            // With a null array this only returns the device count; the initial 8 is overwritten.
            _deviceManager.GetDevices(null, ref devicecount);
            // Get the device id(s)
            string[] deviceIds = new string[devicecount];
            if (0 < devicecount) _deviceManager.GetDevices(deviceIds, ref devicecount);

            // Null or empty ids are skipped. Refresh adds to the existing items without clearing
            // them first.
            foreach (string deviceId in deviceIds)
                if (deviceId != null && deviceId != "")
                    Add(new PortableDevice(deviceId));
        }
        #endregion
    }
}
