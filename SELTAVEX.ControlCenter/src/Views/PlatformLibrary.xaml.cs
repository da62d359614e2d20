/*
 * Builds a gallery of platforms from a JSON catalog read beside the executable at construction,
 * then reuses the same control as a detail view when a tile is clicked. Three modes hand off to
 * their own pages through the navigate callback. Other platforms get a heading with a detected
 * folder and one card per product, whose status line is filled in after an entitlement request.
 * The selected field records which view is showing: null means the gallery, so Back either leaves
 * for the dashboard or returns to the gallery.
 */
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using SELTAVEX.ControlCenter.Models;
using SELTAVEX.ControlCenter.Services;

namespace SELTAVEX.ControlCenter.Views;

public partial class PlatformLibrary : UserControl
{
    public sealed record Product(string Name, string Tier, string Entitlement, string Description, string Package, string Chart);
    public sealed record Platform(string Name, string Logo, string Mode, string Subtitle, Product[] Products, string DocumentsFolder);

    /// <summary>
    /// The catalog JSON and every image file name in it are resolved against this folder.
    /// </summary>
    private static readonly string CatalogRoot = Path.Combine(AppContext.BaseDirectory, "PlatformCatalog");
    private readonly IApiClient api;
    private readonly Action<string> navigate;
    private readonly Platform[] catalog;
    private Platform? selected;

    public PlatformLibrary(IApiClient api, Action<string> navigate)
    {
        InitializeComponent();
        this.api = api;
        this.navigate = navigate;
        var json = File.ReadAllText(Path.Combine(CatalogRoot, "platforms.json"));
        // A JSON null gives an empty catalog, so the gallery shows no tiles. A missing file or
        // malformed JSON throws from the constructor instead.
        catalog = JsonSerializer.Deserialize<Platform[]>(json) ?? [];
        Gallery();
    }

    private TextBlock Label(string value, string style) => new()
    {
        Text = value,
        Style = (Style)FindResource(style),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 4)
    };

    /// <summary>
    /// The file name is relative to CatalogRoot, and Path.Combine makes it an absolute path, which
    /// the Uri constructor requires.
    /// </summary>
    private static Image Artwork(string file, double height) => new()
    {
        Source = new BitmapImage(new Uri(Path.Combine(CatalogRoot, file))),
        Height = height,
        Stretch = System.Windows.Media.Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    private void Gallery()
    {
        selected = null;
        GalleryTitle.Visibility = Visibility.Visible;
        BackLabel.Text = "Dashboard";
        Details.Visibility = Visibility.Collapsed;
        Tiles.Visibility = Visibility.Visible;
        // Clearing first means each return from the details view rebuilds the tiles rather than
        // adding duplicates.
        Tiles.Children.Clear();
        foreach (var p in catalog)
        {
            var content = new StackPanel();
            var logo = Artwork(p.Logo, 36);
            logo.HorizontalAlignment = HorizontalAlignment.Center;
            var title = Label(p.Name, "SeltavexTextCardTitle");
            var subtitle = Label(p.Subtitle, "SeltavexTextMeta");
            title.TextAlignment = subtitle.TextAlignment = TextAlignment.Center;
            content.Children.Add(logo); content.Children.Add(title); content.Children.Add(subtitle);
            var tile = new Button
            {
                Style = (Style)FindResource("SeltavexButtonSecondary"),
                Content = content,
                Height = 120,
                Margin = new Thickness(5, 0, 5, 0),
                IsEnabled = p.Mode != "unavailable"
            };
            // The lambda captures this iteration's p, because a foreach variable is fresh on each
            // pass.
            tile.Click += (_, _) => SelectPlatform(p);
            AutomationProperties.SetName(tile, $"{p.Name}, {p.Subtitle}");
            Tiles.Children.Add(tile);
        }
    }

    private async void SelectPlatform(Platform p)
    {
        // These modes have dedicated pages, so no detail view or selection state is set for them.
        if (p.Mode is "tradingview" or "ninjatrader" or "atas") { navigate(p.Mode); return; }
        selected = p;
        BackLabel.Text = "All platforms";
        GalleryTitle.Visibility = Visibility.Collapsed;
        DetailHeading.PlatformName = p.Name;
        DetailHeading.Logo = new Uri(Path.Combine(CatalogRoot, p.Logo));
        Tiles.Visibility = Visibility.Collapsed;
        Details.Visibility = Visibility.Visible;
        Products.Children.Clear();
        string? folder = null;
        if (p.Mode == "mt5")
        {
            var detection = new Mt5Detector().Detect();
            // If the detector reports the path missing, folder stays null and the heading gets an
            // empty string.
            if (detection.PathExists) folder = detection.DataPath;
        }
        else if (!string.IsNullOrEmpty(p.DocumentsFolder))
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), p.DocumentsFolder);
            if (Directory.Exists(path)) folder = path;
        }
        DetailHeading.Folder = folder ?? "";
        foreach (var product in p.Products)
        {
            var content = new StackPanel();
            var card = new Border
            {
                Style = (Style)FindResource("SeltavexModernCard"),
                Child = content,
                Margin = new Thickness(0, 0, 0, 14)
            };
            Products.Children.Add(card);
            content.Children.Add(Label("INDICATOR", "SeltavexTextLabel"));
            content.Children.Add(Label(product.Name, "SeltavexTextCardTitle"));
            content.Children.Add(Label(product.Description, "SeltavexTextBody"));
            var status = Label("Checking membership…", "SeltavexTextMeta");
            content.Children.Add(status);
            content.Children.Add(Label(product.Package, "SeltavexTextBody"));
            // An empty Chart name means the card shows no preview image.
            if (product.Chart.Length > 0) content.Children.Add(Artwork(product.Chart, 185));
            try
            {
                // Each card is already added before this await, so it shows "Checking membership…"
                // until the request returns. Entitlements are requested once per product.
                var entitlements = await api.GetProductsAsync();
                // During the await the user may press Back, pick another platform, reopen this one
                // (which clears this card from Products) or unload the control. In that case break
                // skips the remaining products, so results for a view that is no longer shown are
                // not written.
                if (!IsLoaded || selected != p || card.Parent != Products) break;
                // For mt5, any entitlement whose type is an MT5 package sends the user to the mt5
                // page instead of finishing the cards.
                if (p.Mode == "mt5" && entitlements.Products.Any(item => ManifestValidator.IsMt5Package(item.Type)))
                {
                    navigate("mt5");
                    break;
                }
                // The ID match ignores case, so "Abc" matches "abc". If nothing matches, or
                // AccessAllowed is false or null, the status reads "Access not granted".
                var data = entitlements.Products.FirstOrDefault(x => x.Id.Equals(product.Entitlement, StringComparison.OrdinalIgnoreCase));
                status.Text = data?.AccessAllowed == true ? product.Tier + " · Included with your membership" : product.Tier + " · Access not granted";
            }
            catch (Exception) { status.Text = "Membership information unavailable."; }
        }
    }

    private void Back(object sender, RoutedEventArgs e)
    {
        // A null selection means the gallery is showing, so Back leaves the page. Otherwise it
        // returns to the gallery.
        if (selected is null) navigate("dashboard");
        else Gallery();
    }
}
