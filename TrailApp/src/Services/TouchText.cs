using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace TrailApp.Services;

/// <summary>
/// A held finger that made a selection in a text box puts the caret back under the finger and
/// raises the text's context menu.
/// </summary>
public static class TouchText
{
    /// <summary>
    /// The text box that last got the focus, as long as it still holds it; null otherwise.
    /// </summary>
    private static WeakReference<TextBox>? _focused;
    public static TextBox? Focused => _focused is not null && _focused.TryGetTarget(out var t) && t.IsFocused
        ? t : null;

    private static bool _started;

    public static void Start()
    {
        // Class handlers are global and cannot be taken back, so a second start would register
        // every handler twice.
        if (_started) return; _started = true;
        InputElement.GotFocusEvent.AddClassHandler<TextBox>(
            (box, _) => _focused = new WeakReference<TextBox>(box),
            RoutingStrategies.Bubble | RoutingStrategies.Direct, handledEventsToo: true);
        // Tunnel with handled events too: the press is caught before the text box handles it and
        // moves the selection, so the selection it held before the finger landed is what is
        // recorded.
        InputElement.PointerPressedEvent.AddClassHandler<TextBox>(
            Pressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.HoldingEvent.AddClassHandler<TextBox>(Held, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// What a touch or pen press landed on, and the selection the field held at that moment.
    /// </summary>
    private sealed record Press(TextBox Box, PointerPressedEventArgs Args, int Start, int End);

    /// <summary>
    /// The last touch or pen press, remembered before the field moves the selection under the
    /// finger; a mouse press clears it.
    /// </summary>
    private static Press? _press;

    private static void Pressed(TextBox box, PointerPressedEventArgs e) =>
        _press = e.Pointer.Type == PointerType.Mouse ? null : new Press(box, e, box.SelectionStart, box.SelectionEnd);

    /// <summary>
    /// A hold that starts on the field the last press landed on raises the context menu once the
    /// selection has been put back under the finger.
    /// </summary>
    private static void Held(TextBox box, HoldingRoutedEventArgs e)
    {
        if (e.HoldingState != HoldingState.Started || e.PointerType == PointerType.Mouse) return;
        // A hold on a different field from the last press is ignored, because the recorded press
        // position belongs to the other box.
        if (_press is not { Box: var pressed } || pressed != box) return;
        if (CursorAtFinger(box, _press.Args, _press.Start, _press.End))
            Presenter(box)?.RaiseEvent(new ContextRequestedEventArgs(_press.Args));
    }

    /// <summary>
    /// Whether the field made a selection since the press; if so, the selection is collapsed to a
    /// caret at the point the press landed, read back from the presenter.
    /// </summary>
    public static bool CursorAtFinger(TextBox box, PointerEventArgs pressed, int startBefore, int endBefore)
    {
        // An empty selection means the field made none, so no menu is raised and the caret is left
        // where the field put it.
        if (box.SelectionStart == box.SelectionEnd) return false;
        // An unchanged selection was there before the press, not made by the hold, so it is kept.
        if (box.SelectionStart == startBefore && box.SelectionEnd == endBefore) return false;
        if (Presenter(box) is not { } presenter) return false;
        // The presenter works out the character index under the point; the box has no such lookup
        // of its own.
        presenter.MoveCaretToPoint(pressed.GetPosition(presenter));
        int caret = presenter.CaretIndex;
        // SetCurrentValue keeps any binding on these properties, where a plain set would replace
        // it.
        box.SetCurrentValue(TextBox.CaretIndexProperty, caret);
        box.SetCurrentValue(TextBox.SelectionStartProperty, caret);
        box.SetCurrentValue(TextBox.SelectionEndProperty, caret);
        return true;
    }

    private static TextPresenter? Presenter(TextBox box) => box.GetVisualDescendants()
        .OfType<TextPresenter>().FirstOrDefault(p => p.TemplatedParent == box);
}
