using System;

namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// Filters value list items by name, ignoring case. The server's filter matches names that
    /// contain the text; Equals, StartsWith and EndsWith narrow that on the client.
    /// </summary>
    internal class NameFilterCondition
    {
        public NameFilterCondition(SearchOperator search_operator, string value)
        {
            Operator = search_operator;
            Value = value ?? "";
        }

        public SearchOperator Operator { get; }

        public string Value { get; }

        public bool Matches(string name)
        {
            name = name ?? "";
            switch (Operator)
            {
                case SearchOperator.Equals:
                    return string.Equals(name, Value, StringComparison.OrdinalIgnoreCase);
                case SearchOperator.StartsWith:
                    return name.StartsWith(Value, StringComparison.OrdinalIgnoreCase);
                case SearchOperator.EndsWith:
                    return name.EndsWith(Value, StringComparison.OrdinalIgnoreCase);
                default:
                    return name.IndexOf(Value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }
}
