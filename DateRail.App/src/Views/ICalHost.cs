using System;
using DateRail.Core.Recurrence;

namespace DateRail.App.Views;

/// <summary>
/// Dünne Schnittstelle vom Kalender-Fenster zurück in die Shell (Termin öffnen / neu). So sind
/// die Fenster nicht aneinander gekoppelt.
/// </summary>
public interface ICalHost
{
    void OpenOccurrence(Occurrence occ);
    /// <summary>
    /// The end is optional: passing null leaves the end to the implementation, while a given end
    /// fixes the span from the view's selection.
    /// </summary>
    void CreateAt(DateTime start, bool allDay, DateTime? end = null);
    /// <summary>Zeigt den angegebenen Tag an.</summary>
    void ShowDay(DateTime day);
    /// <summary>Verschiebt einen Termin (Drag &amp; Drop) per Aktualisieren-Pfad; einzelnes
    /// Vorkommen einer Serie wird zur Ausnahme, sonst alle. Die Ansicht rendert neu nach.</summary>
    void MoveOccurrence(Occurrence occ, DateTime newStart, DateTime newEnd, bool allDay);
}
