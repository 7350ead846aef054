using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Client;

namespace PriraTor.Connectors.MFiles.Client.Forms
{
    /// <summary>
    /// Search dialog: a search box, a grid whose columns are the given bindings, OK and Cancel.
    /// Searching runs the search delegate, or narrows the given rows to those with a bound column
    /// that contains the text. OK or a double-click with a row selected hands that row back.
    /// </summary>
    public class Search_Form : Form
    {
        public class ColumnBinding
        {
            public ColumnBinding(string header, string property_name)
            {
                Header = header;
                PropertyName = property_name;
            }

            public string Header { get; }

            public string PropertyName { get; }
        }

        public delegate List<object> SearchDelegate(string search_text);

        private readonly TextBox _searchTextBox = new TextBox { Name = "searchTextBox", Dock = DockStyle.Fill };
        private readonly Button _searchButton = new Button { Name = "searchButton", Text = "Search", Dock = DockStyle.Right };
        private readonly DataGridView _resultsGrid = new DataGridView
        {
            Name = "resultsGrid",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        private readonly Button _okButton = new Button { Name = "okButton", Text = "OK", Dock = DockStyle.Right };
        private readonly Button _cancelButton = new Button { Name = "cancelButton", Text = "Cancel", Dock = DockStyle.Right, DialogResult = DialogResult.Cancel };

        private IContext _context;
        private List<ColumnBinding> _columns;
        private SearchDelegate _search;
        private List<object> _rows = new List<object>();

        public Search_Form()
        {
            Width = 640;
            Height = 420;
            StartPosition = FormStartPosition.CenterParent;

            var search_panel = new Panel { Dock = DockStyle.Top, Height = 28 };
            search_panel.Controls.Add(_searchTextBox);
            search_panel.Controls.Add(_searchButton);

            var button_panel = new Panel { Dock = DockStyle.Bottom, Height = 32 };
            button_panel.Controls.Add(_okButton);
            button_panel.Controls.Add(_cancelButton);

            // Docked controls lay out from the last added, so the filling grid comes first.
            Controls.Add(_resultsGrid);
            Controls.Add(search_panel);
            Controls.Add(button_panel);

            AcceptButton = _searchButton;
            CancelButton = _cancelButton;

            _searchButton.Click += (sender, e) => RunSearch();
            _okButton.Click += (sender, e) => AcceptSelection();
            _resultsGrid.CellDoubleClick += (sender, e) => AcceptSelection();
        }

        /// <summary>
        /// Shows the given rows, narrowed by the search text to those with a bound column that
        /// contains it (ignoring case).
        /// </summary>
        public DialogResult ShowDialog<T>(IContext context, ISetting position_setting, string title, List<ColumnBinding> columns,
                                          List<T> rows, IWin32Window owner, out T selected)
        {
            SearchDelegate search = text => rows.Where(row => columns.Any(column =>
                    (CellText(row, column) ?? "").IndexOf(text ?? "", StringComparison.CurrentCultureIgnoreCase) >= 0))
                .Cast<object>().ToList();

            return ShowDialog(context, position_setting, title, columns, search, owner, true, out selected);
        }

        /// <summary>
        /// Searches through the delegate; a null answer shows no rows. With search_on_open the
        /// empty search runs as the form opens, otherwise it waits for the user's text.
        /// </summary>
        public DialogResult ShowDialog<T>(IContext context, ISetting position_setting, string title, List<ColumnBinding> columns,
                                          SearchDelegate search, IWin32Window owner, bool search_on_open, out T selected)
        {
            _context = context;
            _columns = columns;
            _search = search;
            Text = title;

            _resultsGrid.Columns.Clear();
            foreach (var column in columns)
            {
                _resultsGrid.Columns.Add(column.PropertyName, column.Header);
            }

            // The position setting holds "X,Y"; the form opens there and writes its place back.
            var position = position_setting?.Value?.Split(',');
            if (position?.Length == 2 && int.TryParse(position[0], out var x) && int.TryParse(position[1], out var y))
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(x, y);
            }

            if (search_on_open)
            {
                Shown += (sender, e) => RunSearch();
            }

            var result = ShowDialog(owner);

            if (position_setting != null)
            {
                position_setting.Value = $"{Location.X},{Location.Y}";
            }

            var row = _resultsGrid.CurrentRow;
            selected = result == DialogResult.OK && row != null ? (T)_rows[row.Index] : default(T);
            return result;
        }

        private void RunSearch()
        {
            _rows = _search(_searchTextBox.Text) ?? new List<object>();
            _context.LogDebugMessage(LogLevel.Trace, $"Search '{_searchTextBox.Text}' found {_rows.Count} rows");

            _resultsGrid.Rows.Clear();
            foreach (var row in _rows)
            {
                _resultsGrid.Rows.Add(_columns.Select(column => (object)CellText(row, column)).ToArray());
            }
        }

        private void AcceptSelection()
        {
            if (_resultsGrid.CurrentRow != null && _resultsGrid.CurrentRow.Index < _rows.Count)
            {
                DialogResult = DialogResult.OK;
            }
        }

        private static string CellText(object row, ColumnBinding column)
        {
            return row?.GetType().GetProperty(column.PropertyName)?.GetValue(row)?.ToString();
        }
    }
}
