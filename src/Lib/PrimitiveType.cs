namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A single value in a JSON body, such as an authentication token or a check-out status.
    /// </summary>
    public class PrimitiveType<T>
    {
        public T Value { get; set; }
    }
}
