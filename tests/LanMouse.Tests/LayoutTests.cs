using System.Windows.Forms;
using LanMouse.App;
using LanMouse.Core;
using Xunit;

namespace LanMouse.Tests;

public sealed class LayoutTests
{
    private static DisplayTopology Single(int width, int height) => DisplayTopology.Create(Guid.NewGuid(),
        [new DisplayInfo(@"\\.\DISPLAY1", "DISPLAY1", new PixelRect(0, 0, width, height), 96, 96, true)]);

    // The secondary's screen starts right of the main (default row) and is dragged by the mouse
    // path of the page: a drop a few pixels off the main's left edge snaps to it and is stored as
    // the tray stores it; a drop far to the left leaves a gap that the store refuses.
    [Theory]
    [InlineData(-1275, 3, -1280, 0)]
    [InlineData(-1700, 0, null, null)]
    public void DraggedLayoutIsSavedThroughTheStore(int dropX, int dropY, int? storedX, int? storedY)
    {
        var local = Single(1920, 1080);
        var remote = Single(1280, 1024);
        var directory = Path.Combine(Path.GetTempPath(), "layout-" + Guid.NewGuid().ToString("N"));
        using var form = new LayoutForm(local, remote, null);
        ScreenLayout? saved = null;
        form.Saved += layout => saved = layout;
        form.Show();
        var canvas = (LayoutForm.ScreenCanvas)form.Controls.Find("ScreenCanvas", true).Single();
        var tile = canvas.Tiles.Single(t => t.Remote);
        Assert.Equal((1920, 0), (tile.X, tile.Y));
        canvas.Press(canvas.ToView(tile.X + 200, tile.Y + 200));
        canvas.Drag(canvas.ToView(dropX + 200, dropY + 200));
        canvas.Release();
        ((Button)form.Controls.Find("SaveLayout", true).Single()).PerformClick();

        var store = new LayoutStore(directory);
        try
        {
            if (storedX is null)
            {
                var error = Assert.Throws<InvalidDataException>(() => store.Save(saved!, local, remote));
                Assert.Contains("空隙", error.Message);
                Assert.Null(store.Load());
                return;
            }
            store.Save(saved!, local, remote);
            var stored = store.Load()!;
            Assert.Equal(new[] { (local.DeviceId, 0, 0), (remote.DeviceId, storedX.Value, storedY!.Value) },
                stored.Screens.Select(p => (p.DeviceId, p.X, p.Y)));
            Assert.NotNull(store.LoadCompatible(local, remote, out var recovered));
            Assert.False(recovered);
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void CatalogGivesAValidTopologyOfTheScreensReported()
    {
        var id = Guid.NewGuid();
        using var catalog = new DisplayCatalog(id);
        var topology = catalog.Get().Validate(id);
        Assert.Equal(
            Screen.AllScreens.OrderBy(s => s.DeviceName, StringComparer.Ordinal).Select(s => (s.DeviceName, s.Bounds.X, s.Bounds.Y, s.Bounds.Width, s.Bounds.Height, s.Primary)),
            topology.Displays.Select(d => (d.Id, d.Bounds.X, d.Bounds.Y, d.Bounds.Width, d.Bounds.Height, d.Primary)));
        // Re-reading unchanged screens keeps the same topology and raises no change.
        var changes = 0;
        catalog.Changed += () => changes++;
        catalog.RefreshNow();
        Assert.Same(topology, catalog.Get());
        Assert.Equal(0, changes);
    }
}
