namespace PortableDevices
{
    /// <summary>
    /// Base class for all the WPD objects that can be presented to the client.
    /// </summary>
    public abstract class PortableDeviceObject
    {
        /// <summary>
        /// Id is the WPD object id used for transfers and property commands; Name is what is shown
        /// and saved locally.
        /// </summary>
        protected PortableDeviceObject(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }

        public string Name { get; private set; }
    }
}
