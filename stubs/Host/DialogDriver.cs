// Stand-in for the user at the connector's dialogs: answers each dialog that opens through its
// controls, so that a job runs under xvfb-run without a person at the screen.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Host
{
    public static class DialogDriver
    {
        /// <summary>Runs action while each dialog that opens is handed to answer once.</summary>
        public static T Answering<T>(Action<Form> answer, Func<T> action)
        {
            var answered = new HashSet<Form>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form.Visible && answered.Add(form))
                        {
                            answer(form);
                            return;
                        }
                    }
                };
                timer.Start();
                return action();
            }
        }

        /// <summary>Types the text into the search box, searches, picks row and presses OK (Cancel when row is negative).</summary>
        public static void SearchAndPick(Form form, string text, int row)
        {
            if (text != null)
            {
                Find<TextBox>(form, "searchTextBox").Text = text;
                Find<Button>(form, "searchButton").PerformClick();
            }

            var grid = Find<DataGridView>(form, "resultsGrid");
            if (row < 0 || row >= grid.Rows.Count)
            {
                Find<Button>(form, "cancelButton").PerformClick();
                return;
            }

            grid.CurrentCell = grid.Rows[row].Cells[0];
            Find<Button>(form, "okButton").PerformClick();
        }

        /// <summary>Chooses the item in a list dialog and presses OK; Cancel when it is not listed.</summary>
        public static void Choose(Form form, string item)
        {
            var list = Find<ListBox>(form, "itemsListBox");
            list.SelectedIndex = list.Items.IndexOf(item);
            Find<Button>(form, list.SelectedIndex < 0 ? "cancelButton" : "okButton").PerformClick();
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            var found = form.Controls.Find(name, true);
            return found.Length > 0 ? (T)found[0] : throw new InvalidOperationException($"No control '{name}' on '{form.Text}'");
        }
    }
}
