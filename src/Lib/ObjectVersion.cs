namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// One version of a vault object as the server returns it. The check-out flags are seen from the
    /// signed-in user: ObjectCheckedOutToThisUser implies ObjectCheckedOut.
    /// </summary>
    public class ObjectVersion
    {
        public ObjVer ObjVer { get; set; }

        public string Title { get; set; }

        public int Class { get; set; }

        public ObjectFile[] Files { get; set; } = new ObjectFile[0];

        public bool ObjectCheckedOut { get; set; }

        public bool ObjectCheckedOutToThisUser { get; set; }
    }
}
