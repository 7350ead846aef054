namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A quick search: the server finds objects whose title or file name contains the text. The
    /// quick search itself has only the Contains operator.
    /// </summary>
    internal class QuickSearchCondition
    {
        public QuickSearchCondition(SearchOperator search_operator, string value)
        {
            Operator = search_operator;
            Value = value ?? "";
        }

        public SearchOperator Operator { get; }

        public string Value { get; }
    }
}
