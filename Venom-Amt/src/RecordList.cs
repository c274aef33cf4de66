/*
 * Shows dictionary records as rows of a details-mode ListView, with one column per configured key.
 * Each row keeps its whole record in Tag, so Selected returns fields that have no column. The
 * owner calls Fill with the array it looked up under Source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

/// <summary>Lists the records of the overview's array Source, one column per key.</summary>
internal sealed class RecordList : ListView {
    private readonly string[] keys;

    public RecordList(string source, params string[] keys) {
        Source = source;
        this.keys = keys;
        // HideSelection off keeps the selected row highlighted while focus is on a button.
        View = View.Details; FullRowSelect = true; HideSelection = false;
        foreach (string key in keys) Columns.Add(key, 120);
    }

    public string Source { get; }

    /// <summary>
    /// Returns the first selected row's record, or null when nothing is selected.
    /// </summary>
    public Dictionary<string, object> Selected => SelectedItems.Count == 0 ? null : (Dictionary<string, object>)SelectedItems[0].Tag;

    /// <summary>
    /// Replaces every row with new ones. Each element must be a dictionary, otherwise the foreach
    /// cast throws.
    /// </summary>
    public void Fill(object[] records) {
        Items.Clear();
        foreach (Dictionary<string, object> record in records)
            Items.Add(new ListViewItem(keys.Select(key => AzurionOffice.TextOf(record, key)).ToArray()) { Tag = record });
    }
}
