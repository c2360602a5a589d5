namespace Peldevio.Ui;   // gleicher Namensraum wie UiKit/Palette: kein extra using im aufrufenden View

/// <summary>Dialog-Art: Info, Frage, Warnung oder Fehler.</summary>
public enum DialogKind { Info, Question, Warning, Error }
