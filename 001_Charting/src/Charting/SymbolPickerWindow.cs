/*
 * Declares the record the picker lists: a name, a hint and an action to run.
 */
using System;
using Avalonia.Controls;

namespace Charting {
    public sealed partial class SymbolPickerWindow:Avalonia.Controls.Window {
        public sealed record PaletteCommand(string Name, string Hint, System.Action Action);
    }
}
