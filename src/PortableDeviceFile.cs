/*
 * Holds a device file's id and name plus the size and UTC modified date that DownloadFile compares
 * against.
 */
using System;

namespace PortableDevices
{
    public class PortableDeviceFile : PortableDeviceObject
    {
        public long fileSize;
        public DateTime dateUTC;

        public PortableDeviceFile(string id, string name, long objSiz, DateTime objDateUTC)
         : base(id, name)
        {
            fileSize = objSiz;
            dateUTC = objDateUTC;
        }
    }
}
