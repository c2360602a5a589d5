/*
 * Builds and shows the settings dialog as a stack of card sections for appearance, defaults for
 * new appointments, holiday region, account, and app info with updates. Each control starts from
 * the shared settings object. On change it goes through Changed, which applies the value, saves
 * the settings and raises SettingsChanged so listeners can refresh. Lookup tables map combo
 * indices to stored values, and a stored value not found in a table falls back to the first entry.
 * The update row works in two steps: the first click checks for an offer, and a later click
 * downloads and installs it.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Updates;
using Material.Icons;
using Peldevio.Ui;

namespace DateRail.App.Dialogs;

/// <summary>Die Einstellungen — Ansicht, Erinnerungsvorgaben, Updates und
/// der Kontobereich.</summary>
public static class SettingsDialog
{
    /// <summary>
    /// The array position is the combo index, and the stored WeekStart is mapped back by position
    /// when the dialog opens.
    /// </summary>
    private static readonly DayOfWeek[] WeekStarts =
        [DayOfWeek.Monday, DayOfWeek.Sunday, DayOfWeek.Saturday];

    /// <summary>
    /// Default durations in minutes. ShowAsync labels whole hours at 60 or more in hours, so 120
    /// shows as "2 Std." while 90 stays "90 Min.".
    /// </summary>
    private static readonly int[] Durations = [15, 30, 45, 60, 90, 120];

    /// <summary>
    /// Minutes before the start, paired with labels. The label "Keine" is stored as -1, which is
    /// distinct from 0 ("Zum Beginn").
    /// </summary>
    private static readonly (int Minutes, string Label)[] Reminders =
    [
        (-1, "Keine"), (0, "Zum Beginn"), (5, "5 Minuten"), (10, "10 Minuten"),
        (15, "15 Minuten"), (30, "30 Minuten"), (60, "1 Stunde"), (1440, "1 Tag"),
    ];

    /// <summary>
    /// All-day variants in minutes: 1440 is one day, 2880 two days, 10080 seven days.
    /// </summary>
    private static readonly (int Minutes, string Label)[] AllDayReminders =
    [
        (-1, "Keine"), (1440, "Am Vortag"), (2880, "2 Tage vorher"), (10080, "1 Woche vorher"),
    ];

    /// <summary>
    /// Static event with a null sender, raised after every saved change made in this dialog.
    /// </summary>
    public static event EventHandler? SettingsChanged;

    // ---- gemeinsamer Bauteil --------------------------------------

    private static void Changed(Action apply)
    {
        // Order matters: the value is set, then persisted, then announced, so handlers see the
        // saved state. If apply throws, nothing is saved or raised.
        apply();
        DialogKit.Settings.Save();
        SettingsChanged?.Invoke(null, EventArgs.Empty);
    }

    private static Control Row(string label, Control control)
    {
        // The label column takes the remaining width and wraps, while the control sits at its
        // natural size on the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        grid.Children.Add(new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    private static ComboBox Choice(IEnumerable<string> items, int selected,
        Action<int> changed)
    {
        // Right alignment and a shared minimum width line up the choices across all rows.
        var combo = DialogKit.Combo(items, selected, changed);
        combo.HorizontalAlignment = HorizontalAlignment.Right;
        combo.MinWidth = 160;
        return combo;
    }

    private static Control Section(string title, params Control[] rows)
    {
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(new TextBlock { Text = title, Classes = { "label" } });
        foreach (var row in rows)
            body.Children.Add(row);
        return new Border
        {
            Padding = new Thickness(14),
            Classes = { "card" },
            Child = body,
        };
    }

    // ---- Ansicht + Standards + Über + Konto ----------------------

    public static async Task ShowAsync()
    {
        var settings = DialogKit.Settings;
        var content = new StackPanel { Spacing = 14 };

        // Only the first entry's label changes when a company palette exists. The stored value is
        // "Neon" either way, and any Theme other than "Dark" selects index 0.
        content.Children.Add(Section("Darstellung",
            Row("Farbschema", Choice([CompanyBranding.CompanyPalette() is not null ? "Firma" : "Neon", "Dark"],
                settings.Theme == "Dark" ? 1 : 0, i =>
                Changed(() =>
                {
                    // ApplyTheme runs inside apply, so the theme switches before the settings are
                    // saved.
                    settings.Theme = i == 1 ? "Dark" : "Neon";
                    DateRailApp.ApplyTheme();
                }))),
            Row("Woche beginnt am", Choice(WeekStarts.Select(Format.WeekdayLong),
                Math.Max(0, Array.IndexOf(WeekStarts, settings.WeekStart)), i =>
                Changed(() => settings.WeekStart = WeekStarts[i]))),
            DialogKit.Switch("Kalenderwochen anzeigen", settings.ShowWeekNumbers,
                v => Changed(() => settings.ShowWeekNumbers = v)),
            DialogKit.Switch("Wochenenden anzeigen", settings.ShowWeekends,
                v => Changed(() => settings.ShowWeekends = v)),
            DialogKit.Switch("Abgelehnte Termine anzeigen", settings.ShowDeclined,
                v => Changed(() => settings.ShowDeclined = v))));

        // Regions supply both the labels and the index-to-code mapping, so both must come from the
        // same ordered list.
        var regions = Core.Holidays.GermanHolidays.Regions;

        // IndexOf and FindIndex return -1 for an unknown stored value, and Math.Max turns that
        // into 0. An unmatched duration therefore shows as 15 Min. until the user picks another.
        content.Children.Add(Section("Neue Termine",
            Row("Standarddauer", Choice(
                Durations.Select(d => d >= 60 && d % 60 == 0 ? $"{d / 60} Std." : $"{d} Min."),
                Math.Max(0, Array.IndexOf(Durations, settings.DefaultDuration)),
                i => Changed(() => settings.DefaultDuration = Durations[i]))),
            Row("Erinnerung", Choice(Reminders.Select(r => r.Label),
                Math.Max(0, Array.FindIndex(Reminders, r => r.Minutes == settings.DefaultReminder)),
                i => Changed(() => settings.DefaultReminder = Reminders[i].Minutes))),
            Row("Erinnerung (ganztägig)", Choice(AllDayReminders.Select(r => r.Label),
                Math.Max(0, Array.FindIndex(AllDayReminders,
                    r => r.Minutes == settings.DefaultAllDayReminder)),
                i => Changed(() => settings.DefaultAllDayReminder = AllDayReminders[i].Minutes)))));

        // "Aus" takes index 0 and shifts every region up by one. An unknown code gives -1 + 1 = 0
        // ("Aus"), and the region at list position 2 appears at combo index 3.
        content.Children.Add(Section("Feiertage",
            Row("Region", Choice(new[] { "Aus" }.Concat(regions.Select(r => r.Name)),
                Math.Max(0, regions.ToList().FindIndex(r => r.Code == settings.HolidayRegion) + 1), i =>
            {
                // Index 0 clears the stored code. Otherwise i - 1 maps back to the region list,
                // and the calendar is shown only after the setting is saved and announced.
                Changed(() => settings.HolidayRegion = i == 0 ? "" : regions[i - 1].Code);
                // Only choosing a region makes the holiday calendar visible. Switching back to "Aus"
                // leaves it as it is.
                if (i > 0)
                    DialogKit.Service.SetVisible(CalendarService.HolidayCalendarId, true);
            }))));

        // Both sections are rebuilt on every ShowAsync call, so they read the current account and
        // platform state.
        content.Children.Add(AccountSection());

        content.Children.Add(AboutSection());

        await DialogKit.Host.ShowAsync("Einstellungen", content, ["Schließen"], 0, 0, null,
            MaterialIconKind.Cog, 520, false);
    }

    private static Control AccountSection()
    {
        // The display name falls back to "Angemeldet" when empty. The user handle and sync status
        // lines are added only when they have text.
        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text = DialogKit.Service.AccountName.Length > 0 ? DialogKit.Service.AccountName : "Angemeldet",
        });
        if (DialogKit.Service.AccountUser.Length > 0)
            info.Children.Add(new TextBlock
            {
                Text = "@" + DialogKit.Service.AccountUser,
                Classes = { "mute", "small" },
            });
        // The property pattern skips both a null and an empty status.
        if (Platform.Current.PushStatus is { Length: > 0 } push)
            info.Children.Add(new TextBlock
            {
                Text = "Abgleich: " + push,
                Classes = { "mute", "small" },
                TextWrapping = TextWrapping.Wrap,
            });

        var signOut = new Button
        {
            Content = "Abmelden",
            HorizontalAlignment = HorizontalAlignment.Left,
            Classes = { "danger" },
        };
        signOut.Click += async (_, _) =>
        {
            // Nothing changes unless the user confirms.
            if (!await DialogKit.Host.ConfirmAsync(
                    "Abmelden",
                    "Beim Abmelden werden die auf diesem Gerät gespeicherten Kalenderdaten entfernt. "
                        + "Auf dem Server bleibt alles erhalten.",
                    "Abmelden", "Abbrechen"))
                return;
            // CancelTop runs before SignOut, closing the topmost dialog first.
            DialogKit.Host.CancelTop();
            DialogKit.Service.SignOut();
        };

        return Section("Konto", info, signOut);
    }

    private static Control AboutSection()
    {
        var rows = new List<Control>
        {
            new TextBlock
            {
                // Version and platform name share one line.
                Text = $"DateRail {UpdateService.DisplayVersion} · " +
                       Platform.Current.Name,
                TextWrapping = TextWrapping.Wrap,
            },
            new TextBlock
            {
                Text = AppInfo.Tagline,
                Classes = { "dim" },
                TextWrapping = TextWrapping.Wrap,
            },
        };
        // The branding line appears only when a company name is configured.
        if (CompanyBranding.CompanyName.Length > 0)
            rows.Add(new TextBlock
            {
                Text = $"Für {CompanyBranding.CompanyName} · Gebaut von GalvoVel",
                Classes = { "accent" },
                TextWrapping = TextWrapping.Wrap,
            });

        var site = new TextBlock
        {
            Text = "https://galvovel.example",
            Classes = { "accent" },
            Cursor = new Cursor(StandardCursorType.Hand),
            TextDecorations = TextDecorations.Underline,
        };
        // A click anywhere on the styled text opens the same address through the platform.
        site.PointerPressed += (_, _) => Platform.Current.OpenUrl("https://galvovel.example");
        rows.Add(site);

        // Store-distributed platforms get a button that opens the store instead of the
        // startup-check switch and the manual update row.
        if (Platform.Current.UpdatesViaStore)
            rows.Add(UiKit.Tool(MaterialIconKind.OpenInNew, "In Vise Yard öffnen",
                Platform.Current.OpenStore, "In Vise Yard öffnen"));
        else
        {
            rows.Add(DialogKit.Switch("Beim Start nach Updates suchen",
                DialogKit.Settings.CheckUpdatesOnStartup,
                v => Changed(() => DialogKit.Settings.CheckUpdatesOnStartup = v)));
            rows.Add(UpdateRow());
        }
        // The collection spread turns the list into the params array.
        return Section("Über", [.. rows]);
    }

    private static Control UpdateRow()
    {
        // The status line stays hidden until the first click.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Classes = { "dim" }, IsVisible = false };
        var button = new Button
        {
            Content = "Nach Updates suchen",
            HorizontalAlignment = HorizontalAlignment.Left,
            Classes = { "ghost" },
        };
        // The click handler captures this value, so a found offer persists across clicks for this
        // row. A null value means the next click checks again.
        UpdateOffer? offer = null;
        // The P0 format shows a fraction as a whole percent, so 0.42 displays as about 42 %, with
        // spacing depending on culture.
        Action<double> progress = v => status.Text = $"Wird heruntergeladen … {v:P0}";

        button.Click += async (_, _) =>
        {
            // The button is disabled while work runs to block overlapping clicks. The finally
            // block re-enables it on every path, including the early return after a check and
            // after errors.
            button.IsEnabled = false;
            status.IsVisible = true;
            try
            {
                if (offer is null)
                {
                    status.Text = "Suche …";
                    offer = await UpdateService.CheckAsync(manual: true);
                    status.Text = offer is null ? "Du hast die neueste Version."
                        : $"Version {offer.Version} ist verfügbar.";
                    if (offer is not null)
                        button.Content = "Herunterladen und installieren";
                    // The check ends here, so finding an offer never starts a download in the same
                    // click.
                    return;
                }

                status.Text = "Wird heruntergeladen …";
                var path = await UpdateService.DownloadAsync(offer, new Progress<double>(progress));
                status.Text = "Wird installiert …";
                // A null result from InstallUpdateAsync shows the restart message. Any returned
                // text is shown instead.
                status.Text = await Platform.Current.InstallUpdateAsync(path) ??
                              "Update bereit. Die App startet gleich neu.";
            }
            catch (Exception ex)
            {
                // A failed download or install keeps the offer, so the next click retries the
                // download without checking again.
                status.Text = "Fehlgeschlagen: " + ex.Message;
            }
            finally
            {
                button.IsEnabled = true;
            }
        };

        return new StackPanel
        {
            Spacing = 6,
            Children = { button, status },
        };
    }
}
