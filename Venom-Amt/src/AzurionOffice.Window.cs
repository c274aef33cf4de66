/*
 * Builds a desktop window with six tabs whose buttons send requests, decisions, dispatch changes
 * and document edits to a server. Small factory helpers place labelled inputs at fixed
 * coordinates, and each button runs an action. Every server call goes through Api, which posts a
 * JSON object with an "action" key to the ApiUrl setting. Write shows the reply's message and then
 * calls Reload, which fetches one "overview" object and refills every RecordList from the array
 * named by its Source. The first reload runs on the form's Load event.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>The main window's controls and its calls to the office server.</summary>
internal sealed partial class AzurionOffice {
    /// <summary>
    /// A single static client is shared by every window instance, so several windows in one process
    /// reuse the same connection pool.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// Records appends each list it creates here, and Reload refills exactly these lists.
    /// </summary>
    private readonly List<RecordList> lists = new List<RecordList>();
    private readonly Label status = new Label { Location = new Point(12, 532), Size = new Size(756, 22) };

    public AzurionOffice() {
        Text = "Venom Amt"; ClientSize = new Size(780, 560);
        var tabs = new TabControl { Location = new Point(0, 0), Size = new Size(780, 525) };
        // The tab control must be added first and the status label second, because code that looks
        // controls up by index expects the tabs at Controls[0] and the status label at
        // Controls[1].
        Controls.Add(tabs); Controls.Add(status);
        // Pages appear in the order this local function is called, so the Antrag page is tab 0 and
        // the Dokumente page is the last tab.
        TabPage Tab(string text) { var page = new TabPage(text); tabs.TabPages.Add(page); return page; }

        var request = Tab("Antrag");
        var kind = Labeled(request, "Art", Combo(12, "Personalausweis", "Führerschein", "Waffenschein", "Umzug", "Personenbeförderungsschein"));
        var purpose = Labeled(request, "Zweck", Combo(44, "Erstausstellung", "Verlängerung", "Ersatz"));
        var property = Labeled(request, "Immobiliennummer", Box(76));
        var discord = Labeled(request, "Discord-ID", Box(108));
        var reason = Labeled(request, "Begründung", Box(140, 80));
        var office = new Label { Location = new Point(170, 228), Size = new Size(300, 22) };
        var details = new Label { Location = new Point(170, 252), Size = new Size(300, 44) };
        request.Controls.AddRange(new Control[] { office, details });
        // The handler is wired and then called once, so the office and detail labels already match
        // the first kind before the user changes anything.
        kind.SelectedIndexChanged += (sender, e) => UpdateOfficeFields(kind, purpose, property, office, details);
        UpdateOfficeFields(kind, purpose, property, office, details);
        Command(request, "Antrag senden", 170, 300, () => SubmitOfficeRequest(kind, purpose, property, discord, reason));

        // This list and the pending list on the desk tab both read the "requests" array and differ
        // only in the columns they show.
        var mine = Records(Tab("Meine Anträge"), "requests", "id", "kind", "request_purpose", "status");
        var answer = new TextBox { Location = new Point(12, 220), Size = new Size(736, 100), Multiline = true, ReadOnly = true };
        // Records has already added the list to the tab page, so its Parent is that page and the
        // answer box lands beside it.
        mine.Parent.Controls.Add(answer);
        mine.SelectedIndexChanged += (sender, e) => SelectedDecisionChanged(mine, answer);

        var desk = Tab("Antragsbearbeitung");
        var pending = Records(desk, "requests", "id", "kind", "request_purpose", "property_number", "applicant_discord_id", "reason", "status");
        // An empty stored string splits to a single empty entry, which matches no class, so every
        // box starts unchecked.
        var classes = Labeled(desk, "Führerscheinklassen", Classes(220, ""));
        var issueName = Labeled(desk, "RP-Name", Box(328));
        var note = Labeled(desk, "Rückmeldung", Box(360, 40));
        Command(desk, "Genehmigen", 170, 410, () => DecideOfficeRequest(pending, classes, issueName, note, "approved"));
        Command(desk, "Ablehnen", 330, 410, () => DecideOfficeRequest(pending, classes, issueName, note, "rejected"));

        var centre = Tab("Leitstelle");
        var jobs = Records(centre, "dispatches", "id", "faction", "kind", "location", "priority", "status");
        var jobDetails = new Label { Location = new Point(12, 220), Size = new Size(736, 40) };
        centre.Controls.Add(jobDetails);
        jobs.SelectedIndexChanged += (sender, e) => ShowDispatchDetails(jobs, jobDetails);
        var next = Labeled(centre, "Nächster Status", Combo(268, "Unterwegs", "Vor Ort", "Fertig"));
        Command(centre, "Status setzen", 480, 266, () => SetDispatchStatus(jobs, next));
        Command(centre, "Erneut senden", 170, 306, () => ResendSelectedDispatch(jobs));
        Command(centre, "Abschließen", 330, 306, () => CloseSelectedDispatch(jobs));

        var dispatch = Tab("Neuer Einsatz");
        var priority = Labeled(dispatch, "Priorität", Combo(12, "Normal", "Hoch", "Sofort"));
        var dispatchKind = Labeled(dispatch, "Art", Box(44));
        var location = Labeled(dispatch, "Ort", Box(76));
        // The keys group the three instruction boxes by their name, and the whole dictionary is
        // passed to SendDispatch along with the other inputs.
        var fields = new Dictionary<string, TextBox> {
            ["polizei"] = Labeled(dispatch, "Polizei", Box(108, 60)),
            ["rettungsdienst"] = Labeled(dispatch, "Rettungsdienst", Box(176, 60)),
            ["feuerwehr"] = Labeled(dispatch, "Feuerwehr", Box(244, 60))
        };
        var notify = new CheckBox { Location = new Point(170, 312), Size = new Size(300, 24), Text = "Fraktionen benachrichtigen" };
        dispatch.Controls.Add(notify);
        Command(dispatch, "Senden", 170, 344, () => SendDispatch(priority, dispatchKind, location, fields, notify));

        var documents = Records(Tab("Dokumente"), "documents", "id", "kind", "character_name", "driver_classes");
        // ItemActivate fires on double-click or Enter, and the handler passes the record held in
        // the first selected item's Tag.
        documents.ItemActivate += (sender, e) => EditDocument(documents.Selected);
        // The lambda is async void, so a failure inside Reload is caught and shown there rather
        // than thrown to the caller.
        Load += async (sender, e) => await Reload();
    }

    /// <summary>
    /// Opens a modal dialog for one document and reloads all lists only when the dialog closes with
    /// OK. The class picker exists only for records whose kind is "driver"; for any other kind it
    /// is null.
    /// </summary>
    private async void EditDocument(Dictionary<string, object> doc) {
        using (var dialog = new Form { Text = "Dokument #" + TextOf(doc, "id"), ClientSize = new Size(490, 300) }) {
            var rpName = Labeled(dialog, "RP-Name", Box(12));
            rpName.Text = TextOf(doc, "character_name");
            var classes = TextOf(doc, "kind") == "driver" ? Labeled(dialog, "Führerscheinklassen", Classes(44, TextOf(doc, "driver_classes"))) : null;
            var reason = Labeled(dialog, "Grund", Box(152, 60));
            // The button variable must be definitely assigned before the lambda captures it, so it
            // starts as null and the lambda later sees the created button.
            Button save = null;
            save = Command(dialog, "Speichern", 170, 222, () => SaveDocument(doc, rpName, classes, reason, save, dialog));
            if (dialog.ShowDialog(this) == DialogResult.OK) await Reload();
        }
    }

    /// <summary>
    /// Places a caption label at x 12, three pixels below the control's top edge, so the control
    /// must already have its location. The label is added before the control, so within a parent
    /// each control's caption comes just before it in Controls order.
    /// </summary>
    private static T Labeled<T>(Control parent, string caption, T control) where T : Control {
        parent.Controls.Add(new Label { Location = new Point(12, control.Top + 3), Size = new Size(155, 22), Text = caption });
        parent.Controls.Add(control);
        return control;
    }

    /// <summary>
    /// A height above 24 turns on Multiline, because a single-line TextBox ignores the requested
    /// height. For example, Box(140, 80) is multiline and Box(76) is not.
    /// </summary>
    private static TextBox Box(int y, int height = 24) => new TextBox { Location = new Point(170, y), Size = new Size(300, height), Multiline = height > 24 };

    /// <summary>
    /// DropDownList allows only the given items to be chosen. Selecting index 0 means the combo is
    /// never empty, but it also means at least one item is required, otherwise setting the index
    /// throws.
    /// </summary>
    private static ComboBox Combo(int y, params object[] items) {
        var combo = new ComboBox { Location = new Point(170, y), Size = new Size(300, 24), DropDownStyle = ComboBoxStyle.DropDownList };
        combo.Items.AddRange(items);
        combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>
    /// Checks each fixed class that appears exactly in the comma-separated stored text. For
    /// example, "B,C" checks B and C but not BE or CE, while "B, C" checks only B because entries
    /// are not trimmed.
    /// </summary>
    private static CheckedListBox Classes(int y, string stored) {
        var classes = new CheckedListBox { Location = new Point(170, y), Size = new Size(300, 100), CheckOnClick = true };
        foreach (string item in new[] { "A", "B", "BE", "C", "CE", "D" }) classes.Items.Add(item, stored.Split(',').Contains(item));
        return classes;
    }

    private static Button Command(Control parent, string text, int x, int y, Action click) {
        var button = new Button { Location = new Point(x, y), Size = new Size(150, 30), Text = text };
        button.Click += (sender, e) => click();
        parent.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Every list sits at the same spot on its page, so each page can hold only one list without
    /// overlap. Registering the list lets Reload fill it.
    /// </summary>
    private RecordList Records(Control parent, string source, params string[] keys) {
        var list = new RecordList(source, keys) { Location = new Point(12, 12), Size = new Size(736, 200) };
        parent.Controls.Add(list);
        lists.Add(list);
        return list;
    }

    /// <summary>
    /// A null record, a missing key or a null value all yield "", and numbers become text, so an id
    /// of 7 becomes "7".
    /// </summary>
    internal static string TextOf(Dictionary<string, object> record, string key) =>
        record != null && record.TryGetValue(key, out object value) ? Convert.ToString(value) : "";

    /// <summary>
    /// Pairs alternate key and value, and a later duplicate key overwrites an earlier one,
    /// including "action". An odd count throws when the last value is read.
    /// </summary>
    private static Dictionary<string, object> FormData(string action, params string[] pairs) {
        var data = new Dictionary<string, object> { ["action"] = action };
        for (int i = 0; i < pairs.Length; i += 2) data[pairs[i]] = pairs[i + 1];
        return data;
    }

    /// <summary>
    /// Items are joined in list order, not in click order, so checking C and then B still gives
    /// "B,C".
    /// </summary>
    private static string SelectedClasses(CheckedListBox classes) => string.Join(",", classes.CheckedItems.Cast<object>());

    private void SetStatus(string text) => status.Text = text;

    private async Task<Dictionary<string, object>> Api(Dictionary<string, object> data) {
        var json = new JavaScriptSerializer();
        // The body is parsed before the status is checked, so an error reply's "message" becomes
        // the exception text. A body that is not a JSON object fails the cast.
        using (var response = await Http.PostAsync(ConfigurationManager.AppSettings["ApiUrl"], new StringContent(json.Serialize(data), Encoding.UTF8, "application/json"))) {
            var answer = (Dictionary<string, object>)json.DeserializeObject(await response.Content.ReadAsStringAsync());
            if (!response.IsSuccessStatusCode) throw new HttpRequestException(TextOf(answer, "message"));
            return answer;
        }
    }

    private async Task Write(Dictionary<string, object> data) {
        // On failure the status shows the error and no reload happens; on success the reply's
        // message stays visible while all lists are refreshed.
        try { SetStatus(TextOf(await Api(data), "message")); }
        catch (Exception ex) { SetStatus(ex.Message); return; }
        await Reload();
    }

    private async Task Reload() {
        try {
            var overview = await Api(FormData("overview"));
            // A Source missing from the overview throws, which the catch reports. Lists earlier in
            // the loop keep their new contents, and later lists are left as they were.
            foreach (RecordList list in lists) list.Fill((object[])overview[list.Source]);
        } catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment for dialogs and the clipboard.
    /// </summary>
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new AzurionOffice());
    }
}
