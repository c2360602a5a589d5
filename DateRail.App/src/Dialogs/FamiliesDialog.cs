/*
 * Runs a family-management dialog: one page control that is rebuilt whenever the view changes,
 * switching between a list of the user's families and a detail view of one family. Every change
 * (create, join, rename, new code, role, remove, leave, delete) goes through
 * DialogKit.Service.OnlineAsync, and the page is redrawn only when that call succeeds. Render
 * always reads the family again from the local store by the id kept in _selected, so a family that
 * has disappeared from the store drops the view back to the list. Member and admin rights are
 * worked out from the current user's id on each redraw.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DateRail.App.Services;
using DateRail.Core.Model;
using DateRail.Core.Sync;
using Material.Icons;
using Peldevio.Ui;

namespace DateRail.App.Dialogs;

// Familien: Mitglieder, Einladungscode, gemeinsamer Familienkalender.
// Das Verwalten bleibt online.
public static class FamiliesDialog
{
    /// <summary>
    /// NormalizeCode accepts only characters from this set, so a typed letter or digit outside it
    /// makes the whole code invalid rather than being mapped to a similar character.
    /// </summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // wie die Backend-Codes, ohne O/0/I/1

    /// <summary>
    /// Each call builds a fresh View, so the selected family does not carry over from one opening
    /// of the dialog to the next.
    /// </summary>
    public static Task ShowAsync() => new View().RunAsync();

    private sealed class View
    {
        /// <summary>
        /// The single control handed to the host; Render only swaps its Child, so moving between
        /// list and detail never reopens the window.
        /// </summary>
        private readonly Border _page = new();
        private string? _selected;                  // Familie-Id der Detailansicht

        public Task RunAsync()
        {
            Render();
            // Render runs before the host receives _page, so the first frame already shows the
            // list. The only dialog button closes it; every other action lives inside the page.
            return DialogKit.Host.ShowAsync("Familien", _page, ["Schließen"], icon: MaterialIconKind.AccountGroup, width: 540);
        }

        private static string? MeId => DialogKit.Service.Store.Me?.Id;

        private void Render()
        {
            // The family is looked up afresh in the store on every redraw, so the detail view
            // reflects whatever the last online call wrote there.
            var family = _selected == null ? null : DialogKit.Service.Store.Families.FirstOrDefault(f => f.Id == _selected);
            // Clearing the id keeps later redraws on the list once the selected family has left
            // the store, for example after leaving or deleting it.
            if (family == null) _selected = null;
            _page.Child = family == null ? ListView() : DetailView(family);
        }

        /// <summary>Übersicht: Familien und die Werkzeuge zum Gründen und Beitreten; eine
        /// Detailansicht ersetzt alles im Fenster.</summary>
        private Control ListView()
        {
            var page = new StackPanel { Spacing = 12 };
            page.Children.Add(new TextBlock
            {
                Text = "Alle Mitglieder sehen den gemeinsamen Familienkalender und – je nach Einstellung deiner Kalender – deine Termine.",
                TextWrapping = TextWrapping.Wrap,
            }.Clazz("dim"));

            page.Children.Add(UiKit.Tool(MaterialIconKind.Eye, "Sichtbarkeit meiner Termine",
                OpenVisibility, tooltip: "Sichtbarkeit meiner Termine ändern"));

            var families = DialogKit.Service.Store.Families;
            if (families.Count == 0)
                page.Children.Add(new TextBlock { Text = "Du bist noch in keiner Familie." }.Clazz("mute"));
            foreach (var f in families)
            {
                // Copying the id into a local gives each row's click handler its own value to
                // open.
                var fid = f.Id;
                page.Children.Add(UiKit.Row(MaterialIconKind.AccountGroup, f.Name,
                    f.Members.Count == 1 ? "1 Mitglied" : $"{f.Members.Count} Mitglieder",
                    () => { _selected = fid; Render(); }));
            }
            var actions = new WrapPanel();
            actions.Children.Add(UiKit.Tool(MaterialIconKind.AccountPlus, "Familie gründen",
                () => CreateAsync(), tooltip: "Familie gründen"));
            actions.Children.Add(UiKit.Tool(MaterialIconKind.IdCard, "Familie beitreten",
                () => JoinAsync(), tooltip: "Familie beitreten"));
            page.Children.Add(actions);
            return page;
        }

        /// <summary>Die Sichtbarkeit eigener Termine lebt am Kalender; dieser Einstieg öffnet den
        /// Dialog des Standardkalenders.</summary>
        private static void OpenVisibility()
        {
            var calendar = DialogKit.Service.Store.DefaultCalendar;
            // If the store has no default calendar, the button silently does nothing.
            if (calendar != null) CalendarDialog.ShowAsync(calendar);
        }

        private async Task CreateAsync()
        {
            var name = await DialogKit.Host.InputAsync("Familie gründen", "Name der Familie:", validate: NameError,
                confirmText: "Gründen", placeholder: "z. B. Familie Muster");
            // A null result means the input dialog was cancelled.
            if (name is null) return;
            // A new GUID in hyphenated "D" form is sent along with the name. The name is trimmed
            // because NameError measures the trimmed length, and a null result leaves the page
            // unchanged.
            var made = await DialogKit.Service.OnlineAsync(api => api.CreateFamilyAsync(Guid.NewGuid().ToString("D"), name.Trim()));
            if (made is null) return;
            // Render shows the new family only if the store now holds a family with this id;
            // otherwise it falls back to the list.
            _selected = made.Id;
            Render();
        }

        private async Task JoinAsync()
        {
            var code = await DialogKit.Host.InputAsync("Familie beitreten", "Einladungscode (z. B. K7PQ-2M9X):",
                validate: s => NormalizeCode(s) == null ? "Der Code besteht aus 8 Zeichen, z. B. K7PQ-2M9X." : null,
                confirmText: "Beitreten", placeholder: "XXXX-XXXX");
            if (code is null) return;
            // The null-forgiving operator relies on the validate callback having already rejected
            // every input NormalizeCode refuses.
            var normalized = NormalizeCode(code)!;
            var joined = await DialogKit.Service.OnlineAsync(api => api.JoinFamilyAsync(normalized));
            if (joined is null) return;
            _selected = joined.Id;
            Render();
        }

        /// <summary>Prüft eine Code-Eingabe und bringt sie in die Backend-Form XXXX-XXXX;
        /// null = ungültig.</summary>
        private static string? NormalizeCode(string text)
        {
            // Separators and spaces are dropped and case is folded: "k7pq 2m9x" becomes
            // "K7PQ2M9X", then "K7PQ-2M9X" below.
            var letters = new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            // char.IsLetterOrDigit also keeps non-ASCII letters and digits; the alphabet check
            // rejects them here.
            if (letters.Length != 8 || !letters.All(CodeAlphabet.Contains)) return null;
            return letters[..4] + "-" + letters[4..];
        }

        private static string? NameError(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "Bitte einen Namen eingeben.";
            // Whitespace-only input is caught first; the limit is applied after trimming, so "  Ab
            // " counts as 2 characters.
            return s.Trim().Length > 100 ? "Der Name ist zu lang (höchstens 100 Zeichen)." : null;
        }

        private Control DetailView(Family f)
        {
            // If the current user is not in the member list, myMembership is null and isAdmin is
            // false, hiding all admin controls.
            var myMembership = f.Members.FirstOrDefault(m => m.UserId == MeId);
            var isAdmin = myMembership is { IsAdmin: true };
            // Ownership is judged by OwnerId alone, separate from the admin flag, so only the
            // owner sees the delete action.
            var isOwner = f.OwnerId == MeId;

            var page = new StackPanel { Spacing = 14 };
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
            header.Children.Add(UiKit.Tool(MaterialIconKind.ArrowLeft, "Zurück",
                () => { _selected = null; Render(); }));
            var title = new TextBlock { Text = f.Name, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap }.Clazz("h2");
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            page.Children.Add(header);

            // An empty invite code means no code card is shown at all.
            if (f.InviteCode.Length > 0)
                page.Children.Add(CodeCard(f));

            var members = new StackPanel { Spacing = 6 };
            // Admins are listed first (true sorts before false when descending), then members by
            // display name, ignoring case in the current culture.
            foreach (var m in f.Members.OrderByDescending(m => m.IsAdmin).ThenBy(m => m.Display, StringComparer.CurrentCultureIgnoreCase))
                members.Children.Add(MemberRow(f, m, isAdmin));
            page.Children.Add(DialogKit.Field($"Mitglieder ({f.Members.Count})", members));

            var actions = new WrapPanel();
            // Each tool gets its label as tooltip; danger tools are coloured with the palette's
            // Danger brush.
            void AddTool(MaterialIconKind icon, string text, Action what, bool danger = false)
            {
                var tool = UiKit.Tool(icon, text, what, tooltip: text);
                if (danger) tool.Foreground = Palette.Brush("Danger");
                actions.Children.Add(tool);
            }
            AddTool(MaterialIconKind.CalendarAccount, "Familienkalender", () =>
            {
                // If the family calendar is not in the local store, the button does nothing.
                var calendar = DialogKit.Service.Store.FindCalendar(f.CalendarId);
                if (calendar != null) CalendarDialog.ShowAsync(calendar);
            });
            // Only admins may rename the family or replace its invite code.
            if (isAdmin)
            {
                AddTool(MaterialIconKind.FormatListBulleted, "Umbenennen",
                    () => RenameAsync(f));
                AddTool(MaterialIconKind.Qrcode, "Neuer Code",
                    () => NewCodeAsync(f));
            }
            // Leaving is offered to every member, the owner included.
            AddTool(MaterialIconKind.DoorOpen, "Familie verlassen",
                () => LeaveAsync(f), danger: true);
            if (isOwner)
                AddTool(MaterialIconKind.TrashCanOutline, "Familie löschen",
                    () => DeleteAsync(f), danger: true);
            page.Children.Add(actions);
            return page;
        }

        private Control CodeCard(Family f)
        {
            // The card is passed to copy and share as the control the feedback is anchored to.
            var card = new Border { Padding = new Thickness(14) }.Clazz("card");
            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new TextBlock { Text = "Einladungscode" }.Clazz("label"));
            stack.Children.Add(new SelectableTextBlock
            {
                Text = f.InviteCode, FontSize = 32, FontWeight = FontWeight.Bold,
                LetterSpacing = 4, FontFamily = new FontFamily("monospace"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
            row.Children.Add(UiKit.Tool(MaterialIconKind.ContentCopy, "Code kopieren",
                () => DialogKit.CopyAsync(card, f.InviteCode, "Code kopiert."), tooltip: "Kopieren"));
            row.Children.Add(UiKit.Tool(MaterialIconKind.ShareVariant, "Einladung teilen",
                () => ShareAsync(card, f), tooltip: "Teilen"));
            stack.Children.Add(row);
            card.Child = stack;
            return card;
        }

        private static async Task ShareAsync(Control from, Family f)
        {
            var text = $"Komm in meine Familie „{f.Name}“ bei DateRail! Lade die App hier herunter: https://downloads.example/download/\n" +
                       $"Melde dich mit deinem GalvoVel-Konto an, wähle „Familien“ → „Familie beitreten“ und gib den Code {f.InviteCode} ein.";
            // When the platform cannot share text, the full invitation is copied to the clipboard
            // instead.
            if (!Platform.Current.ShareText("Einladung zu DateRail", text))
                await DialogKit.CopyAsync(from, text, "Einladungstext kopiert.");
        }

        private Control MemberRow(Family f, FamilyMember m, bool admin)
        {
            // Four columns: name, admin chip, role toggle and remove button; the Auto columns
            // collapse when their controls are not added.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), ColumnSpacing = 4 };
            var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            name.Children.Add(new TextBlock
            {
                Text = m.Display + (m.UserId == MeId ? " (du)" : ""),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The @-handle line appears only when the member has a username.
            if (m.Username.Length > 0)
                name.Children.Add(new TextBlock { Text = "@" + m.Username }.Clazz("mute", "small"));
            row.Children.Add(name);
            if (m.IsAdmin)
            {
                var chip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = "Verwalter", FontSize = 11 },
                };
                // Binding to the resource observable lets the chip background follow changes to
                // the AccentSoft resource, such as a theme switch.
                chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("AccentSoft"));
                Grid.SetColumn(chip, 1);
                row.Children.Add(chip);
            }
            // Verwalter verwalten die anderen Mitglieder; man selbst und der Eigentümer bleiben ausgenommen.
            if (admin && m.UserId != MeId && m.UserId != f.OwnerId)
            {
                var toggle = UiKit.Tool(m.IsAdmin ? MaterialIconKind.AccountArrowDown : MaterialIconKind.AccountArrowUp,
                    m.IsAdmin ? "Zum Mitglied machen" : "Zum Verwalter machen",
                    () => SetRoleAsync(f, m));
                Grid.SetColumn(toggle, 2);
                row.Children.Add(toggle);
                var remove = UiKit.Tool(MaterialIconKind.AccountMinus, "Aus der Familie entfernen",
                    () => RemoveMemberAsync(f, m));
                Grid.SetColumn(remove, 3);
                row.Children.Add(remove);
            }
            return row;
        }

        /// <summary>Benennt die Familie um; ein unveränderter Name geht nicht an den Server.</summary>
        private async Task RenameAsync(Family f)
        {
            var name = await DialogKit.Host.InputAsync("Familie umbenennen", "Neuer Name:", f.Name, NameError);
            // The server is called only when the dialog was confirmed and the trimmed name differs
            // from the current one; the page is redrawn only if that call returns a result.
            if (name is { } n && n.Trim() != f.Name &&
                await DialogKit.Service.OnlineAsync(api => api.RenameFamilyAsync(f.Id, n.Trim())) is not null)
                Render();
        }

        private async Task NewCodeAsync(Family f)
        {
            if (!await DialogKit.Host.ConfirmAsync("Neuer Code",
                    "Der bisherige Einladungscode wird ungültig. Mitglieder bleiben in der Familie.",
                    "Neuen Code erzeugen", "Abbrechen"))
                return;
            // After success, Render reads the family from the store again, so the new code shows
            // as far as the store has been updated.
            if (await DialogKit.Service.OnlineAsync(api => api.NewFamilyCodeAsync(f.Id)) is not null)
                Render();
        }

        private async Task SetRoleAsync(Family f, FamilyMember m)
        {
            // The role sent is the opposite of the member's current one: an admin becomes
            // "member", anyone else "admin".
            if (await DialogKit.Service.OnlineAsync(api => api.SetMemberRoleAsync(f.Id, m.UserId, m.IsAdmin ? "member" : "admin")) is not null)
                Render();   // Verwalter-Liste neu laden
        }

        private async Task RemoveMemberAsync(Family f, FamilyMember m)
        {
            if (!await DialogKit.Host.ConfirmAsync("Mitglied entfernen", $"{m.Display} aus der Familie „{f.Name}“ entfernen?", "Entfernen", "Abbrechen"))
                return;
            // This call yields only success or failure, so on success the local copy is patched by
            // hand: the member is removed and the family written back to the store before
            // redrawing.
            if (!await DialogKit.Service.OnlineAsync(api => api.RemoveMemberAsync(f.Id, m.UserId))) return;
            f.Members.Remove(m);
            DialogKit.Service.Store.UpsertFamily(f);
            Render();
        }

        private async Task LeaveAsync(Family f)
        {
            if (MeId == null || !await DialogKit.Host.ConfirmAsync("Familie verlassen", $"Familie „{f.Name}“ verlassen? Du siehst danach den Familienkalender und die Termine der Mitglieder nicht mehr.", "Verlassen", "Abbrechen")) return;
            // Leaving uses the same remove-member call as removing someone else, with the current
            // user's own id.
            await ExitAsync(f, api => api.RemoveMemberAsync(f.Id, MeId));
        }

        private async Task DeleteAsync(Family f)
        {
            if (!await DialogKit.Host.ConfirmAsync("Familie löschen",
                    $"Die Familie „{f.Name}“ wird für alle Mitglieder gelöscht – ebenso der gemeinsame Familienkalender samt allen Terminen. Das lässt sich nicht rückgängig machen.",
                    "Endgültig löschen", "Abbrechen")) return;
            await ExitAsync(f, api => api.DeleteFamilyAsync(f.Id));
        }

        private async Task ExitAsync(Family f, Func<ApiClient, Task> action)
        {
            // The store entry is removed only after the server call succeeds, so a failed leave or
            // delete keeps the detail view as it was; otherwise the view returns to the list.
            if (!await DialogKit.Service.OnlineAsync(action)) return;
            DialogKit.Service.Store.RemoveFamily(f.Id);
            _selected = null;
            Render();
        }
    }
}
