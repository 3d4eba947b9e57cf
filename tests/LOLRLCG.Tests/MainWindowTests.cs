/*
 * Headless UI tests that open MainWindow with a MainWindowViewModel and check its layout,
 * bindings, asynchronous loading and lane picking. Controls are found by searching the visual tree
 * for label text, button content or image width. Asynchronous results are awaited by polling on
 * the UI thread. Clicks are sent as real pointer input at a button's centre.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LOLRLCG.ViewModels;
using LOLRLCG.Views;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LOLRLCG.Tests;

// The window as App opens it: MainWindow with a MainWindowViewModel, against the Data Dragon stand-in
public class MainWindowTests
{
    /// <summary>
    /// Champion assertions accept only these names, and lane assertions only these five lanes.
    /// </summary>
    private static readonly string[] StandInChampions = { "Ahri", "Garen", "Lux", "Thresh" };
    private static readonly string[] AllLanes = { "Top", "Mid", "Jgl", "Bot", "Sup" };

    /// <summary>
    /// Showing the window builds its visual tree, which every lookup below searches.
    /// </summary>
    private static MainWindow Open(MainWindowViewModel viewModel)
    {
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return window;
    }

    // Waits (on the UI thread) until the condition holds, for ten seconds at most
    private static async Task Until(Func<bool> condition)
    {
        // 200 checks with 50 ms between them give the ten-second limit; the await lets queued
        // UI-thread work run, and the final assert makes a timeout fail instead of passing
        // silently.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    // The text shown under (or beside) a label such as "Lane: "
    private static string? ValueOf(Window window, string label)
    {
        // Single throws unless exactly one TextBlock has this text, so each label must be unique
        // in the window.
        var labelBlock = window.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == label);
        var panel = (Panel)labelBlock.Parent!;
        // The value must be the label's next sibling in the same panel, or the cast or index
        // fails.
        return ((TextBlock)panel.Children[panel.Children.IndexOf(labelBlock) + 1]).Text;
    }

    private static Button RandomButton(Window window) =>
        window.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Get Random Champion");

    private static void Press(Window window, Button button)
    {
        // Maps the button's centre into window coordinates so the press is hit-tested like a real
        // click; the ! throws if the button is not in the window's tree.
        var centre = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);
    }

    [AvaloniaFact]
    public void Window_opens_with_banner_and_sliders_bound_to_lane_weights()
    {
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);

        Assert.Equal("LOLRLCG", window.Title);
        Assert.Equal(new Size(640, 360), new Size(window.Width, window.Height));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(),
            t => t.Text == "League of Legends Random Lane and Champion Generator");

        var sliders = window.GetVisualDescendants().OfType<Slider>().ToList();
        Assert.Equal(5, sliders.Count);
        Assert.All(sliders, s => Assert.Equal(100, s.Value));

        // Index 2 is Jgl only while the sliders appear in the same order as AllLanes.
        var jgl = sliders[2];
        jgl.Value = 40;
        // The slider's numeric text sits in row 2, column 2 of the same grid, so one change checks
        // both the view model binding and the displayed text.
        var valueText = ((Grid)jgl.Parent!).Children.OfType<TextBlock>()
            .Single(t => Grid.GetRow(t) == 2 && Grid.GetColumn(t) == 2);
        Assert.Equal(40, viewModel.JglPercentage);
        Assert.Equal("40", valueText.Text);
    }

    [AvaloniaFact]
    public async Task Start_shows_newest_version_and_a_champion_with_portrait_and_lane()
    {
        var window = Open(new MainWindowViewModel());

        await Until(() => ValueOf(window, "League Client Version: ") == "15.24.1");
        // The portrait is the only Image 150 wide; its decoded bitmap is 120×120 pixels.
        var portrait = window.GetVisualDescendants().OfType<Image>().Single(i => i.Width == 150);
        await Until(() => portrait.Source is Bitmap);
        Assert.Contains(ValueOf(window, "Champion: "), StandInChampions);
        Assert.Contains(ValueOf(window, "Lane: "), AllLanes);
        Assert.Equal(new PixelSize(120, 120), ((Bitmap)portrait.Source!).PixelSize);
    }

    [AvaloniaFact]
    public async Task Button_is_disabled_while_a_pick_loads_then_picks_through_the_lane_weights()
    {
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);
        var button = RandomButton(window);

        // Disabled right after opening, while the initial load runs.
        Assert.False(button.IsEnabled);
        await Until(() => button.IsEnabled);

        // A press picks a new champion, loads its portrait and sets a lane
        viewModel.SelectedChampion = null;
        viewModel.Lane = null;
        Press(window, button);
        // Checked with no wait, so the press sets champion and lane at once; only the portrait
        // loads later.
        Assert.Contains(viewModel.SelectedChampion?.Name, StandInChampions);
        Assert.Contains(viewModel.Lane, AllLanes);
        await Until(() => viewModel.SelectedChampion!.ImageBitmap != null);

        // A lane at 0 is never picked while another is above 0
        viewModel.TopPercentage = viewModel.MidPercentage = viewModel.BotPercentage = viewModel.SupPercentage = 0;
        for (var i = 0; i < 10; i++)
        {
            Press(window, button);
            Assert.Equal("Jgl", viewModel.Lane);
        }

        // All at 0 picks any of the five
        viewModel.JglPercentage = 0;
        viewModel.Lane = null;
        Press(window, button);
        Assert.Contains(viewModel.Lane, AllLanes);
    }

    [AvaloniaFact]
    public async Task Unreachable_data_dragon_shows_unavailable_and_the_button_is_enabled_again()
    {
        var standIn = Environment.GetEnvironmentVariable("DDRAGON_URL");
        // The view model reads DDRAGON_URL when constructed, so it is changed only around
        // construction and then restored; nothing listens on the free port, so each request fails.
        Environment.SetEnvironmentVariable("DDRAGON_URL", $"http://127.0.0.1:{TestApp.FreePort()}");
        var viewModel = new MainWindowViewModel();
        Environment.SetEnvironmentVariable("DDRAGON_URL", standIn);
        var window = Open(viewModel);
        var button = RandomButton(window);

        await Until(() => button.IsEnabled);
        Assert.Equal("Unavailable", ValueOf(window, "League Client Version: "));
        Assert.Null(viewModel.SelectedChampion);
        Assert.Null(ValueOf(window, "Champion: "));
    }
}
