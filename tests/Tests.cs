/*
 * Tests the window through its real controls against an HttpListener on ApiUrl. The listener
 * records each request body and answers every request with the same JSON and a status set per
 * test. Each test constructs a fresh window, waits for its first load, then clicks buttons and
 * reads Received and the status label. Setup tests call private static methods of Setup by
 * reflection and check the files Install writes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The window's jobs through its controls, against a loopback server at ApiUrl.
public sealed class AzurionOfficeTests : IDisposable {
    private static readonly List<string> Received = new List<string>();
    /// <summary>
    /// The listener reads this value for each reply, so changing it affects the next request only.
    /// </summary>
    private static int answerStatus;
    private readonly AzurionOffice window = new AzurionOffice();

    static AzurionOfficeTests() {
        var server = new HttpListener();
        server.Prefixes.Add(ConfigurationManager.AppSettings["ApiUrl"]);
        server.Start();
        // The background flag keeps this endless loop from holding the test process open.
        new Thread(() => {
            while (true) {
                var context = server.GetContext();
                // Double quotes are turned into single quotes so expected bodies can be written
                // inside C# strings.
                Received.Add(new StreamReader(context.Request.InputStream).ReadToEnd().Replace('"', '\''));
                context.Response.StatusCode = answerStatus;
                // Every request gets this body, which holds a message and one record for each of
                // the three overview sources.
                context.Response.Close(Encoding.UTF8.GetBytes("{'message':'Antwort','requests':[{'id':7,'decision_note':'Willkommen'}],'dispatches':[{'id':5,'faction':'feuerwehr','priority':'hoch','instructions':'Löschen'}],'documents':[{'id':9,'kind':'driver','driver_classes':'B,C'}]}".Replace('\'', '"')), false);
            }
        }) { IsBackground = true }.Start();
    }

    public AzurionOfficeTests() {
        Received.Clear();
        answerStatus = 200;
        window.Show();
        // Showing the window raises Load, so this waits for the first overview to fill every list.
        Until(Loaded);
    }

    public void Dispose() => window.Dispose();

    private TabControl Tabs => (TabControl)window.Controls[0];

    private bool Loaded() => Tabs.Controls.Cast<Control>().All(page => page.Controls.OfType<RecordList>().All(list => list.Items.Count > 0));

    private string Status => window.Controls[1].Text;

    /// <summary>
    /// Messages are pumped while waiting so async continuations on the UI thread can run. The wait
    /// fails after 15 seconds.
    /// </summary>
    private static void Until(Func<bool> done) => Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return done(); }, 15000));

    // Waits for the reload that ends a write (it fills every list at once); answers what the write sent.
    private string Write(Action act) {
        // Emptying the list on tab 1 makes Loaded false until the reload that follows the write
        // has refilled it.
        Get<RecordList>(Tabs.TabPages[1]).Items.Clear();
        act();
        Until(Loaded);
        // The last body is the reload's overview, so the write itself is second to last.
        return Received[Received.Count - 2];
    }

    /// <summary>
    /// The assignment's value is the page it just selected.
    /// </summary>
    private TabPage Tab(string text) => Tabs.SelectedTab = Tabs.TabPages.Cast<TabPage>().Single(page => page.Text == text);

    private TabPage Selected(string tab) {
        // Selects the first row of each list on the tab before returning the tab.
        foreach (var list in Tab(tab).Controls.OfType<RecordList>()) list.Items[0].Selected = true;
        return Tabs.SelectedTab;
    }

    private static T Get<T>(Control parent, int index = 0) => parent.Controls.OfType<T>().ElementAt(index);

    /// <summary>
    /// Single requires exactly one button with that text, and the returned Action clicks it later.
    /// </summary>
    private static Action Click(Control parent, string text) => parent.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick;

    // A timer acts on the dialog that runs inside a click.
    private static IDisposable WhenOpen(Action<Form> act) {
        var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (sender, e) => {
            if (Application.OpenForms.Count > 1) { timer.Dispose(); act(Application.OpenForms[1]); }
        };
        return timer;
    }

    // Each form's write, its combos at their last item.
    [Theory]
    [InlineData("Antrag", "Antrag senden", "{'action':'office_request','kind':'passenger','request_purpose':'replace','property_number':'','applicant_discord_id':'4711','reason':'Taxi'}", "", "4711", "Taxi")]
    [InlineData("Antragsbearbeitung", "Genehmigen", "{'action':'office_decide','id':'7','decision':'approved','note':'Gut','issue_character_name':'Max','driver_classes':''}", "Max", "Gut")]
    [InlineData("Leitstelle", "Status setzen", "{'action':'dispatch_status','id':'5','faction':'feuerwehr','status':'fertig'}")]
    [InlineData("Leitstelle", "Erneut senden", "{'action':'dispatch_resend','id':'5','faction':'feuerwehr'}")]
    [InlineData("Leitstelle", "Abschließen", "{'action':'dispatch_close','id':'5'}")]
    [InlineData("Neuer Einsatz", "Senden", "{'action':'dispatch_create','server':'1','kind':'Brand','location':'Hafen','priority':'sofort'," +
        "'instructions':{'polizei':'Absperren','rettungsdienst':'','feuerwehr':'Löschen'},'notify':false}", "Brand", "Hafen", "Absperren", "", "Löschen")]
    public void WritesWhatItsFormHolds(string tab, string button, string sent, params string[] texts) {
        var page = Selected(tab);
        // Moving combos to their last item gives the values in the expected bodies. For example,
        // "Personenbeförderungsschein" and "Ersatz" are sent as 'passenger' and 'replace', and
        // "Sofort" is sent as 'sofort'.
        foreach (var combo in page.Controls.OfType<ComboBox>()) combo.SelectedIndex = combo.Items.Count - 1;
        // Texts fill text boxes in creation order. On Antrag this means property number "",
        // Discord-ID "4711" and reason "Taxi".
        for (int i = 0; i < texts.Length; i++) Get<TextBox>(page, i).Text = texts[i];
        // Any confirmation box is answered Yes, so the write goes through.
        using (WhenOpen(box => box.DialogResult = DialogResult.Yes)) Assert.Equal(sent, Write(Click(page, button)));
        Assert.Equal("Antwort", Status);
    }

    [Fact]
    public void ShowsTheAnswerAndTheDispatchDetails() {
        Assert.Equal("Willkommen", Get<TextBox>(Selected("Meine Anträge")).Text);
        // The details label was added before the caption of "Nächster Status", so it is the first
        // label on the page.
        Assert.Equal("Priorität: hoch · Löschen", Get<Label>(Selected("Leitstelle")).Text);
    }

    [Fact]
    public void EditsADocument() {
        var list = Get<RecordList>(Selected("Dokumente"));
        // This timer is not disposed here; it disposes itself once the dialog appears. The
        // dialog's first text box is the RP-Name and the second is the reason, because a document
        // of kind "driver" adds a checked list rather than a text box.
        WhenOpen(dialog => {
            Get<TextBox>(dialog).Text = "Maxi";
            Get<TextBox>(dialog, 1).Text = "Heirat";
            Click(dialog, "Speichern")();
        });
        // A double-click raises ItemActivate.
        Assert.Equal("{'action':'rp_document_edit','id':'9','character_name':'Maxi','driver_classes':'B,C','note':'Heirat'}",
            Write(() => typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new[] { EventArgs.Empty })));
    }

    [Fact]
    public void KindRoutesTheOfficeAndTheMoveTakesNoPurpose() {
        var page = Tab("Antrag");
        // Index 2 is "Waffenschein", and label 5 is the office label that follows the five
        // captions. Index 3 is "Umzug".
        Get<ComboBox>(page).SelectedIndex = 2;
        Assert.Equal("Zuständig: Polizei", Get<Label>(page, 5).Text);
        Get<ComboBox>(page).SelectedIndex = 3;
        Assert.False(Get<ComboBox>(page, 1).Enabled);
    }

    [Fact]
    public void SendsNothingWithoutSelectionOrConsentAndShowsAFailure() {
        var page = Tab("Leitstelle");
        // No row is selected yet, so only the status changes.
        Click(page, "Erneut senden")();
        Assert.Equal("Bitte zuerst einen Fraktionsauftrag auswählen.", Status);
        using (WhenOpen(box => box.DialogResult = DialogResult.No)) Click(Selected("Leitstelle"), "Abschließen")();
        // The only recorded body is the window's first overview, so neither the unselected resend
        // nor the declined close sent anything.
        Assert.Single(Received);
        answerStatus = 400;
        // The row selected above is still selected, so this resend is sent. The 400 reply's
        // message then reaches the status through the exception.
        Click(page, "Erneut senden")();
        Until(() => Status == "Antwort");
    }
}

// Venom-Setup's jobs; Install by its real path: the stand-in in stubs/, pwsh, Install-Venom.ps1.
public sealed class SetupTests {
    /// <summary>
    /// Invokes a private static member of Setup by name; exceptions arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static object Call(string method, params object[] args) => typeof(Setup).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    [Fact]
    public void VerifiesItsPayload() => Assert.Equal(0, Call("Main", new object[] { new[] { "--verify" } }));

    [Fact]
    public void InstallsAndKeepsANewerVersion() {
        string root = Path.GetTempPath() + Guid.NewGuid(), target = root + "/Programs/Venom Amt/Venom-Amt.exe";
        // Both profile folders point at a fresh temp root, so installed files land under it.
        Environment.SetEnvironmentVariable("LOCALAPPDATA", root);
        Environment.SetEnvironmentVariable("APPDATA", root);
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory + "/../../../../stubs";
        Call("Install");
        // The shortcut's target contains the space in the folder name as %20.
        Assert.Contains("Venom%20Amt/Venom-Amt.exe", File.ReadAllText(root + "/Microsoft/Windows/Start Menu/Programs/Venom Amt.url"));
        File.Copy(typeof(SetupTests).Assembly.Location, target, true);
        // With a different executable placed at the target path, a second install refuses and
        // leaves the earlier install's config file in place.
        Assert.Equal("Eine neuere Version ist bereits installiert.", Assert.Throws<TargetInvocationException>(() => Call("Install")).InnerException.Message);
        Assert.True(File.Exists(target + ".config"));
    }
}
