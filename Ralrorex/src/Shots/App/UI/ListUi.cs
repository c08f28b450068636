using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ralrorex.Shots.App.Services;
using Ralrorex.Shots.Core.Library;

namespace Ralrorex.Shots.App.UI;

/// <summary>
/// UI for the list feature. "Members" is one of these rows: a shot's lives
/// don't know about lists and lists don't know about shots, which is why this is
/// built as a relation rather than a field (see <see cref="ShotList"/>).
///
/// Everything here is keyed by <see cref="Shot.Id"/> on purpose — the shot the
/// user is holding may be one <see cref="ShotLibrary"/> replaced an hour ago.
/// </summary>
static class ListUi
{
    static ShotLibrary Library => ShotHost.Current.Library;

    /// <summary>
    /// The color as a brush. Parsing the ShotList's "#RRGGBB" once per row per
    /// render is the kind of waste Library's caching exists to prevent, but the
    /// list is almost never longer than a handful of entries, which is exactly
    /// the case the spec is allowed to not be the fastest thing possible with —
    /// and caching here would mean knowing when a ShotList is mutated in place,
    /// which the spec goes out of its way to ensure nothing does.
    /// </summary>
    public static SolidColorBrush Brush(string hex)
    {
        // A malformed colour string falls back to the first palette colour rather than throwing,
        // so one bad stored value can't break a row. Only FormatException is caught; anything else
        // still propagates.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch (FormatException) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(ShotList.Colors[0])); }
    }

    /// <summary>
    /// Asks for a name and color — for creating one (pass <c>existing</c> null)
    /// or renaming one. Null when cancelled, which is the normal outcome: Save
    /// does nothing until there is something in the box, so this never returns
    /// an empty name.
    /// </summary>
    public static (string Name, string Color)? Ask(Window? owner, ShotList? existing = null)
    {
        var box = new TextBox
        {
            Text = existing?.Name ?? "",
            MinWidth = 320,
            Padding = new Thickness(6, 4, 6, 4),
        };
        // A Name can be Arabic. Binding FlowDirection to the text itself, through
        // the converter that's already in resources and already flips to match,
        // means a Latin name types in a LTR box and an Arabic one types RTL —
        // without this, an Arabic name in an LTR box puts the caret on the wrong
        // side of every character that follows it (no arrow key recovers,
        // because the view of the text is what's wrong).
        box.SetBinding(FrameworkElement.FlowDirectionProperty, new System.Windows.Data.Binding("Text")
        {
            Source = box,
            Converter = Application.Current.TryFindResource("TextDirection") as System.Windows.Data.IValueConverter,
        });

        // A new list's default colour cycles through the palette by how many lists exist. With 8
        // colours and 10 lists, the next one gets index 10 % 8 = 2. When renaming, the list keeps
        // its current colour.
        string color = existing?.Color ?? ShotList.Colors[Library.Lists.Count % ShotList.Colors.Count];

        var swatches = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // Only one swatch has a visible ring at a time, the one whose Tag equals the currently
        // chosen colour. The rest get a transparent border, so the thickness still reserves space
        // and the dots don't shift.
        void Highlight()
        {
            foreach (Border dot in swatches.Children)
                dot.BorderBrush = (string)dot.Tag == color
                    ? (Brush)Application.Current.FindResource("RfText")
                    : Brushes.Transparent;
        }
        foreach (var c in ShotList.Colors)
        {
            var dot = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                Background = Brush(c),
                BorderThickness = new Thickness(2.5),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = c,
            };
            // This writes to the captured local that Ask returns, so the last swatch clicked
            // before Save is the colour that comes back.
            dot.MouseLeftButtonUp += (_, _) => { color = c; Highlight(); };
            swatches.Children.Add(dot);
        }
        // Called once before showing so that the starting colour is already ringed.
        Highlight();

        var save = new Button
        {
            Content = Loc.T("lists.save"),
            IsDefault = true,
            MinWidth = 90,
            Margin = new Thickness(0, 0, 8, 0),
            Style = Application.Current.TryFindResource("AccentButton") as Style,
        };
        var cancel = new Button
        {
            Content = Loc.T("lists.cancel"),
            IsCancel = true,
            MinWidth = 90,
            Style = Application.Current.TryFindResource("PlainButton") as Style,
        };
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("lists.name"),
            Margin = new Thickness(0, 0, 0, 6),
            Foreground = (Brush)Application.Current.FindResource("RfTextMuted"),
        });
        panel.Children.Add(box);
        panel.Children.Add(swatches);
        panel.Children.Add(buttons);

        var dialog = new Window
        {
            Title = (existing == null ? Loc.T("lists.new") : Loc.T("lists.rename").TrimEnd('…')) + " — Ralrorex Shot",
            Owner = owner,
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = (Brush)Application.Current.FindResource("RfBackground"),
            Foreground = (Brush)Application.Current.FindResource("RfText"),
            FlowDirection = Loc.Instance.FlowDirection,
        };

        // With a blank or whitespace-only name, DialogResult is never set, so the dialog stays
        // open. Cancel and Escape go through IsCancel and close it with a false result.
        save.Click += (_, _) => { if (box.Text.Trim().Length > 0) dialog.DialogResult = true; };
        // Focusing and selecting on Loaded lets a rename start by simply typing over the old name.
        dialog.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };

        // The name is trimmed here as well, so surrounding spaces never reach the library.
        return dialog.ShowDialog() == true ? (box.Text.Trim(), color) : null;
    }

    /// <summary>New list, added with this shot in it (if any). Null if cancelled.</summary>
    public static ShotList? NewListWith(Window? owner, Shot? shot)
    {
        var made = Ask(owner);
        if (made is null) return null;

        // The list is created before the shot is added. Cancelling the dialog returns before
        // anything is created, so no empty list is left behind.
        var list = Library.CreateList(made.Value.Name, made.Value.Color);
        if (shot != null) Library.SetInList(list, shot, true);
        return list;
    }

    /// <summary>
    /// The chips block for the Info panel: existing lists as a toggle each
    /// (checkmark and solid fill when the shot is in them — which is what
    /// distinguishes "in this list" from "could be added to it"), then "New…".
    /// </summary>
    public static Border Chips(Shot shot, Action changed)
    {
        var wrap = new WrapPanel();

        foreach (var list in Library.Lists)
        {
            // Membership is read once, when the chips are built. The chips don't update
            // themselves, which is why every click calls changed() so the caller can rebuild them.
            bool member = Library.InList(list, shot);
            var fill = Brush(list.Color);

            var chip = new Border
            {
                CornerRadius = new CornerRadius(13),
                BorderBrush = fill,
                BorderThickness = new Thickness(1.5),
                // Transparent rather than null: null lets the next style's value
                // show through, which is white against white in this window.
                Background = member ? fill : Brushes.Transparent,
                Padding = new Thickness(11, 4, 12, 5),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            chip.Child = new TextBlock
            {
                Text = (member ? "✓ " : "+ ") + list.Name,
                Foreground = member ? Brushes.White : fill,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
            };
            // A per-iteration copy for the closure, so each chip toggles its own list.
            var target = list;
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // Membership is re-read at click time rather than using the captured member flag,
                // so a stale chip still toggles from the library's current state.
                Library.SetInList(target, shot, !Library.InList(target, shot));
                changed();
            };
            wrap.Children.Add(chip);
        }

        var create = new Border
        {
            CornerRadius = new CornerRadius(13),
            BorderBrush = (Brush)Application.Current.FindResource("RfBorder"),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(11, 4, 12, 5),
            Margin = new Thickness(0, 0, 6, 6),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        create.Child = new TextBlock
        {
            Text = "+ " + Loc.T("lists.new"),
            Foreground = (Brush)Application.Current.FindResource("RfTextMuted"),
            FontSize = 12.5,
        };
        create.MouseLeftButtonUp += (_, _) =>
        {
            // The owner is found from the chip's window when it is clicked, since the block isn't
            // attached to a window while it is being built.
            var owner = Window.GetWindow(wrap);
            // changed() is only raised when a list was actually created; a cancelled dialog causes
            // no rebuild.
            if (NewListWith(owner, shot) != null) changed();
        };
        wrap.Children.Add(create);

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = Loc.T("lists.in"),
            Style = (Style)Application.Current.FindResource("SectionTitle"),
        });
        stack.Children.Add(wrap);

        return new Border { Style = (Style)Application.Current.FindResource("Card"), Child = stack };
    }

    /// <summary>
    /// A context menu for one row of a shot list: an "Add to" submenu with each
    /// list as a checkable item, then "New list…".
    /// </summary>
    public static ContextMenu Menu(Shot shot, Action changed)
    {
        var menu = new ContextMenu();

        var addTo = new MenuItem { Header = Loc.T("lists.addTo") };
        menu.Items.Add(addTo);

        // Rebuilt on open, not once: "+ New list…" lives in this submenu, and a
        // list created there has to be here the next time it opens.
        menu.Opened += (_, _) =>
        {
            // Clearing first keeps repeated opens from piling up duplicate entries.
            addTo.Items.Clear();

            foreach (var list in Library.Lists)
            {
                var item = new MenuItem
                {
                    Header = list.Name,
                    IsCheckable = true,
                    IsChecked = Library.InList(list, shot),
                    Icon = new System.Windows.Shapes.Ellipse
                    {
                        Width = 10, Height = 10,
                        Fill = Brush(list.Color),
                    },
                };
                var target = list;
                item.Click += (_, _) =>
                {
                    // IsCheckable has already flipped IsChecked by the time Click fires, so the
                    // new checked state is the membership to write.
                    Library.SetInList(target, shot, item.IsChecked);
                    changed();
                };
                addTo.Items.Add(item);
            }

            // The separator only appears when there are lists above it, so with no lists the
            // submenu holds "New list…" alone.
            if (addTo.Items.Count > 0) addTo.Items.Add(new Separator());

            var create = new MenuItem { Header = Loc.T("lists.newEllipsis") };
            create.Click += (_, _) =>
            {
                // The owner comes from the placement target, because the context menu lives in its
                // own popup window.
                var owner = Window.GetWindow(menu.PlacementTarget);
                if (NewListWith(owner, shot) != null) changed();
            };
            addTo.Items.Add(create);
        };

        return menu;
    }
}
