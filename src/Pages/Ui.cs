using CalviRa.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CalviRa.Pages;

/// <summary>
/// The pieces every page is built from: text, cards, tiles, notes, action buttons and the dialogs
/// that confirm and run work.
/// </summary>
public static class Ui
{
    /// <summary>Execute and RunSteps nest (pages run steps inside Execute), so this counts.</summary>
    static int _busy;

    /// <summary>True while an Execute or a RunSteps is under way; clicks and refreshes are ignored then.</summary>
    public static bool IsBusy => _busy > 0;

    public static string Size(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unit = 0;
        while (bytes >= 1024 && unit < units.Length - 1)
        {
            bytes /= 1024;
            unit++;
        }
        return bytes.ToString(unit == 0 ? "0" : "0.#") + " " + units[unit];
    }

    /// <summary>Looks like DrivesPage.xaml's DetailsHost.</summary>
    public static Border Card(UIElement content) => new()
    {
        Child = content,
        Padding = new Thickness(20),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        Background = R("CardBackgroundFillColorDefaultBrush"),
        BorderBrush = R("CardStrokeColorDefaultBrush"),
    };

    public static TextBlock T(string text, string style = "BodyTextBlockStyle", bool wrap = false, bool subtle = false, bool muted = false)
    {
        var block = new TextBlock
        {
            Text = text,
            Style = (Style)Application.Current.Resources[style],
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        if (subtle || muted) block.Foreground = R("TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>A square of the given size holding a Segoe Fluent glyph.</summary>
    public static Border Tile(string glyph, double size) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size / 4),
        Background = R("SubtleFillColorSecondaryBrush"),
        Child = new FontIcon
        {
            Glyph = glyph,
            FontSize = size / 2,
            Foreground = R("BrandTealBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>A tinted box with a glyph and wrapped text, in the warning colours when warn is set.</summary>
    public static UIElement Note(string glyph, string text, bool warn)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new FontIcon
        {
            Glyph = glyph,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = R(warn ? "SystemFillColorCautionBrush" : "SystemFillColorAttentionBrush"),
        });
        var body = T(text, wrap: true);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);
        return new Border
        {
            Child = grid,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8),
            Background = R(warn ? "SystemFillColorCautionBackgroundBrush" : "SystemFillColorAttentionBackgroundBrush"),
        };
    }

    /// <summary>#RRGGBB or #AARRGGBB.</summary>
    public static SolidColorBrush Hex(string color)
    {
        var digits = color.TrimStart('#');
        var value = Convert.ToUInt32(digits, 16);
        if (digits.Length == 6) value |= 0xFF000000;
        return new SolidColorBrush(ColorHelper.FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value));
    }

    /// <summary>A brush from the app resources, theme brushes included.</summary>
    public static Brush R(string key) => (Brush)Application.Current.Resources[key];

    public static TextBlock Header(string text)
    {
        var header = T(text, "SubtitleTextBlockStyle", wrap: true);
        header.Margin = new Thickness(0, 8, 0, 0);
        return header;
    }

    /// <summary>
    /// A full-width button with glyph and text. Its click runs through Execute, so a failure is shown,
    /// and is ignored while another operation is busy.
    /// </summary>
    public static UIElement Action(string glyph, string text, Func<Task> run, bool enabled = true, bool danger = false, string? title = null)
    {
        var icon = new FontIcon { Glyph = glyph, FontSize = 16 };
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        if (danger) icon.Foreground = label.Foreground = R("DangerBrush");
        var button = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { icon, label } },
            IsEnabled = enabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 8, 12, 8),
        };
        button.Click += async (_, _) =>
        {
            if (IsBusy) return;
            await Execute(button.XamlRoot, run);
        };
        // A disabled button takes no pointer input, so the reason is shown by the box around it.
        var host = new Border { Child = button, Background = Hex("#00000000") };
        if (!enabled && title is not null) ToolTipService.SetToolTip(host, title);
        return host;
    }

    /// <summary>True only when the user chose primary.</summary>
    public static async Task<bool> Confirm(XamlRoot? root, string title, string message, string primary) =>
        await Dialog(root, title, T(message, wrap: true), primary).ShowAsync() == ContentDialogResult.Primary;

    /// <summary>Shows a form; true only when the user chose primary.</summary>
    public static async Task<bool> Ask(XamlRoot? root, string title, UIElement content, string primary) =>
        await Dialog(root, title, content, primary).ShowAsync() == ContentDialogResult.Primary;

    /// <summary>Selectable, wrapped text with one close button.</summary>
    public static async Task Message(XamlRoot? root, string title, string message) =>
        await Dialog(root, title, new ScrollViewer { Content = Output(message), MaxHeight = 420 }, null).ShowAsync();

    /// <summary>
    /// Runs the steps in order in one dialog, each line showing that it runs and then ✓ or ✗ with
    /// its output. The first failure stops the rest. The dialog cannot be closed before the run
    /// ends, and this returns once it is closed.
    /// </summary>
    public static async Task RunSteps(XamlRoot? root, string title, List<(string Text, Func<Task<(bool ok, string output)>> Run)> steps)
    {
        _busy++;
        try
        {
            var lines = new StackPanel { Spacing = 12, MinWidth = 440 };
            var progress = new ProgressBar { IsIndeterminate = true };
            var dialog = Dialog(root, title, new StackPanel
            {
                Spacing = 12,
                Children = { progress, new ScrollViewer { Content = lines, MaxHeight = 440 } },
            }, null);
            var running = true;
            dialog.Closing += (_, e) => { if (running) e.Cancel = true; };
            var shown = dialog.ShowAsync();
            foreach (var (text, run) in steps)
            {
                var line = T("… " + text, "BodyStrongTextBlockStyle", wrap: true);
                var output = Output("");
                lines.Children.Add(new StackPanel { Spacing = 4, Children = { line, output } });
                bool ok;
                string result;
                try { (ok, result) = await run(); }
                catch (Exception ex) { (ok, result) = (false, ex.Message); }
                line.Text = (ok ? "✓ " : "✗ ") + text;
                output.Text = result;
                if (!ok) break;
            }
            running = false;
            progress.Visibility = Visibility.Collapsed;
            await shown;
        }
        finally { _busy--; }
    }

    /// <summary>Runs work; an exception becomes an "Operation failed" message.</summary>
    public static async Task Execute(XamlRoot? root, Func<Task> work)
    {
        _busy++;
        try { await work(); }
        catch (Exception ex) { await Message(root, Loc.T("Operation failed"), ex.Message); }
        finally { _busy--; }
    }

    /// <summary>The tile, the page title and its wrapped subtitle.</summary>
    public static UIElement PageHeader(string glyph, string title, string subtitle)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(Tile(glyph, 52));
        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(T(title, "TitleTextBlockStyle", wrap: true));
        text.Children.Add(T(subtitle, "BodyTextBlockStyle", wrap: true, subtle: true));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>Output can carry keys, figures or tool text the user may want to copy.</summary>
    static TextBlock Output(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    /// <summary>With no primary text the dialog has only its close button.</summary>
    static ContentDialog Dialog(XamlRoot? root, string title, object content, string? primary) => new()
    {
        XamlRoot = root,
        Style = (Style)Application.Current.Resources["DefaultContentDialogStyle"],
        FlowDirection = Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
        Title = title,
        Content = content,
        PrimaryButtonText = primary ?? "",
        CloseButtonText = primary is null ? Loc.T("Close") : Loc.T("Cancel"),
        DefaultButton = primary is null ? ContentDialogButton.Close : ContentDialogButton.Primary,
    };
}
