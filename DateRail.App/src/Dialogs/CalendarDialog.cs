/*
 * Builds the calendar dialogs. ShowAsync sends a calendar of kind "holidays" to a region picker
 * and every other calendar, or none, to Form. SubscribeAsync collects a feed address and reopens
 * until the service accepts it or the user cancels. Form edits the calendar returned by Clone(),
 * or a freshly built one, and copies name, color, description and family share back only on Save.
 * Sharing, the ICS link, import, export and deletion go to Service at once and redraw their own
 * panels, and deletion sets _deleted so that the closing Save is skipped.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Holidays;
using DateRail.Core.Ics;
using DateRail.Core.Model;
using DateRail.Core.Time;
using Material.Icons;
using Peldevio.Ui;
using System.IO;
using static DateRail.App.Dialogs.DialogKit;
using Calendar = DateRail.Core.Model.Calendar;

namespace DateRail.App.Dialogs;

/// <summary>
/// Add / edit / subscribe forms for calendars.
/// Holidays is a settings form for the built-in read-only set.
/// </summary>
public static class CalendarDialog
{
    /// <summary>
    /// A null calendar has a null Kind, so it reaches Form, which treats null as a new calendar.
    /// </summary>
    public static Task ShowAsync(Calendar? cal = null)
        => cal?.Kind == "holidays" ? HolidaysAsync(cal) : new Form(cal).RunAsync();

    /// <summary>«Abonnieren» — add an iCalendar feed by URL.</summary>
    public static async Task SubscribeAsync()
    {
        var urlBox = new TextBox { Watermark = "https://… oder webcal://…" };
        var nameBox = new TextBox { Watermark = "Name (optional)", MaxLength = 100 };
        // The default color rotates through the palette by calendar count: with 7 calendars and 6
        // colors, index 7 % 6 = 1 is chosen.
        var color = Format.Colors[Service.Store.Calendars.Count % Format.Colors.Length].Hex;
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, FontSize = 12.5 };
        // The error color comes from the "Danger" resource through a binding, so it follows that
        // resource rather than being fixed here.
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("Danger"));

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock
        {
            Text = "Abonniert werden Kalender-Adressen im iCalendar-Format (.ics), z. B. von Vereinen "
                + "oder Schulen. Sie sind nur lesbar.",
            TextWrapping = TextWrapping.Wrap,
        }.Dim());
        body.Children.Add(Field("Adresse", urlBox));
        body.Children.Add(Field("Name", nameBox));
        body.Children.Add(Field("Farbe", ColorRow(color, c => color = c)));
        body.Children.Add(error);

        // The same body is mounted on every pass through the loop, so after a failed subscription
        // the dialog reopens with the user's address, name and color still filled in.
        Border? holder = default;
        bool done;
        do
        {
            // The callback gets the pressed button index. For any button but "Abonnieren" (0) it
            // returns true, and for 0 it returns false only while the address is blank. The result
            // != 0 means the user left, which ends the loop.
            done = await Host.ShowAsync(
                 "Kalender abonnieren",
                 Mount(ref holder, body), ["Abonnieren", "Abbrechen"], 0, 1,
                 i =>
                 {
                     if (i != 0) return true;
                     error.IsVisible = string.IsNullOrWhiteSpace(urlBox.Text);
                     // The message is assigned even when hidden, because it only shows while
                     // IsVisible is true.
                     error.Text = "Bitte eine Adresse eingeben.";
                     return !error.IsVisible;
                 },
                 MaterialIconKind.LinkVariantPlus, width: 520) != 0;
            // Text is non-null here because the callback refused index 0 with a blank address. A
            // false result from AddSubscriptionAsync keeps done false and shows the form again.
            if (!done)
                done = await Service.AddSubscriptionAsync(urlBox.Text!.Trim(), (nameBox.Text ?? "").Trim(), color);
        } while (!done);
    }

    private static async Task HolidaysAsync(Calendar cal)
    {
        var regions = GermanHolidays.Regions;
        // Entry 0 of the combo is "Aus", so region k appears at k + 1. An unknown or empty saved
        // code gives FindIndex -1, which becomes 0, that is "Aus".
        var selected = Math.Max(0, regions.ToList().FindIndex(r => r.Code == Settings.HolidayRegion) + 1);
        var combo = Combo(["Aus", .. regions.Select(r => r.Name)], selected, i =>
        {
            // Each selection is stored and saved immediately, because this dialog has only a close
            // button. Index 0 stores an empty code, and index i maps back to regions[i - 1].
            Settings.HolidayRegion = i == 0 ? "" : regions[i - 1].Code;
            Settings.Save();
            // After a region change the holiday calendar is also made visible.
            Service.SetVisible(cal.Id, true);
        });
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(new TextBlock
        {
            Text = "Gesetzliche Feiertage werden in allen Ansichten angezeigt. Wähle das Land "
                 + "bzw. Bundesland.",
            TextWrapping = TextWrapping.Wrap,
        }.Dim());
        body.Children.Add(Field("Region", combo));
        // The single button is both default and cancel, and no validator is passed, so closing
        // always succeeds.
        await Host.ShowAsync("Feiertage", body, ["Schließen"], 0, 0, null, MaterialIconKind.CalendarStar, width: 440);
    }

    /// <summary>
    /// Value is what Calendar.FamilyShare stores and Label is what the combo shows. The array order
    /// is the combo index order used both when reading and when writing.
    /// </summary>
    private static readonly (string Value, string Label)[] FamilyShares =
    [
        ("none", "Nicht freigeben"),
        ("busy", "Nur frei/belegt"),
        ("full", "Alle Details"),
    ];

    /// <summary>
    /// Holds one calendar's edit form. Constructor, then RunAsync, which calls Layout and the
    /// render helpers. The helpers read and write _cal and the panel fields.
    /// </summary>
    private sealed class Form
    {
        private readonly Calendar _cal;
        private readonly bool _isNew;
        private readonly bool _editable;
        private readonly bool _isFamily;
        private readonly bool _isSubscription;
        private bool _deleted;
        private string _color;
        private readonly TextBox _name;
        private readonly TextBox _description;
        private ComboBox? _familyShare;
        private readonly StackPanel _shares = new() { Spacing = 6 };
        private readonly StackPanel _icsPanel = new() { Spacing = 6 };
        private ToggleSwitch? _icsSwitch;
        private readonly TextBlock _error;

        public Form(Calendar? cal)
        {
            _isNew = cal == null;
            // A new calendar is a personal one owned by the current user, in the local time zone,
            // fully shared with families, with a rotating palette color.
            _cal = cal?.Clone() ?? new Calendar
            {
                Id = Guid.NewGuid().ToString("D"),
                Kind = "personal",
                Access = "owner",
                Timezone = Tz.LocalId,
                FamilyShare = "full",
                OwnerId = Service.Store.Me?.Id ?? "",
                Color = Format.Colors[Service.Store.Calendars.Count % Format.Colors.Length].Hex,
            };
            _isFamily = _cal.Kind == "family";
            _isSubscription = _cal.Kind == "subscription";
            // New and subscribed calendars are always editable. A family calendar is editable only
            // by a family admin, and any other calendar only by its owner.
            _editable = _isNew || _isSubscription || (_isFamily ? IsFamilyAdmin() : _cal.IsOwner);
            _color = _cal.Color;
            _name = new TextBox { MaxLength = 100, Watermark = "Name" };
            _description = new TextBox { MaxLength = 2000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, Watermark = "Beschreibung" };
            _error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, FontSize = 12.5 };
            _name.Text = _cal.Name;
            _description.Text = _cal.Description;
            _error.Bind(TextBlock.ForegroundProperty, _error.GetResourceObservable("Danger"));
        }

        private bool IsFamilyAdmin()
        {
            var me = Service.Store.Me?.Id;
            // The family is matched either by the calendar's FamilyId or by a family that points
            // to this calendar through CalendarId.
            var fam = Service.Store.Families.FirstOrDefault(f => f.Id == _cal.FamilyId || f.CalendarId == _cal.Id);
            return fam != null && fam.Members.Any(m => m.UserId == me && m.IsAdmin);
        }

        public async Task RunAsync()
        {
            Control content = Layout();
            Border? holder = default;
            var title = _isNew ? "Neuer Kalender" : _cal.Name;
            // In read-only mode there is only "Schließen", which then serves as both index 0 and
            // the cancel index buttons.Length - 1.
            string[] buttons = _editable ? ["Speichern", "Abbrechen"] : ["Schließen"];
            var choice = await Host.ShowAsync(title, Mount(ref holder, content), buttons, 0, buttons.Length - 1,
                i => i != 0 || !_editable || Validate(), MaterialIconKind.Calendar, width: 520);
            // _deleted is set when the calendar was deleted from inside this dialog. Saving
            // afterwards would write it back.
            if (choice != 0 || !_editable || _deleted) return;
            // Text is safe to dereference because Validate rejected blank names before the dialog
            // could close with choice 0.
            _cal.Name = _name.Text!.Trim();
            _cal.Color = _color;
            // Subscriptions keep their description and family share untouched. Their form has no
            // such inputs.
            if (!_isSubscription)
            {
                _cal.Description = (_description.Text ?? "").Trim();
                // _familyShare exists only when AddOwnerSections built it. Otherwise the stored
                // FamilyShare value is left as it was.
                if (_familyShare != null) _cal.FamilyShare = FamilyShares[_familyShare.SelectedIndex].Value;
            }
            Service.SaveCalendar(_cal);
        }

        private bool Validate()
        {
            var ok = !string.IsNullOrWhiteSpace(_name.Text);
            _error.Text = ok ? "" : "Bitte einen Namen eingeben.";
            _error.IsVisible = !ok;
            return ok;
        }

        /// <summary>
        /// Editable forms get inputs. Read-only forms show the color dot and, when not empty, a
        /// selectable description.
        /// </summary>
        private Control Layout()
        {
            var p = new StackPanel { Spacing = 14 };

            if (_editable)
            {
                p.Children.Add(Field("Name", _name));
                p.Children.Add(Field("Farbe", ColorRow(_color, c => _color = c)));
                if (!_isSubscription)
                    p.Children.Add(Field("Beschreibung", _description));
                p.Children.Add(_error);
            }
            else
            {
                p.Children.Add(DotLabel(_cal.Color, "Farbe des Kalenders"));
                if (_cal.Description.Length > 0)
                    p.Children.Add(new SelectableTextBlock { Text = _cal.Description, TextWrapping = TextWrapping.Wrap }.Dim());
            }

            // Where the calendar comes from (part of a family vs. shared with the user).
            {
                // A family name takes precedence. The "shared with you" line appears only for
                // saved, non-local calendars the user does not own.
                var family = FamilyName(_cal);
                if (family != null)
                    p.Children.Add(new TextBlock { Text = "Gehört zur Familie " + family }.Dim());
                else if (!_isNew && !_cal.IsOwner && !_cal.IsLocal)
                {
                    var by = OwnerName(_cal);
                    p.Children.Add(new TextBlock
                    {
                        Text = (by != null ? "Geteilt von " + by : "Mit dir geteilt") + " · " + Format.AccessText(_cal.Access),
                        TextWrapping = TextWrapping.Wrap,
                    }.Dim());
                }
            }

            // Subscriptions get the address and feed actions. Owned non-family calendars get
            // sharing, the ICS link and file tools. Anything else stops here.
            if (_isSubscription) AddSubscription(p);
            else if (_cal.IsOwner && !_isFamily) AddOwnerSections(p);
            return p;
        }

        private void AddSubscription(StackPanel p)
        {
            p.Children.Add(Field("Adresse", ReadOnlyBox(_cal.SourceUrl)));
            var actions = new WrapPanel();
            // The refresh goes through the service's subscription refresh with true, not a call
            // scoped to this calendar.
            actions.Children.Add(UiKit.Tool(MaterialIconKind.Sync, "Jetzt aktualisieren", () => RefreshAsync(), "Jetzt aktualisieren"));
            actions.Children.Add(UiKit.Tool(MaterialIconKind.LinkOff, "Abo entfernen", () => RemoveAsync("Abo entfernen", "Das Abo „" + _cal.Name + "“ entfernen?", "Entfernen"), "Abo entfernen"));
            p.Children.Add(actions);
        }

        private async Task RefreshAsync()
        {
            await Service.RefreshSubscriptionsAsync(true);
            Host.Toast("Abo aktualisiert.");
        }

        /// <summary>
        /// Shared by "Abo entfernen" and "Kalender löschen". Nothing happens unless confirmed.
        /// Setting _deleted before CancelTop closes the dialog makes RunAsync return without
        /// saving.
        /// </summary>
        private async Task RemoveAsync(string title, string text, string yes)
        {
            if (!await Host.ConfirmAsync(title, text, yes)) return;
            Service.DeleteCalendar(_cal);
            _deleted = true;
            Host.CancelTop();
        }

        private void AddOwnerSections(StackPanel p)
        {
            // A stored value not found in FamilyShares falls back to index 0, "Nicht freigeben".
            // The empty callback is used because the selection is read only on Save.
            _familyShare = Combo(FamilyShares.Select(f => f.Label),
                Math.Max(0, Array.FindIndex(FamilyShares, f => f.Value == _cal.FamilyShare)), _ => { });
            var share = Field("In meinen Familien sichtbar", _familyShare);
            share.Children.Add(new TextBlock
            {
                Text = "Alle Mitglieder deiner Familien sehen deine Termine in diesem "
                       + "Kalender entsprechend dieser Einstellung.",
                TextWrapping = TextWrapping.Wrap,
            }.Mute().Small());
            p.Children.Add(share);

            // A new calendar stops after the family-share field, and the note tells the user that
            // sharing, the link, import and export come after saving.
            if (_isNew)
            {
                p.Children.Add(new TextBlock
                {
                    Text = "Freigaben, Abo-Link, Import und Export gibt es nach dem Speichern.",
                    TextWrapping = TextWrapping.Wrap,
                }.Mute().Small());
                return;
            }

            p.Children.Add(Field("Freigaben", _shares));
            RenderShares();

            // The switch starts on when a token exists. Toggling it calls the server through
            // SetIcsAsync.
            _icsSwitch = Switch("Abo-Link (iCalendar)", _cal.IcsToken.Length > 0, on => SetIcsAsync(on));
            var icsSection = new StackPanel { Spacing = 6 };
            icsSection.Children.Add(_icsSwitch);
            icsSection.Children.Add(_icsPanel);
            p.Children.Add(Field("Abo in anderen Kalender-Apps", icsSection));
            RenderIcs();

            var tools = new WrapPanel();
            tools.Children.Add(UiKit.Tool(MaterialIconKind.FileExport, "Exportieren", () => ExportAsync(), "Exportieren (.ics)"));
            tools.Children.Add(UiKit.Tool(MaterialIconKind.FileImport, "Importieren", () => ImportAsync(), "Importieren (.ics)"));
            p.Children.Add(tools);

            // A default calendar gets no delete button.
            if (!_cal.IsDefault)
            {
                var del = new Button { Content = "Kalender löschen", HorizontalAlignment = HorizontalAlignment.Left }.Clazz("danger");
                del.Click += (_, _) => RemoveAsync("Kalender löschen",
                    "„" + _cal.Name + "“ und alle seine Termine werden gelöscht. Das lässt sich nicht rückgängig machen.", "Löschen");
                p.Children.Add(del);
            }
        }

        /// <summary>
        /// Rebuilds the whole share list from _cal.Shares, then adds the input row. It is called
        /// again after every successful share or unshare.
        /// </summary>
        private void RenderShares()
        {
            _shares.Children.Clear();
            foreach (var s in _cal.Shares)
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 8 };
                row.Children.Add(UiKit.Icon(MaterialIconKind.AccountOutline, 18));
                var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // Falls back to the username when the display name is blank.
                who.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(s.Name) ? s.Username : s.Name, TextTrimming = TextTrimming.CharacterEllipsis });
                if (s.Username.Length > 0) who.Children.Add(new TextBlock { Text = "@" + s.Username }.Mute().Small());
                Grid.SetColumn(who, 1);
                row.Children.Add(who);
                var role = new TextBlock { Text = s.Role == "write" ? "Bearbeiten" : "Ansehen", VerticalAlignment = VerticalAlignment.Center }.Dim().Small();
                Grid.SetColumn(role, 2);
                row.Children.Add(role);
                var rm = UiKit.Tool(MaterialIconKind.Close, "Freigabe entfernen", () => UnshareAsync(s));
                Grid.SetColumn(rm, 3);
                row.Children.Add(rm);
                _shares.Children.Add(row);
            }

            var user = new TextBox { Watermark = "Benutzername oder E-Mail" };
            var roleBox = Combo(["Ansehen", "Bearbeiten"], 0, _ => { });
            // Button and Enter share one path. Combo index 1 means "write", and anything else
            // means "read".
            var add = UiKit.Primary("Teilen", () => ShareAsync(user.Text, roleBox.SelectedIndex == 1 ? "write" : "read"));
            OnEnter(user, () => ShareAsync(user.Text, roleBox.SelectedIndex == 1 ? "write" : "read"));
            var addRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), RowSpacing = 6, ColumnSpacing = 8 };
            addRow.Children.Add(user);
            Grid.SetRow(roleBox, 1); addRow.Children.Add(roleBox);
            Grid.SetColumn(add, 1); Grid.SetRow(add, 1); addRow.Children.Add(add);
            // The user box spans both columns of row 0. The role combo takes row 1, column 0, and
            // the button takes row 1, column 1.
            Grid.SetColumnSpan(user, 2);
            _shares.Children.Add(addRow);
        }

        private async Task ShareAsync(string? user, string role)
        {
            // Blank input is ignored without a message.
            if (string.IsNullOrWhiteSpace(user)) return;
            // The list is replaced only when a calendar comes back. A null result leaves the
            // shares and rows as they were.
            var updated = await Service.OnlineAsync(api => api.ShareCalendarAsync(_cal.Id, user.Trim(), role));
            if (updated != null) { _cal.Shares = updated.Shares; RenderShares(); }
        }

        private async Task UnshareAsync(CalendarShare s)
        {
            var updated = await Service.OnlineAsync(api => api.UnshareCalendarAsync(_cal.Id, s.UserId));
            if (updated != null) { _cal.Shares = updated.Shares; RenderShares(); }
        }

        private async Task SetIcsAsync(bool on)
        {
            // Comparing with the current token makes a repeated call with the same state a no-op,
            // including one triggered by the programmatic revert below.
            var wasOn = _cal.IcsToken.Length > 0;
            if (on == wasOn) return;
            var updated = await Service.OnlineAsync(api => api.SetIcsTokenAsync(_cal.Id, on));
            if (updated != null) _cal.IcsToken = updated.IcsToken;
            else
            {
                // On a null result the switch is set back to match the unchanged token, and the
                // panel is not redrawn.
                _icsSwitch!.IsChecked = _cal.IcsToken.Length > 0;   // revert
                return;
            }
            RenderIcs();
        }

        private void RenderIcs()
        {
            _icsPanel.Children.Clear();
            // With no token the panel stays empty, so switching off hides the address.
            if (_cal.IcsToken.Length == 0) return;
            var url = Service.Api.IcsUrl(_cal.IcsToken);
            var box = ReadOnlyBox(url);
            var copy = UiKit.Tool(MaterialIconKind.ContentCopy, "Adresse kopieren", () => CopyAsync(box, url, "Adresse kopiert."), "Kopieren");
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            _icsPanel.Children.Add(box);
            _icsPanel.Children.Add(copy);
            _icsPanel.Children.Add(new TextBlock
            {
                Text = "Jeder mit diesem Link kann den Kalender lesen. Zum Sperren den Abo-Link ausschalten.",
                TextWrapping = TextWrapping.Wrap,
            }.Mute().Small());
        }

        private Task ExportAsync()
        {
            // Export takes only server events of this calendar that are not marked deleted.
            var events = Service.Store.ServerEvents.Where(e => e.CalendarId == _cal.Id && !e.Deleted);
            return ExportIcsAsync(_cal.Name, Ical.Write(_cal.Name, events));
        }

        private async Task ImportAsync()
        {
            // Import needs a storage provider that can open files. Otherwise a toast explains it
            // and nothing else happens.
            var sp = TopLevel.GetTopLevel(Host)?.StorageProvider;
            if (sp == null || !sp.CanOpen) { Host.Toast("Importieren ist hier nicht möglich."); return; }
            try
            {
                var files = await sp.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Kalender-Datei importieren",
                    AllowMultiple = false,
                    FileTypeFilter = [IcsType, Avalonia.Platform.Storage.FilePickerFileTypes.All],
                });
                // An empty result means the picker was cancelled.
                if (files.Count == 0) return;
                string text;
                await using (var stream = await files[0].OpenReadAsync())
                using (var reader = new StreamReader(stream))
                    text = await reader.ReadToEndAsync();
                // Only a case-insensitive search for BEGIN:VCALENDAR anywhere in the text is done
                // before parsing.
                if (!text.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                {
                    await Host.MessageAsync("Import", "Das ist keine Kalender-Datei (.ics).", DialogKind.Warning);
                    return;
                }
                // Imports into the store's current instance of this calendar when found, else into
                // the form's copy. The returned count drives the toast.
                var n = Service.Import(text, Service.Store.FindCalendar(_cal.Id) ?? _cal);
                // Example: n = 1 gives "1 Termin importiert.", and n = 3 gives "3 Termine
                // importiert.".
                Host.Toast(n == 1 ? "1 Termin importiert." : $"{n} Termine importiert.");
            }
            catch (Exception ex)
            {
                // Any exception from picking, reading or importing is reported with its message,
                // not rethrown.
                await Host.MessageAsync("Import", "Die Datei konnte nicht gelesen werden: " + ex.Message, DialogKind.Warning);
            }
        }
    }
}
