/*
 * Builds the licence screen in code and provides the gate that paid features call before running.
 * The LicensePage constructor assembles three cards: the current plan, with a removal button when
 * PRO is active; a key box whose Activate handler shows ArgumentException messages inline; and a
 * plans summary with a buy button. The constructor reads licence state once, and nothing in this
 * class rebuilds the cards afterwards. Pro.Require is awaited by callers before a paid operation
 * and returns false whenever its dialog was shown, whatever the user chose.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalviRa.Licensing;
using CalviRa.Services;

namespace CalviRa.Pages;

public sealed class LicensePage : Page
{
    private readonly TextBox _key;
    private readonly TextBlock _error;

    public LicensePage()
    {
        StackPanel root = new()
        {
            Spacing    = 16,
            Padding    = new Thickness(32, 24, 32, 32),
            MaxWidth   = 900,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        root.Children.Add(Ui.PageHeader("\uE8D7", Loc.T("License"),
            Loc.T("Activate PRO to resize partitions, clone and migrate disks, and restore lost partitions.")));

        StackPanel status = new() { Spacing = 6 };
        status.Children.Add(Ui.Header(Loc.F("Current plan: {0}", License.TierName)));
        // The details branch needs both IsPro and a non-null Info. If either fails, the
        // free-version text is shown instead, so PRO with a null Info still shows the free
        // summary.
        if (License.IsPro && License.Info is { } info)
        {
            status.Children.Add(Ui.T(Loc.F("Key: {0}", License.MaskedKey ?? ""), "BodyTextBlockStyle", wrap: true));
            // A null Expires means no end date. Otherwise the date is converted at midnight so the
            // {0:d} short-date format can apply.
            status.Children.Add(Ui.T(info.Expires is { } d
                ? Loc.F("Valid until {0:d}", d.ToDateTime(TimeOnly.MinValue))
                : Loc.T("No expiry"), "BodyTextBlockStyle", wrap: true));
            // The device limit appears only for the Technician tier. Other PRO tiers skip this
            // line.
            if (License.Current == CalviRa.Services.License.Tier.Technician)
                status.Children.Add(Ui.T(
                    Loc.F("Technician licence for up to {0} PCs.", info.MaxDevices),
                    "BodyTextBlockStyle", wrap: true));

            Button remove = new() { Content = Loc.T("Remove licence from this PC") };
            remove.Click += async (_, _) =>
            {
                // Cancelling the confirmation returns before Deactivate, so the licence stays in
                // place.
                if (!await Ui.Confirm(XamlRoot, Loc.T("Remove licence"),
                        Loc.T("PRO features will be locked on this PC until you activate again."),
                        Loc.T("Remove"))) return;
                License.Deactivate();
            };
            status.Children.Add(remove);
        }
        else
            status.Children.Add(Ui.T(Loc.T("Free version: view drives, create, format, label, change letters, delete partitions, clean up and maintenance tools."), "BodyTextBlockStyle", wrap: true));
        root.Children.Add(Ui.Card(status));

        StackPanel activate = new() { Spacing = 10 };
        activate.Children.Add(Ui.Header(Loc.T("Activate a licence key")));
        activate.Children.Add(Ui.T(Loc.T("Your key is emailed after purchase and saved in My Account on calvira.example. Keys start with DALNENIX-."), "BodyTextBlockStyle", wrap: true));
        _key = new TextBox { PlaceholderText = "DALNENIX-XXXXX-XXXXX-…", HorizontalAlignment = HorizontalAlignment.Stretch };
        activate.Children.Add(_key);
        // Starts collapsed and becomes visible only when Activate throws ArgumentException.
        _error = new TextBlock { Foreground = Ui.R("SystemFillColorCriticalBrush"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        activate.Children.Add(_error);
        StackPanel btns = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        Button act = new() { Content = Loc.T("Activate"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        act.Click += (_, _) =>
        {
            // The key is passed exactly as typed. Only ArgumentException is caught and its message
            // shown; any other exception from Activate leaves the handler.
            try { License.Activate(_key.Text); }
            catch (ArgumentException ex) { _error.Text = ex.Message; _error.Visibility = Visibility.Visible; }
        };
        btns.Children.Add(act);
        btns.Children.Add(new HyperlinkButton { Content = Loc.T("Find my key"), NavigateUri = new Uri("https://calvira.example/my-account/") });
        activate.Children.Add(btns);
        root.Children.Add(Ui.Card(activate));

        StackPanel plans = new() { Spacing = 10 };
        plans.Children.Add(Ui.Header(Loc.T("Plans")));
        plans.Children.Add(Ui.T(Loc.T("PRO: 1 PC, 1 year. Resize, clone and migrate, partition recovery."), "BodyTextBlockStyle", wrap: true));
        plans.Children.Add(Ui.T(Loc.T("Technician: up to 10 PCs, 1 year, for repair shops and IT staff."), "BodyTextBlockStyle", wrap: true));
        plans.Children.Add(Ui.T(Loc.T("Prices are shown on calvira.example in your currency."), "BodyTextBlockStyle", wrap: true));
        plans.Children.Add(BuyButton());
        root.Children.Add(Ui.Card(plans));

        // The ScrollViewer lets the cards scroll when the window is shorter than the stacked
        // content.
        Content = new ScrollViewer { Content = root };
    }

    /// <summary>
    /// Opens the pricing page in the default browser.
    /// </summary>
    public static Button BuyButton()
    {
        // Colours are set directly from hex values rather than theme resources, so they do not
        // change with the theme.
        Button b = new()
        {
            Content    = Loc.T("Buy Now"),
            Background = Ui.Hex("#F59E0B"),
            Foreground = Ui.Hex("#111827"),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Padding    = new Thickness(18, 6, 18, 6),
            CornerRadius = new CornerRadius(16),
        };
        // The launch result is awaited but its success flag is not checked.
        b.Click += async (_, _) => await Windows.System.Launcher.LaunchUriAsync(
            new Uri("https://calvira.example/partition-manager/#pricing"));
        return b;
    }
}

/// <summary>
/// Static gate for paid features, callable from any page that can supply a XamlRoot for the dialog.
/// </summary>
public static class Pro
{
    /// <summary>
    /// Returns true when PRO is active; otherwise offers to buy or to enter a key and returns false.
    /// </summary>
    public static async Task<bool> Require(XamlRoot? root, string feature)
    {
        // PRO users pass straight through without any dialog.
        if (License.IsPro) return true;
        ContentDialog d = new()
        {
            XamlRoot = root,
            Title    = Loc.F("{0} is a PRO feature", feature),
            Content  = Loc.T("Upgrade to CalviRa Partition Manager PRO to resize partitions, clone and migrate disks, and restore lost partitions. Already bought? Enter your key on the License page."),
            PrimaryButtonText   = Loc.T("Buy Now"),
            SecondaryButtonText = Loc.T("Enter key"),
            CloseButtonText     = Loc.T("Not now"),
            DefaultButton       = ContentDialogButton.Primary,
        };
        // Primary opens pricing in the browser, Secondary asks the main window to show the licence
        // page if a window exists, and Close does nothing. Every path then returns false, so the
        // caller stops and the user must retry the feature after activating.
        ContentDialogResult r = await d.ShowAsync();
        if (r == ContentDialogResult.Primary)
            await Windows.System.Launcher.LaunchUriAsync(new Uri("https://calvira.example/partition-manager/#pricing"));
        else if (r == ContentDialogResult.Secondary)
            App.MainWindow?.ShowLicense();
        return false;
    }
}
