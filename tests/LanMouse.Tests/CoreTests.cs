using LanMouse.Core;
using Xunit;

namespace LanMouse.Tests;

/// <summary>
/// Each test gets its own instance and so its own temp folder, and Dispose removes it afterwards.
/// </summary>
public sealed class CoreTests : IDisposable
{
    private static readonly Guid LocalId = Guid.NewGuid(), RemoteId = Guid.NewGuid();
    private readonly string directory = Path.Combine(Path.GetTempPath(), "lanmouse-core-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>
    /// Each screen's Id is used as its name as well, at 96 DPI, and only the first screen is
    /// primary.
    /// </summary>
    internal static DisplayTopology Topology(Guid id, params (string Id, int X, int Y, int W, int H)[] screens) =>
        DisplayTopology.Create(id, screens.Select((s, i) => new DisplayInfo(s.Id, s.Id, new PixelRect(s.X, s.Y, s.W, s.H), 96, 96, i == 0)));

    private static readonly DisplayTopology Local = Topology(LocalId, ("L1", 0, 0, 1920, 1080));
    private static readonly DisplayTopology Remote = Topology(RemoteId, ("R1", 0, 0, 1280, 1024));

    /// <summary>
    /// Built from the current topology versions, so Validate judges only the positions and does not
    /// report a stale layout.
    /// </summary>
    private static ScreenLayout Place(int remoteX, int remoteY, int localX = 0, int localY = 0) => new(1,
    [
        new ScreenPlacement(LocalId, "L1", Local.Version, localX, localY),
        new ScreenPlacement(RemoteId, "R1", Remote.Version, remoteX, remoteY)
    ]);

    [Fact]
    public void SharedCursorCrossesToRemoteAndComesBack()
    {
        var layout = ScreenLayout.Default(Local, Remote);
        Assert.Equal(1920, layout.Screens.Single(s => s.DeviceId == RemoteId).X);
        var router = new CursorRouter(layout, Local, Remote);
        // A point inside the local screen that moves 10 to the right stays on it, so nothing is
        // routed.
        Assert.Null(router.TryLeaveLocal(1000, 500, 10, 0));
        var entered = router.TryLeaveLocal(1925, 500, 10, 0);
        Assert.Equal(new RoutedCursor(RemoteId, "R1", 8, 500), entered);
        // Remote moves add the deltas: 8 + 100 = 108 and 500 + 20 = 520.
        Assert.Equal(new RoutedCursor(RemoteId, "R1", 108, 520), router.MoveRemote(100, 20));
        var back = router.MoveRemote(-200, 0);
        Assert.Equal(LocalId, back.DeviceId);
        Assert.Equal(1920 - 1 - 8, back.X);
        // Against the remote's right wall, which has no neighbour, the move keeps its vertical part.
        router.TryLeaveLocal(1925, 500, 10, 0);
        // 8 + 2544 runs far past the right edge and is clamped to 1279, the last column of the
        // 1280-wide screen, while Y goes 500 + 40 = 540.
        Assert.Equal(new RoutedCursor(RemoteId, "R1", 1279, 540), router.MoveRemote(2544, 40));
    }

    /// <summary>
    /// Screens must touch exactly: 1919 overlaps the 1920-wide local screen by one column, and 1921
    /// leaves a one-pixel gap. At Y 1076 the screens share 1080 - 1076 = 4 pixels of edge and at
    /// 1077 only 3, so 3 is refused as a gap. The last case shifts both screens by 100 and must
    /// still pass.
    /// </summary>
    [Theory]
    [InlineData(1920, 0, 0, 0, null)]
    [InlineData(1919, 0, 0, 0, "重叠")]
    [InlineData(1921, 0, 0, 0, "空隙")]
    [InlineData(1920, 1076, 0, 0, null)]
    [InlineData(1920, 1077, 0, 0, "空隙")]
    [InlineData(2020, 0, 100, 0, null)]
    public void LayoutRulesAcceptTouchingAndRefuseOverlapOrGap(int remoteX, int remoteY, int localX, int localY, string? error)
    {
        var exception = Record.Exception(() => Place(remoteX, remoteY, localX, localY).Validate(Local, Remote));
        if (error is null) Assert.Null(exception);
        else Assert.Contains(error, Assert.IsType<InvalidDataException>(exception).Message);
    }

    [Fact]
    public void LayoutRefusesRearrangedLocalGroupAndStaleVersion()
    {
        var local = Topology(LocalId, ("L1", 0, 0, 1920, 1080), ("L2", 1920, 0, 1920, 1080));
        var layout = ScreenLayout.Default(local, Remote);
        layout.Validate(local, Remote);
        // The layout is a record, so `with` builds a changed copy and layout itself still
        // validates.
        var swapped = layout with { Screens = layout.Screens.Select(s => s.ScreenId == "L2" ? s with { X = -1920 } : s).ToArray() };
        Assert.Contains("Windows", Assert.Throws<InvalidDataException>(() => swapped.Validate(local, Remote)).Message);
        var stale = layout with { Screens = layout.Screens.Select(s => s.DeviceId == RemoteId ? s with { TopologyVersion = "old" } : s).ToArray() };
        Assert.Contains("显示器已变化", Assert.Throws<InvalidDataException>(() => stale.Validate(local, Remote)).Message);
    }

    [Fact]
    public void TopologyValidateChecksOwnerSizesAndVersion()
    {
        // A valid topology returns the same instance.
        Assert.Same(Local, Local.Validate(LocalId));
        Assert.Throws<InvalidDataException>(() => Local.Validate(RemoteId));
        // A screen of zero width is refused.
        Assert.Throws<InvalidDataException>(() => Topology(LocalId, ("A", 0, 0, 0, 10)).Validate(LocalId));
        // A Version taken from another topology does not match this one's content.
        Assert.Throws<InvalidDataException>(() => (Local with { Version = Remote.Version }).Validate(LocalId));
        // Two screens with the same id are refused.
        Assert.Throws<InvalidDataException>(() => Topology(LocalId, ("A", 0, 0, 10, 10), ("A", 10, 0, 10, 10)).Validate(LocalId));
    }

    [Fact]
    public void InputTrackerRejectsBadBatchesAndReleasesOnlyOwnedPresses()
    {
        var injected = new List<SharedInput>();
        // With this predicate, the ButtonDown with Code 2 is neither injected nor counted as an
        // owned press.
        var tracker = new InputStateTracker(injected.Add, () => Remote, item => item.Code == 2);
        var session = Guid.NewGuid();
        tracker.Begin(session);
        // The bad key code in the second event must keep the first one from being injected.
        Assert.Throws<InvalidDataException>(() => tracker.Apply(session, Remote.Version,
            [new(InputKind.ButtonDown, Code: 1), new(InputKind.KeyDown, Code: 0)]));
        Assert.Empty(injected);
        // X 5000 lies outside R1, which is 1280 wide.
        Assert.Throws<InvalidDataException>(() => tracker.Apply(session, Remote.Version, [new(InputKind.ScreenEnter, 5000, 5, ScreenId: "R1")]));
        // Batches for an unknown session or an old topology version are refused.
        Assert.Throws<InvalidDataException>(() => tracker.Apply(Guid.NewGuid(), Remote.Version, [new(InputKind.Move, 1, 1)]));
        Assert.Throws<InvalidDataException>(() => tracker.Apply(session, Local.Version, [new(InputKind.Move, 1, 1)]));

        tracker.Apply(session, Remote.Version,
        [
            new(InputKind.ScreenEnter, 8, 500, ScreenId: "R1"), new(InputKind.ButtonDown, Code: 1),
            new(InputKind.ButtonDown, Code: 2), new(InputKind.KeyDown, Code: 65, ScanCode: 30), new(InputKind.KeyUp, Code: 66)
        ]);
        // KeyUp 66 has no matching owned press, so it is dropped.
        Assert.Equal([InputKind.ScreenEnter, InputKind.ButtonDown, InputKind.KeyDown], injected.Select(i => i.Kind));
        Assert.Equal(2, tracker.OwnedPresses);
        injected.Clear();
        // Ending a session that is not the current one releases nothing.
        tracker.End(Guid.NewGuid());
        Assert.Empty(injected);
        tracker.End(session);
        // Sorted by kind because only the set of releases is checked, not their order. The scan
        // code of the press is carried into its release.
        Assert.Equal([new SharedInput(InputKind.ButtonUp, Code: 1), new SharedInput(InputKind.KeyUp, Code: 65, ScanCode: 30)], injected.OrderBy(i => i.Kind));
        Assert.Equal(0, tracker.OwnedPresses);
    }

    [Fact]
    public void SettingsStoreFallsBackToBackupAndRefusesWhenBothAreCorrupt()
    {
        var store = new SettingsStore(directory);
        // A missing file gives null settings, not an exception.
        Assert.Null(store.Load().Settings);
        var first = new DeviceSettings { DisplayName = " 张三1 ", Role = ComputerRole.Main };
        store.Save(first);
        // The second save turns the first into the backup, which is why recovery below finds
        // SharingPaused false.
        store.Save(first with { SharingPaused = true });
        var loaded = store.Load();
        // The display name is stored trimmed.
        Assert.Equal(("张三1", true, false), (loaded.Settings!.DisplayName, loaded.Settings.SharingPaused, loaded.RecoveredFromBackup));

        File.WriteAllText(store.FilePath, "{ broken");
        var recovered = store.Load();
        Assert.True(recovered.RecoveredFromBackup);
        Assert.Equal(first.DeviceId, recovered.Settings!.DeviceId);
        Assert.False(recovered.Settings.SharingPaused);

        // Valid JSON that lacks the required fields counts as corrupt too.
        File.WriteAllText(store.BackupPath, "{\"SchemaVersion\":1}");
        Assert.Contains("备份均损坏", Assert.Throws<InvalidDataException>(() => store.Load()).Message);
        Assert.Throws<ArgumentException>(() => store.Save(first with { DisplayName = "  " }));
    }

    [Fact]
    public void LayoutStoreRecoversWhenRemoteDisplayChanges()
    {
        var store = new LayoutStore(directory);
        // The remote sits to the left of the local screen, at minus its own 1280 width.
        var left = Place(-1280, 0);
        store.Save(left, Local, Remote);
        Assert.Equal(left.Screens, store.LoadCompatible(Local, Remote, out var adjusted)!.Screens);
        Assert.False(adjusted);

        var resized = Topology(RemoteId, ("R1", 0, 0, 1600, 900));
        var recovered = store.LoadCompatible(Local, resized, out var changed)!;
        Assert.True(changed);
        recovered.Validate(Local, resized);
        // The remote computer stays on the left, where the person had put it.
        Assert.Equal(-1600, recovered.Screens.Single(s => s.DeviceId == RemoteId).X);
        Assert.Equal(LayoutRecovery.RearrangeNotice, store.AdjustmentNotice());
        // The notice stays until a save clears it explicitly.
        store.Save(recovered, Local, resized, clearNotice: true);
        Assert.Null(store.AdjustmentNotice());
    }
}
