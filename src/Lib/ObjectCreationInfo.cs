namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// What a new object is made of: its property values and the temporary uploads that become its
    /// files.
    /// </summary>
    public class ObjectCreationInfo
    {
        public PropertyValue[] PropertyValues { get; set; } = new PropertyValue[0];

        public UploadInfo[] Files { get; set; } = new UploadInfo[0];
    }
}
