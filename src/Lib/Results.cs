using System.Collections.Generic;

namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A list answer. MoreResults is set when the server left items out.
    /// </summary>
    public class Results<T>
    {
        public List<T> Items { get; set; } = new List<T>();

        public bool MoreResults { get; set; }
    }
}
