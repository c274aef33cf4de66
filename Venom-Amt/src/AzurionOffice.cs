/*
 * Handlers for a form that files office requests and manages dispatch jobs. Each handler reads its
 * controls, turns combo box positions into fixed code strings, and packs an action name with key
 * and value pairs through FormData. Most handlers pass the result to Write, but SaveDocument
 * awaits Api so it can show the returned message and close its dialog. Handlers that act on a grid
 * row take it from Selected, and when nothing is selected they set a status line and send nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

internal sealed partial class AzurionOffice : Form {
    private void UpdateOfficeFields(ComboBox kind, ComboBox purpose, TextBox property, Label office, Label details) {
        // Index 3 is the kind that SubmitOfficeRequest sends as "move", so the purpose choice is
        // disabled for it; index 2, sent as "weapon", is shown as handled by the police.
        bool realEstate = kind.SelectedIndex == 3;
        purpose.Enabled = !realEstate;
        office.Text = kind.SelectedIndex == 2 ? "Zuständig: Polizei" : "Zuständig: Bürgeramt";
        details.Text = realEstate ? "Gib die neue Immobiliennummer an. Nach der Genehmigung ändert sich dein gemeldeter Wohnsitz." : "Die Sachbearbeitung trägt deinen RP-Namen bei der Ausstellung ein.";
    }

    private async void SubmitOfficeRequest(ComboBox kind, ComboBox purpose, TextBox property, TextBox discord, TextBox reason) {
        // Each array is indexed by the combo box position, so its order must match the items, and
        // a missing selection (index -1) throws; the purpose is still sent while its box is
        // disabled.
        await Write(FormData("office_request", "kind", new[] { "person", "driver", "weapon", "move", "passenger" }[kind.SelectedIndex],
            "request_purpose", new[] { "first", "renew", "replace" }[purpose.SelectedIndex],
            "property_number", property.Text, "applicant_discord_id", discord.Text, "reason", reason.Text));
    }

    private void SelectedDecisionChanged(RecordList records, TextBox note) {
        string answer = TextOf(records.Selected, "decision_note");
        // A missing or empty decision note shows a placeholder text instead.
        note.Text = string.IsNullOrEmpty(answer) ? "Für diesen Antrag liegt noch keine Rückmeldung vor." : answer;
    }

    private void ShowDispatchDetails(RecordList grid, Label details) {
        var record = grid.Selected;
        details.Text = record == null ? "Keine Einsatzdetails ausgewählt." : "Priorität: " + TextOf(record, "priority") + " · " + TextOf(record, "instructions");
    }

    private async void SetDispatchStatus(RecordList grid, ComboBox next) {
        var record = grid.Selected;
        if (record == null) { SetStatus("Bitte zuerst einen Einsatz auswählen."); return; }
        // The status array is indexed the same way as in SubmitOfficeRequest, so "unterwegs",
        // "vor_ort" and "fertig" must stay in the order of the combo box items.
        await Write(FormData("dispatch_status", "id", TextOf(record, "id"),
                             "faction", TextOf(record, "faction"),
                             "status", new[] { "unterwegs", "vor_ort", "fertig" }[next.SelectedIndex]));
    }

    private async void ResendSelectedDispatch(RecordList grid) {
        var record = grid.Selected;
        if (record == null) { SetStatus("Bitte zuerst einen Fraktionsauftrag auswählen."); return; }
        await Write(FormData("dispatch_resend", "id", TextOf(record, "id"), "faction", TextOf(record, "faction")));
    }

    private async void CloseSelectedDispatch(RecordList grid) {
        var record = grid.Selected;
        if (record == null) { SetStatus("Bitte zuerst einen Einsatz auswählen."); return; }
        string id = TextOf(record, "id");
        // Closing applies to every faction, so it asks first and stops on any answer but Yes.
        if (MessageBox.Show(this, "Einsatz #" + id + " für alle Fraktionen abschließen?",
                "Leitstelle", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        await Write(FormData("dispatch_close", "id", id));
    }

    private async void SendDispatch(ComboBox priority, TextBox kind, TextBox location, Dictionary<string, TextBox> fields, CheckBox notify) {
        var data = FormData("dispatch_create", "server", "1", "kind", kind.Text, "location", location.Text,
            "priority", new[] { "normal", "hoch", "sofort" }[priority.SelectedIndex]);
        // Instructions go as one nested map from each field key to that box's text, and notify
        // goes as a boolean rather than text.
        data["instructions"] = fields.ToDictionary(field => field.Key, field => field.Value.Text);
        data["notify"] = notify.Checked;
        await Write(data);
    }

    private async void DecideOfficeRequest(RecordList grid, CheckedListBox classes, TextBox issueName, TextBox note, string decision) {
        var record = grid.Selected;
        if (record == null) { SetStatus("Bitte einen Antrag auswählen."); return; }
        await Write(FormData("office_decide", new[] {
            "id", TextOf(record, "id"), "decision", decision, "note", note.Text,
            "issue_character_name", issueName.Text, "driver_classes", SelectedClasses(classes)
        }));
    }

    private async void SaveDocument(Dictionary<string, object> doc, TextBox rpName, CheckedListBox classes, TextBox reason, Button save, Form dialog) {
        // The button stays disabled during the call so the edit cannot be sent twice, and it is
        // re-enabled only on failure. On success, setting DialogResult to OK closes a modally
        // shown dialog.
        save.Enabled = false;
        try {
            // Without a class list, driver_classes is sent as an empty string.
            var response = await Api(FormData("rp_document_edit", "id", TextOf(doc, "id"), "character_name", rpName.Text, "driver_classes", classes == null ? "" : SelectedClasses(classes), "note", reason.Text));
            SetStatus(TextOf(response, "message"));
            dialog.DialogResult = DialogResult.OK;
        } catch (Exception ex) { MessageBox.Show(dialog, ex.Message, "Dokument aktualisieren"); save.Enabled = true; }
    }
}
