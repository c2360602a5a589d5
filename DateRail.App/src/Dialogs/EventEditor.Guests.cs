using DateRail.Core.Model;
using DateRail.Core.Sync;
using Peldevio.Ui;

namespace DateRail.App.Dialogs;

public static partial class EventEditor
{
    sealed partial class Form
    {
        /// <summary>Sucht den eingegebenen Benutzernamen bzw. die E-Mail und nimmt die Person einmal in die Gästeliste auf.</summary>
        async Task AddGuestAsync()
        {
            var q = (_guestInput.Text ?? "").Trim();
            if (q.Length == 0) return;
            // Ohne Antwort des Servers hat OnlineAsync schon gemeldet; nur ein erreichter Server mit leerem Ergebnis heißt „nicht gefunden“.
            var reached = false;
            var user = await DialogKit.Service.OnlineAsync<UserInfo>(async api =>
            {
                var u = await api.LookupUserAsync(q, CancellationToken.None);
                reached = true;
                return u!;
            });
            if (user is null)
            {
                if (reached)
                    await DialogKit.Host.MessageAsync("Gast hinzufügen", ApiClient.Describe(404, "user_not_found"), DialogKind.Warning);
                return;
            }
            if (!_guests.Any(g => g.UserId == user.Id))
                _guests.Add(new Attendee { UserId = user.Id, Username = user.Username, Display = user.Display, Status = "needsAction" });
            _guestInput.Text = "";
            RenderGuests();
        }
    }
}
