using System.Collections.Generic;

namespace PortableDevices
{
    /// <summary>
    /// Exposes folder to the type to the client.
    /// </summary>
    public class PortableDeviceFolder : PortableDeviceObject
    {
        public PortableDeviceFolder(string id, string name)
         : base(id, name)
        {
            // GetContents does not fill this; BuildATreeCallBack does.
            FilesAndFolders = new List<PortableDeviceObject>();
        }

        /// <summary>
        /// Gets the files and folders associated with this folder.
        /// </summary>
        public IList<PortableDeviceObject> FilesAndFolders { get; set; }
    }
}
