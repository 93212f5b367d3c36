/*
 * Nested helper classes of MainWindow3 that hold the state and callbacks behind the window's event
 * handlers, list queries, dialogs, desks, title bar and frame recording. DelegateCache is a
 * stateless singleton of small projection, filter and formatting methods, paired with static
 * delegate slots. The other classes each hold a few public fields, such as the owner window,
 * settings, a dialog or a button, and expose one or more handler methods. Those fields must be
 * assigned before a method is hooked to an event or passed as a delegate, because the handlers
 * read them only when they fire. Many handlers write back into the owner's shared state: its alert
 * stack, desk list, open windows, navigation controls and current page.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using App.Resources;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Flow.Core;
using Flow.Protocol;
using Flow.Terminal;

namespace Charting;

public sealed partial class MainWindow3 : Window
{
 /// <summary>
 /// A stateless holder: none of its methods read instance data, so the single Instance can serve as
 /// the receiver for every method group taken from it.
 /// </summary>
 [Serializable]
 private sealed class DelegateCache
 {
  public static readonly DelegateCache Instance = new DelegateCache();

  /// <summary>
  /// Each static delegate slot starts null and stays null until code assigns it, so a reader must
  /// check it or fill it first.
  /// </summary>
  public static Func<FractalPresetDef, string>? PresetNameSelector;

  public static Func<string, string>? UpperCaseKeySelector;

  public static Func<string, string>? UpperCaseTextSelector;

  public static Func<(Button, string), Button>? ButtonFromTupleSelector;

  public static Func<string, string>? UpperCaseLabelSelector;

  public static Func<int, string>? DeskTitleSelector;

  public static Func<FractalPresetDef, string>? PresetDisplayNameSelector;

  public static Func<JournalEntry, string>? JournalAccountSelector;

  public static Func<string, bool>? NonEmptyKeyFilter;

  public static Func<string, string>? UpperCaseValueSelector;

  public static Func<KeyValuePair<string, string>, string>? PairFormatter;

  public static Func<string, string[]>? KeyValueSplitter;

  public static Func<string[], bool>? PairValidator;

  public static Func<string[], string>? UpperCaseKeyPartSelector;

  public static Func<string[], string>? UpperCaseValuePartSelector;

  public static Func<string>? EmptyTextProvider;

  public static Func<string>? EmptyValueProvider;

  public static Func<string, string>? TrimmedTextSelector;

  public static Action<string?>? LogAction;

  public static Action? NoOpAction;

  public static Func<App.Controls.TradeRecord, string>? OrderRecordFormatter;

  public static Func<OrderUpdate, string>? OrderUpdateFormatter;

  public static Func<(string Sym, int Count), string>? TupleKeyFormatter;

  public static Predicate<(string Sym, int Count)>? ExpiryMatcher;

  public static Func<FractalPresetDef, int?>? DaysSelector;

  public static Func<FractalPresetDef, string>? PresetLabelSelector;

  public static Func<App.Controls.WatchlistSymbol, bool>? ActiveInstrumentFilter;

  public static Func<OrderUpdate, long>? TimestampSelector;

  public static Func<AccountRef, AccountChoice>? AccountInfoConverter;

  public static Func<string, string>? TrimmedTextSelectorAlt;

  public static Func<string, bool>? CommentLineFilter;

  public static Func<string, bool>? PrefixFilter;

  public static Func<
      (string Key, string Title, string? Subtitle, Control Content), int,
      ((string Key, string Title, string? Subtitle, Control Content), int)>? PositionPairSelector;

  public static Predicate<(string Key, string Title, string? Subtitle, Control Content)>? PositionMatcher;

  public static Func<string, string>? UpperCaseFormatter;

  internal string GetPresetName(FractalPresetDef x)
  {
   return x.Name;
  }

  internal string ToUpperKey(string a)
  {
   return a.ToUpperInvariant();
  }

  internal string ToUpperValue(string a)
  {
   return a.ToUpperInvariant();
  }

  internal Button GetButton((Button B, string A0) x)
  {
   return x.B;
  }

  internal string ToUpperLabel(string a)
  {
   return a.ToUpperInvariant();
  }

  internal string FormatDeskTitle(int n)
  {
   // The number comes first and the table string is appended, so 3 yields "3" followed by that
   // suffix.
   return $"{n}{StringTable.tj()}";
  }

  internal string GetPresetDisplayName(FractalPresetDef x)
  {
   return x.Name;
  }

  internal string GetJournalAccount(JournalEntry e)
  {
   return e.Account;
  }

  internal bool IsNotDefault(string a)
  {
   // String == compares ordinally by value, so only an exact match with the table value is
   // rejected.
   return a != StringTable.E();
  }

  internal string ToUpperTitle(string a)
  {
   return a.ToUpperInvariant();
  }

  internal string FormatPair(KeyValuePair<string, string> p)
  {
   return p.Key + StringTable.aCm() + p.Value;
  }

  internal string[] SplitKeyValue(string s)
  {
   // The count of 2 splits only at the first '=', so "a=b=c" gives ["a", "b=c"]; " k = " gives
   // ["k", ""]; text without '=' gives a single element.
   return s.Split('=', 2, StringSplitOptions.TrimEntries);
  }

  internal bool IsValidPair(string[] x)
  {
   // Rejects single-element results and blank halves, so ["k", ""] from " k = " fails. GetUpperKey
   // and GetUpperValue index [0] and [1], so they are meant to run only on arrays that pass this
   // check.
   return x.Length == 2 && x[0].Length > 0 && x[1].Length > 0;
  }

  internal string GetUpperKey(string[] x)
  {
   return x[0].ToUpperInvariant();
  }

  internal string GetUpperValue(string[] x)
  {
   return x[1].ToUpperInvariant();
  }

  internal string GetEmptyText()
  {
   return StringTable.E();
  }

  internal string GetEmptyValue()
  {
   return StringTable.E();
  }

  internal string TrimText(string e)
  {
   return e.Trim();
  }

  internal void IgnoreText(string? _)
  {
  }

  internal void DoNothing()
  {
  }

  internal string FormatOrderRecord(App.Controls.TradeRecord r)
  {
   // The time is formatted with a table pattern, then level and text are joined with the same
   // separator string used between the fields.
   return r.GetTime().ToString(StringTable.aCN()) + StringTable.Ct() + r.GetLevel() + StringTable.Ct() + r.GetText();
  }

  internal string FormatOrderUpdate(OrderUpdate r)
  {
   return $"{StringTable.aCn()}{r}";
  }

  internal string GetTupleKey((string Sym, int Count) g)
  {
   return g.Sym;
  }

  internal bool IsStandardTimeout((string Sym, int Count) g)
  {
   // Only a count of exactly 900 matches; 899 and 901 do not.
   return g.Count == 900;
  }

  internal int? GetDays(FractalPresetDef x)
  {
   return x.Days;
  }

  internal string GetPresetCode(FractalPresetDef x)
  {
   return x.Name;
  }

  internal bool IsNotSettlementSymbol(App.Controls.WatchlistSymbol e)
  {
   // True when the symbol's text does not end with the table suffix; entries that do end with it
   // are filtered out.
   return !e.a()
     .EndsWith(StringTable.pj());
  }

  internal long GetTimestamp(OrderUpdate o)
  {
   return o.Ts;
  }

  internal AccountChoice ToAccountInfo(AccountRef account)
  {
   return new AccountChoice(account.Id, account.Name);
  }

  internal string TrimValue(string s)
  {
   return s.Trim();
  }

  internal bool IsDataLine(string s)
  {
   // Leading whitespace is not removed here, so "  #x" counts as data unless the line was trimmed
   // first, for example by TrimValue.
   return s.Length > 0 && !s.StartsWith('#');
  }

  internal bool HasPrefix(string l)
  {
   return l.StartsWith(StringTable.aCo());
  }

  internal ((string Key, string Title, string? Subtitle, Control Content), int) PairWithIndex(
      (string Key, string Title, string? Subtitle, Control Content) p, int i)
  {
   return (p, i);
  }

  internal bool IsDefaultEntry((string Key, string Title, string? Subtitle, Control Content) p)
  {
   // Both Key and Title must equal their table values; a matching Key with a different Title is
   // not the default entry.
   return p.Key == StringTable.Kc() && p.Title == StringTable.Kt();
  }

  internal string ToUpperCaseName(string s)
  {
   return s.ToUpperInvariant();
  }
 }

 /// <summary>
 /// Predicate that picks the preset whose Name equals the settings' FractalPreset, by ordinal
 /// comparison. Settings must be set before use.
 /// </summary>
 private sealed class FractalPresetMatcher
 {
  public AppSettings Settings;

  internal bool MatchesPreset(FractalPresetDef x)
  {
   return x.Name == Settings.FractalPreset;
  }
 }

 private sealed class DialogCloseHandler
 {
  public bool CloseRequested;

  public Window DialogWindow;

  public void OnOkClicked(object? _, RoutedEventArgs __)
  {
   // The flag is set before Close so that code reacting to the close already sees that OK was
   // chosen. Cancel leaves it false.
   CloseRequested = true;
   DialogWindow.Close();
  }

  public void OnCancelClicked(object? _, RoutedEventArgs __)
  {
   DialogWindow.Close();
  }
 }

 private sealed class RemoveBorderHandler
 {
  public MainWindow3 Owner;

  public Border HostBorder;

  public void RemoveHostBorder()
  {
   // If the border is no longer in the stack, Remove finds nothing and changes nothing, so a
   // repeated call has no effect.
   Owner.alertStack.Children.Remove(HostBorder);
  }
 }

 private sealed class RemoveOverlayHandler
 {
  public App.Controls.AlertCardContent Snapshot;

  public MainWindow3 Owner;

  public Border OverlayBorder;

  public void RemoveOverlay()
  {
   // Removes only OverlayBorder from the owner's alert stack; the other alerts stay in place.
   Owner.alertStack.Children.Remove(OverlayBorder);
  }
 }

 private sealed class OrderClickHandler
 {
  public JournalForm Order;

  public MainWindow3 Owner;

  /// <summary>
  /// Runs when the journal form closes. A produced entry is appended to the journal and logged with
  /// side, symbol and formatted P&amp;L.
  /// </summary>
  public void OnOrderClosed(
      object? _, EventArgs __)
  {
   if (Order.GetEntry() is not null)
   {
    this.Owner.appState.GetJournal()
      .Append(Order.GetEntry()!);

    this.Owner.appState.GetState()
      .Log(StringTable.Ji(),
        $"{StringTable.aCP()}{Order.GetEntry()!.Side}{StringTable.Ct()}{Order.GetEntry()!.Sym}{StringTable.Ct()}{CurrencyFormat.FormatPnl(Order.GetEntry()!.Pnl)}");
   }
   // The counter drops by one when an entry was made or the form was skipped, and never goes below
   // zero: 2 becomes 1, and 0 stays 0.
   if (Order.GetEntry() is not null || JournalForm.WasSkipped)
    this.Owner.appState.crh = Math.Max(0, this.Owner.appState.crh - 1);
   // Clearing the active chart before RefreshVisuals lets the refresh draw without the chart that
   // opened the form.
   this.Owner.activeChart = null;
   this.Owner.RefreshVisuals();
  }
 }

 private sealed class TriggerOrderMatcher
 {
  public App.Controls.RoundTrip Position;

  /// <summary>
  /// Example: EntryTs 10000 and ExitTs 20000 accept Ts from 8000 to 25000 inclusive. A long
  /// position with Side 1 matches only orders with Side -1.
  /// </summary>
  public bool IsTriggerOrderFor(OrderUpdate o)
  {
   // A stop order counts as this position's trigger when it is on the same account and symbol, on
   // the opposite side, and has a positive trigger price. Its timestamp must fall between 2000
   // before EntryTs and 5000 after ExitTs, in the same units as Ts.
   return o.Account == this.Position.Account &&
          o.Sym == this.Position.Sym &&
          o.Type == OrdType.Stop &&
          o.Side == -this.Position.Side &&
          o.Ts >= this.Position.EntryTs - 2000 &&
          o.Ts <= this.Position.ExitTs + 5000 &&
          o.TriggerPrice > 0;
  }
 }

 private sealed class FillAccountMatcher
 {
  public AppSettings Settings;

  public DateTime SinceTime;

  public MainWindow3 Owner;

  public bool IsSameAccount(Fill fill)
  {
   // Reads the owner's current account id on each call, so a change of account between calls
   // changes the result.
   return fill.Account == this.Owner.appState.GetAccountId();
  }
 }

 private sealed class AccountMismatchFilter
 {
  public AccountUpdate Update;

  /// <summary>
  /// True for every choice except the one whose Id equals the update's account.
  /// </summary>
  public bool IsDifferentAccount(AccountChoice c)
  {
   return c.Id != this.Update.Account;
  }
 }

 private sealed class AddDeskHandler
 {
  public MainWindow3 Owner;

  public AppSettings Settings;

  public void OnAddDeskClicked(object? _, RoutedEventArgs? __)
  {
   // The active desk is saved first so the copy includes its current layout.
   Owner.SaveActiveDesk();
   // Clamp keeps the index valid: with 5 desks, ActiveDesk 7 uses 4 and -1 uses 0. Math.Clamp
   // throws when Desks is empty, because then the minimum 0 exceeds the maximum -1.
   var src = Settings.Desks[Math.Clamp(Settings.ActiveDesk, 0, Settings.Desks.Count - 1)]
     .Duplicate();
   // The name uses the count before Add, so with 3 desks the new one is numbered 4.
   src.Name($"{StringTable.aCp()}{Settings.Desks.Count + 1}");
   Settings.Desks.Add(src);
   Owner.SelectDesk(Settings.Desks.Count - 1, false);
  }
 }

 /// <summary>
 /// Handlers for one desk button. DeskIndex and Desk are taken when the buttons are built, so they
 /// assume the list has not changed since.
 /// </summary>
 private sealed class DeskItemHandlers
 {
  public int DeskIndex;

  public DeskConfig Desk;

  public AddDeskHandler AddHandler;

  public void OnSwitchDesk(object? _, RoutedEventArgs? __)
  {
   AddHandler.Owner.SelectDesk(DeskIndex, true);
  }

  /// <summary>
  /// Awaits a text prompt that is prefilled with the current name. A null, empty or whitespace
  /// result cancels. Otherwise the name is trimmed, the settings are saved and the buttons are
  /// rebuilt to show it.
  /// </summary>
  public async void OnRenameDeskClicked(object? _, RoutedEventArgs? __)
  {
   var result =
       await AddHandler.Owner
           .RequestInputAsync(StringTable.aOn(), Desk.Name());
   if (string.IsNullOrWhiteSpace(result))
    return;
   Desk.Name(result.Trim());
   AddHandler.Owner.SaveSettings();
   AddHandler.Owner.RebuildDeskButtons();
  }

  public void OnDuplicateDeskClicked(object? _, RoutedEventArgs? __)
  {
   AddHandler.Owner.SaveActiveDesk();
   var dup = AddHandler.Settings.Desks[DeskIndex]
       .Duplicate();
   dup.Name(dup.Name() + StringTable.aCQ());
   // The copy goes directly after its source: duplicating index 1 of 3 inserts at 2 and pushes the
   // old index 2 to 3.
   AddHandler.Settings.Desks.Insert(DeskIndex + 1, dup);
   AddHandler.Owner.SelectDesk(DeskIndex + 1, false);
  }

  public void OnRemoveDeskClicked(object? _, RoutedEventArgs? __)
  {
   // The last remaining desk cannot be removed.
   if (AddHandler.Settings.Desks.Count <= 1)
    return;
   AddHandler.Settings.Desks.RemoveAt(DeskIndex);
   // The active index moves down when the removed desk was at or before it. With active 2,
   // removing 1 gives 1 and removing 3 keeps 2; removing 0 while 0 is active gives 0. Min then
   // caps the index at the new last index.
   int next = Math.Min(
       AddHandler.Settings.ActiveDesk >= DeskIndex
           ? Math.Max(0, AddHandler.Settings.ActiveDesk - 1)
           : AddHandler.Settings.ActiveDesk,
       AddHandler.Settings.Desks.Count - 1);
   // After the removal the old active index may name a different desk or none, so it is set to -1
   // to point at no desk while SelectDesk runs.
   AddHandler.Settings.ActiveDesk = -1;
   AddHandler.Owner.SelectDesk(next, false);
  }
 }

 private sealed class RenameDialogHandlers
 {
  public string EnteredText;

  public TextBox InputBox;

  public Window DialogWindow;

  public void OnOkClicked(
      object? _,
      RoutedEventArgs? __)
  {
   // EnteredText is assigned only here, so after a cancel it keeps its previous value, null when
   // unset.
   EnteredText = InputBox.Text!;
   this.DialogWindow.Close();
  }

  public void OnCancelClicked(
      object? _,
      RoutedEventArgs? __)
  {
   this.DialogWindow.Close();
  }

  public void OnLoaded(object? _, EventArgs __)
  {
   // Focusing and selecting all on load means typing replaces the prefilled text at once.
   this.InputBox.Focus();
   this.InputBox.SelectAll();
  }
 }

 private sealed class DialogCloseCleanup
 {
  public List<Control> ControlsToRemove;

  public MainWindow3 Owner;

  public Window ClosingWindow;

  public void OnClosed(
      object? _, EventArgs __)
  {
   // Each control this window added to navigation is removed, and then the window itself is
   // removed from the open-window list.
   foreach (var c in ControlsToRemove)
    this.Owner.navControls.Remove(c);
   this.Owner.openWindows.Remove(this.ClosingWindow);
  }
 }

 private sealed class FrameCapture
 {
  public int PixelWidth;

  public int PixelHeight;

  public double Scale;

  public MainWindow3 Target;

  public byte[] PixelBuffer;

  public System.Diagnostics.Stopwatch FrameTimer;

  public System.IO.Stream Output;

  public long FramesWritten;

  public bool IsStopped;

  /// <summary>
  /// Renders the owner window into a bitmap at 96 DPI times Scale. PixelBuffer must hold at least
  /// PixelWidth * PixelHeight * 4 bytes, since each row is copied with a stride of four bytes per
  /// pixel.
  /// </summary>
  public void CaptureFrame()
  {
   using (var rtb = new RenderTargetBitmap(
            new PixelSize(PixelWidth, PixelHeight),
            new Vector(96 * Scale, 96 * Scale)))
   {
    Target.UpdateLayout();
    rtb.Render(Target);
    // The buffer is pinned so its address cannot move while CopyPixels writes to it, and the
    // finally block frees the pin even when the copy throws.
    var h = GCHandle.Alloc(
        PixelBuffer,
        GCHandleType.Pinned);
    try
    {
     rtb.CopyPixels(
        new PixelRect(0, 0, PixelWidth, PixelHeight),
        h.AddrOfPinnedObject(),
        PixelBuffer.Length,
        PixelWidth * 4);
    }
    finally
    {
     h.Free();
    }
    // The stream runs at 30 frames per second of elapsed time: at 1.0 s the target is 31. If only
    // 27 frames were written, the same image is written 4 times to catch up; if writing is ahead,
    // nothing is written.
    long target = (long)(FrameTimer.Elapsed.TotalSeconds * 30) + 1;
    while (FramesWritten < target)
    {
     Output.Write(PixelBuffer, 0, PixelBuffer.Length);
     FramesWritten++;
    }
   }
  }

  public void OnFrameTick(
      object? _, EventArgs __)
  {
   // After IsStopped is set, later ticks return without rendering or writing.
   if (this.IsStopped)
    return;
   this.CaptureFrame();
  }
 }

 private sealed class SelectionPanelUpdater
 {
  public List<(string Key, string Title, string? Subtitle, Control Content)>
      Items;

  public TextBlock TitleText;

  public TextBlock DetailText;

  public ContentControl ContentHost;

  public List<(Button Card, int I)> TabButtons;

  /// <summary>
  /// i must be a valid index into Items. The detail line is hidden when the subtitle is null. Only
  /// the tab whose index equals i keeps the table class, and all the others have it cleared.
  /// </summary>
  public void SelectIndex(int i)
  {
   var (_, title, sub, control) = this.Items[i];
   this.TitleText.Text = title;
   this.DetailText.Text = sub ?? StringTable.E();
   this.DetailText.IsVisible = sub is not null;
   this.ContentHost.Content = control;
   foreach (var (card, ci) in this.TabButtons)
    card.Classes.Set(StringTable.V(), ci == i);
  }
 }

 private sealed class SelectedItemMatcher
 {
  public string TargetName;

  public SelectionPanelUpdater Owner;

  public bool MatchesTarget((
      (string Key, string Title, string? Subtitle, Control Content) P, int I) x)
  {
   // Only the Key is compared; title, subtitle and index are ignored.
   return x.P.Key == TargetName;
  }
 }

 private sealed class SelectItemHandler
 {
  public int Index;

  public SelectedItemMatcher Filter;

  public void OnItemClicked(object? _, RoutedEventArgs __)
  {
   // Each item button holds its own Index, so a click selects that item through the shared
   // updater.
   Filter.Owner.SelectIndex(Index);
  }
 }

 private sealed class PathHoverHandlers
 {
  public string PathName;

  public Avalonia.Controls.Shapes.Path ShapePath;

  public MainWindow3 Owner;

  public void OnClicked(object? _, RoutedEventArgs __)
  {
   this.Owner.SelectPage(PathName);
  }

  public void OnPointerEnter(object? _, PointerEventArgs __)
  {
   // Hover colours apply only to paths that are not the current page, so the selected page's
   // stroke is left unchanged.
   if (Owner.currentPage != PathName)
    ShapePath.Stroke = global::Charting.Theme.Text;
  }

  public void OnPointerLeave(
      object? _, PointerEventArgs __)
  {
   if (Owner.currentPage != PathName)
    ShapePath.Stroke = global::Charting.Theme.Dim;
  }
 }

 private sealed class WindowDragHandler
 {
  public MainWindow3 Owner;

  public Control Boundary;

  public void OnPointerPressed(
      object? _, PointerPressedEventArgs e)
  {
   var src = e.Source;
   // Drags start only from layout, text or image elements; presses that originate on other
   // elements are ignored.
   if (src is not (Grid or StackPanel or Border or TextBlock or Image))
    return;
   if (!e.GetCurrentPoint(this.Owner).Properties.IsLeftButtonPressed)
    return;
   Visual? v = e.Source as Visual;
   // Walks up from the source toward Boundary. A ComboBox, Button or TextBox on the way cancels
   // the drag, so those controls keep their own clicks. If Boundary is not an ancestor, the walk
   // continues to the root.
   while (v is not null && v != Boundary)
   {
    if (v is ComboBox or Button or TextBox)
     return;
    v = v.GetVisualParent();
   }
   // A double click toggles between maximized and normal; a single left press starts a window
   // move.
   if (e.ClickCount == 2)
    Owner.WindowState = Owner.WindowState == WindowState.Maximized
        ? WindowState.Normal
        : WindowState.Maximized;
   else
    Owner.BeginMoveDrag(e);
  }
 }

 private sealed class TitleBarButtons
 {
  public StackPanel ButtonHost;

  public MainWindow3 Owner;

  public Button MaximizeButton;

  public Button CreateButton(
      string glyph,
      string? tip,
      Action onClick,
      bool danger = false)
  {
   // Each button is 46 units wide, stretches to the bar's height, and is added to the host in call
   // order, so calls made later appear further along the bar.
   var btn = new Button
   {
    Content = glyph,
    Width = 46,
    VerticalAlignment = VerticalAlignment.Stretch,
    Padding = new Thickness(0),
    HorizontalContentAlignment = HorizontalAlignment.Center,
    VerticalContentAlignment = VerticalAlignment.Center,
    Background = Brushes.Transparent,
    BorderThickness = new Thickness(0),
    CornerRadius = new CornerRadius(0),
    FontSize = 13
   };
   btn.Classes.Add(StringTable.W());
   if (danger)
    btn.Classes.Add(StringTable.w());
   ToolTip.SetTip(btn, tip);
   btn.Click += (_, _) => onClick();
   this.ButtonHost.Children.Add(btn);
   return btn;
  }

  public void Minimize()
  {
   this.Owner.WindowState = WindowState.Minimized;
  }

  public void ToggleMaximize()
  {
   this.Owner.WindowState = this.Owner.WindowState == WindowState.Maximized
       ? WindowState.Normal
       : WindowState.Maximized;
  }

  public void OnWindowStateChanged(
      object? _, AvaloniaPropertyChangedEventArgs e)
  {
   // Every property change reaches this handler; only WindowState changes update the maximize
   // button's glyph and tooltip.
   if (e.Property != Window.WindowStateProperty)
    return;
   bool maxed = this.Owner.WindowState == WindowState.Maximized;
   this.MaximizeButton.Content = maxed ? StringTable.aCq() : StringTable.eP();
   ToolTip.SetTip(this.MaximizeButton, maxed ? StringTable.aCR() : StringTable.ep());
  }
 }

 private sealed class ActionInvoker
 {
  public Action Callback;

  public void OnClick(
      object? _, RoutedEventArgs __)
  {
   Callback();
  }
 }

 private sealed class ButtonStateUpdater
 {
  public Button Target;

  public Func<bool> StateGetter;

  public void Apply()
  {
   // The class is added or removed each time from the getter's current value, so calling Apply
   // again re-syncs the button.
   this.Target.Classes.Set(StringTable.Y(), this.StateGetter());
  }

  public void OnUpdateRequested(object? _, EventArgs __)
  {
   Apply();
  }
 }

 private sealed class ControlLocator
 {
  public MainWindow3 Owner;

  public string DefaultKey;

  public Control? FindButton(string t)
  {
   // TryGetValue returns null for a missing key instead of throwing.
   return this.Owner.buttonsByKey.TryGetValue(t, out var b)
       ? b : null;
  }

  public Control? FindControl(string t)
  {
   return this.Owner.controlsByName.TryGetValue(t, out var s)
       ? s : null;
  }

  public Control? GetBusControl()
  {
   return this.Owner.headerSearchButton;
  }

  public Control? GetButControl()
  {
   return this.Owner.contentPanel;
  }

  public Control? GetBshControl()
  {
   return this.Owner.localeCombo;
  }

  public Control? GetDefaultParent()
  {
   // Null when the button is not registered or when its parent is not a Control.
   return this.FindButton(StringTable.dH())?.Parent as Control;
  }

  public Control? GetUuControl()
  {
   return this.Owner.headerPanel;
  }

  public Control? GetUvControl()
  {
   return this.Owner.footerPanel;
  }

  public Control? GetUwControl()
  {
   return this.Owner.dialogPanel;
  }

  public Control? GetUxControl()
  {
   return this.Owner.overlayPanel;
  }

  public Control? GetUyControl()
  {
   return this.Owner.buy;
  }

  public Control? GetSpecialControlE()
  {
   return this.FindControl(StringTable.EE());
  }

  public Control? GetSpecialControlF()
  {
   return this.FindControl(StringTable.Ec());
  }

  public Control? GetSpecialControlG()
  {
   return this.FindControl(StringTable.eL());
  }

  public Control? GetSpecialControlH()
  {
   return this.FindControl(StringTable.el());
  }

  public Control? GetSpecialControlI()
  {
   return this.FindControl(StringTable.eG());
  }

  public Control? GetSpecialControlJ()
  {
   return this.FindControl(StringTable.eI());
  }

  public Control? GetSpecialControlK()
  {
   return this.FindControl(StringTable.ei());
  }

  public Control? GetSpecialControlL()
  {
   return this.FindControl(StringTable.ek());
  }

  public void ActivateKey(string t)
  {
   this.Owner.SelectPage(t);
  }

  public void ActivateDefault()
  {
   this.Owner.SelectPage(this.DefaultKey);
  }
 }

 private sealed class MenuBuilder
 {
  public List<SymbolPickerWindow.PaletteCommand> MenuItems;

  public MainWindow3 Owner;

  public void AddItem(
      string t,
      string a,
      string title,
      Action? then = null)
  {
   // The entry's action is the Run method of a DeferredCallAction that holds the title and the
   // optional follow-up.
   var call = new DeferredCallAction
   {
    Owner = this,
    FilePath = title,
    OnComplete = then
   };
   this.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(t, a, call.Run));
  }

  public void AddLoadItem(
      string t,
      string ss,
      string label)
  {
   var applier = new ThemeStateApplier
   {
    Owner = this,
    Message = label
   };
   // When the catalog has a key for the label, the command applies that state directly. Otherwise
   // it falls back to a deferred call with ShowMessage as its follow-up.
   applier.ThemeKey = LayoutCatalog.FindKeyByValue(applier.Message);
   if (applier.ThemeKey is not null)
   {
    this.MenuItems.Add(new SymbolPickerWindow.PaletteCommand(t, ss, applier.ApplyState));
    return;
   }
   this.AddItem(t, ss, StringTable.EE(),
     applier.ShowMessage);
  }

  public void AddApplyItem(
      string t,
      string s,
      string sym)
  {
   var forward = new ForwardToStore
   {
    Owner = this,
    Value = sym
   };
   this.AddItem(t, s, StringTable.eL(),
     forward.Forward);
  }

  public void AddReplaceItem(
      string t,
      string s,
      string acc)
  {
   var forward = new ForwardToSink
   {
    Owner = this,
    Value = acc
   };
   this.AddItem(t, s, StringTable.el(),
     forward.Forward);
  }

  public void ToggleTpo()
  {
   // The flag is flipped in the shared settings, then the page is reselected and the visuals are
   // refreshed so the change shows.
   this.Owner.appState.GetSettings().ShowTpo = !this.Owner.appState.GetSettings().ShowTpo;
   this.Owner.SelectPage(StringTable.dH());
   this.Owner.RefreshVisuals();
  }

  public void OpenDetails()
  {
   new MainWindow4(this.Owner.appState).Show(this.Owner);
  }

  public void OpenAbout()
  {
   new JournalNotesWindow().Show(this.Owner);
  }

  public void OpenReport()
  {
   // Without a report source no window opens.
   if (this.Owner.appState.Reports is null) return;
   new ScriptEditorWindow(this.Owner.appState.Reports).Show(this.Owner);
  }

  public void RefreshView()
  {
   this.Owner.ShowOnboarding();
  }

  public void ReloadData()
  {
   this.Owner.StartTour();
  }

  public void OpenHistory()
  {
   if (this.Owner.appState.Reports is null) return;
   new MainWindow(this.Owner.appState, Owner.chartPane).Show(this.Owner);
  }

  public void AddDesk()
  {
   this.Owner.SaveActiveDesk();
   // ActiveDesk is used as the index without clamping, so it must already be a valid index into
   // Desks.
   var src = this.Owner.appState.GetSettings()
       .Desks[this.Owner.appState.GetSettings().ActiveDesk]
       .Duplicate();
   src.Name($"{StringTable.aCp()}{this.Owner.appState.GetSettings().Desks.Count + 1}");
   this.Owner.appState.GetSettings().Desks.Add(src);
   this.Owner.SelectDesk(
      this.Owner.appState.GetSettings().Desks.Count - 1, false);
  }

  public void RenameCurrentDesk()
  {
   var settings = this.Owner.appState.GetSettings();
   int index = Math.Clamp(settings.ActiveDesk, 0, settings.Desks.Count - 1);
   // A temporary handler pair is built so that rename reuses OnRenameDeskClicked. Because that
   // method is async void, this call returns before the prompt is answered.
   new DeskItemHandlers { AddHandler = new AddDeskHandler { Owner = this.Owner, Settings = settings }, DeskIndex = index, Desk = settings.Desks[index] }
    .OnRenameDeskClicked(null, null);
  }
 }
}
