using Avalonia.Controls;
using Avalonia.Interactivity;
using Peldevio.Ui;

namespace Peldevio.Ui;   // gleicher Namensraum wie PeldevioButton/PeldevioPalette: kein extra using im aufrufenden View

/// <summary>Dialog-Art: Info, Frage, Warnung oder Fehler.</summary>
public enum DialogKind { Info, Question, Warning, Error }
