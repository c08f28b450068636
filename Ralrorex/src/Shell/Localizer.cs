using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Shell;

/// <summary>
/// Translates the UI of every feature window to the chosen language.
/// <para>
/// A class handler on <see cref="FrameworkElement.LoadedEvent"/> reaches every window's titles,
/// buttons, texts and tooltips in one place.
/// </para>
/// </summary>
/// <remarks>
/// Only strings that still hold a local or template value, and are not bound, are translated;
/// data shown through bindings keeps its own language.
/// </remarks>
internal static class Localizer
{
    /// <summary>
    /// Class handlers cannot be removed; registering twice would run each handler twice on every
    /// load.
    /// </summary>
    private static bool _registered;

    // Windows that stay left-to-right in a right-to-left language: a TextBox's insertion point
    // and selection follow the window's FlowDirection, and a capture surface's drag must start
    // where the cursor is however the UI above it is laid out.
    private static readonly HashSet<string> KeepLeftToRight =
    [
        "Ralrorex.Snap.App.UI.OverlayWindow",
        "Ralrorex.Shots.App.UI.OverlayWindow",
        "Ralrorex.Shots.App.UI.ShotWindow",
        "Ralrorex.Monitor.App.UI.OverlayWindow",
        "Ralrorex.Media.App.UI.RecordingFrame",
        "Ralrorex.Media.App.UI.CountdownWindow",
        "Ralrorex.Pdf.App.UI.SignWindow",
        "Ralrorex.Note.App.UI.NoteWindow",
        "Ralrorex.Chat.App.UI.ChatWindow",
    ];

    /// <summary>
    /// Registers the translator once, unless the UI is English, and under a right-to-left
    /// language sets the UI font to Cairo.
    /// </summary>
    public static void Register(Application app)
    {
        // An English UI needs neither the handlers nor the font change.
        if (_registered || UiText.IsEnglish) return;
        _registered = true;
        if (UiText.IsRightToLeft)
        {
            // Glyphs Cairo lacks fall back to Segoe UI.
            app.Resources["RfUiFont"] = new FontFamily(new Uri("pack://application:,,,/"),
                "./Assets/Fonts/#Cairo, Segoe UI");
        }
        // handledEventsToo also reaches elements whose Loaded event was already marked handled.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnLoaded), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(FrameworkContentElement), FrameworkContentElement.LoadedEvent,
            new RoutedEventHandler(OnContentLoaded), handledEventsToo: true);
    }

    // Loaded fires once an element's tree is built, so the values set in XAML are in place.

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A failure is logged so one element cannot stop its window from loading.
        try { Translate((FrameworkElement)sender); }
        catch (Exception ex) { Log.Warn("Translating an element failed", ex); }
    }

    // Runs are content elements, not FrameworkElements, so OnLoaded never sees them.

    private static void OnContentLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Run run) TranslateRun(run);
    }

    // One dependency property and one visual kind at a time.

    private static void Translate(FrameworkElement element)
    {
        TranslateProperty(element, FrameworkElement.ToolTipProperty);
        switch (element)
        {
            case Window window:
                TranslateProperty(window, Window.TitleProperty);
                if (UiText.IsRightToLeft && !KeepLeftToRight.Contains(window.GetType().FullName ?? string.Empty)
                    && window.FlowDirection == FlowDirection.LeftToRight
                    // A direction the window sets itself is kept.
                    && !IsSet(window, FrameworkElement.FlowDirectionProperty))
                {
                    // Children inherit the direction from the window, so the whole tree is
                    // mirrored.
                    window.FlowDirection = FlowDirection.RightToLeft;
                }
                break;
            case TextBlock text: TranslateTextBlock(text); break;
            case System.Windows.Controls.Image img when UiText.IsRightToLeft:
                // Pictures are not mirrored with the window around them.
                img.FlowDirection = FlowDirection.LeftToRight;
                break;
            case HeaderedItemsControl headered:
                TranslateProperty(headered, HeaderedItemsControl.HeaderProperty);
                break;
            // Derived types come before their bases: the first matching case wins, and
            // HeaderedContentControl is a ContentControl.
            case HeaderedContentControl headered:
                TranslateProperty(headered, HeaderedContentControl.HeaderProperty);
                TranslateContent(headered);
                break;
            case ContentControl content: TranslateContent(content); break;
        }
    }

    /// <summary>
    /// Translates a ContentControl's string Content, unless the control is an item container
    /// showing a data item.
    /// </summary>
    private static void TranslateContent(ContentControl control)
    {
        var owner = ItemsControl.ItemsControlFromItemContainer(control);
        // A container generated for a data item yields that item; one written directly in markup
        // is its own item and is translated.
        if (owner is not null && owner.ItemContainerGenerator.ItemFromContainer(control) != control) return;
        TranslateProperty(control, ContentControl.ContentProperty);
    }

    private static void TranslateTextBlock(TextBlock text)
    {
        if (BindingOperations.IsDataBound(text, TextBlock.TextProperty)) return;
        // Setting Text replaces all inlines, so it is used only when there is at most one run to
        // lose.
        if (text.Inlines.Count <= 1 && IsSet(text, TextBlock.TextProperty)
            && UiText.TryTranslate(text.Text, out var translated))
        {
            text.Text = translated; // Bound text is excluded above.
        }
        // Several inlines are translated run by run in OnContentLoaded.
    }

    private static void TranslateRun(Run run)
    {
        if (BindingOperations.IsDataBound(run, Run.TextProperty)) return;
        // Runs inside a Span or Paragraph have no TextBlock parent and are translated here.
        if (run.Parent is TextBlock parent && (parent.Inlines.Count <= 1
            || BindingOperations.IsDataBound(parent, TextBlock.TextProperty)))
            return; // A single run is translated with its TextBlock; a bound TextBlock is left alone.
        if (UiText.TryTranslate(run.Text, out var result))
            run.Text = result;
    }

    /// <summary>
    /// Translates a string property that holds a local or template value — a window's
    /// <see cref="Window.Title"/>, a button's <see cref="FrameworkElement.ToolTip"/>.
    /// </summary>
    private static void TranslateProperty(DependencyObject element, DependencyProperty property)
    {
        if (element.GetValue(property) is not string text) return;
        // A bound string is data, and keeps its own language.
        if (BindingOperations.IsDataBound(element, property)) return;
        // Defaults, inherited values and style setters are left as they are.
        if (!IsSet(element, property)) return;
        // Loaded fires again when an element rejoins the tree, so the value seen may already be
        // translated.
        if (UiText.TryTranslate(text, out var result)) element.SetValue(property, result);
    }

    /// <summary>
    /// Whether the property holds a local value or one from its parent template, and not an
    /// expression such as a binding or a resource reference.
    /// </summary>
    private static bool IsSet(DependencyObject element, DependencyProperty property)
    {
        var source = DependencyPropertyHelper.GetValueSource(element, property);
        // A DynamicResource set in markup reports Local but is an expression, so it is excluded.
        return !source.IsExpression && source.BaseValueSource
            is BaseValueSource.ParentTemplate or BaseValueSource.Local;
    }
}
