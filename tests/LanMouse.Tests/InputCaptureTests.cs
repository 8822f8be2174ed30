using System.Collections.Concurrent;
using LanMouse.App;
using LanMouse.Core;
using LanMouse.Network;
using Xunit;

namespace LanMouse.Tests;

/// <summary>
/// The main's capture engine over a real CursorRouter and two loopback nodes, the secondary
/// applying batches through its InputStateTracker. The main's mouse and keyboard are the input
/// stand-in (stubs/native/input.c): lines appended to its feed file reach the engine's hooks.
/// </summary>
public sealed class InputCaptureTests(InputCaptureTests.Pair pair) : IClassFixture<InputCaptureTests.Pair>, IAsyncLifetime
{
    // The stand-in opens the feed once per process: at load, or at the first hook when the
    // variable is set later.
    private static readonly string Feed = Path.Combine(Path.GetTempPath(), "lanmouse-feed-" + Guid.NewGuid().ToString("N"));
    private readonly ConcurrentQueue<string> status = new();
    private InputCaptureEngine engine = null!;
    private ConcurrentQueue<SharedInput> injected => pair.Injected;

    static InputCaptureTests()
    {
        File.WriteAllText(Feed, "");
        Environment.SetEnvironmentVariable("LANMOUSE_INPUT_FEED", Feed);
    }

    /// <summary>The two connected nodes, made once: each makes its credential on first use.</summary>
    public sealed class Pair : IAsyncLifetime
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "lanmouse-input-" + Guid.NewGuid().ToString("N"));
        public readonly ConcurrentQueue<SharedInput> Injected = new();
        public readonly DisplayTopology Local = Screen(Guid.NewGuid(), "L", 1280, 1024);
        public readonly DisplayTopology Remote = Screen(Guid.NewGuid(), "R", 1920, 1080);
        public LanNode Main = null!, Secondary = null!;

        public async Task InitializeAsync()
        {
            Secondary = new(new() { DeviceId = Remote.DeviceId, DisplayName = "副电脑", Role = ComputerRole.Secondary },
                Path.Combine(root, "secondary"), Loopback.Options(0) with
                {
                    TopologyProvider = _ => Remote,
                    InputReceiver = new InputStateTracker(Injected.Enqueue, () => Remote, _ => false),
                });
            await Secondary.StartAsync();
            Main = new(new() { DeviceId = Local.DeviceId, DisplayName = "主电脑", Role = ComputerRole.Main },
                Path.Combine(root, "main"), new() { Interfaces = () => [], AllowLoopback = true, ControlPort = 0 });
            Assert.True(await Main.ConnectAddressAsync("127.0.0.1:" + Secondary.ListeningPort));
            await Loopback.Until(() => Main.RemoteTopology is not null);
        }

        public async Task DisposeAsync()
        {
            await Main.DisposeAsync();
            await Secondary.DisposeAsync();
            Directory.Delete(root, true);
        }
    }

    private static DisplayTopology Screen(Guid device, string id, int width, int height) =>
        DisplayTopology.Create(device, [new DisplayInfo(id, id, new PixelRect(0, 0, width, height), 96, 96, true)]);

    public async Task InitializeAsync()
    {
        while (injected.TryDequeue(out _)) { }
        // The cursor starts in the middle of the main's left half for every test.
        NativeInput.SetCursorPos(640, 500);
        engine = new(pair.Main, pair.Local, ScreenLayout.Default(pair.Local, pair.Remote), pair.Remote, 27u);
        engine.Status += status.Enqueue;
        await engine.Ready;
    }

    public async Task DisposeAsync()
    {
        engine.Dispose();
        await engine.Stopped;
    }

    private static void Input(params string[] lines) => File.AppendAllLines(Feed, lines);

    private string[] Received() => injected.Select(e => $"{e.Kind} {e.X} {e.Y} {e.Code} {e.ScreenId}").ToArray();

    // Right edge → the secondary's left edge at the same height, 8 pixels in; moves, a click and
    // the key A follow; a move left past its edge brings the cursor back onto the main, 8 pixels
    // in from its right edge, and the status back to ready.
    [Fact]
    public async Task CrossingDrivesTheSecondaryAndTheWayBackReturnsTheCursor()
    {
        Input("move 2000 0");
        await Loopback.Until(() => engine.ControllingRemote);
        Assert.StartsWith("正在控制副电脑", status.Last());
        Input("move 30 5", "down 1", "up 1", "keydown 0x41 0x1e", "keyup 0x41 0x1e", "move -3000 0");
        await Loopback.Until(() => !engine.ControllingRemote);
        await Loopback.Until(() => injected.Count == 6);
        Assert.Equal(new[]
        {
            "ScreenEnter 8 500 0 R", "Move 38 505 0 R", "ButtonDown 0 0 1 ", "ButtonUp 0 0 1 ",
            "KeyDown 0 0 65 ", "KeyUp 0 0 65 ",
        }, Received());
        Assert.Equal(0x1e, injected.ElementAt(4).ScanCode);
        NativeInput.GetCursorPos(out var cursor);
        Assert.Equal((1271, 505), (cursor.X, cursor.Y));
        Assert.Equal("键鼠共享已就绪 · Ctrl+Alt+Esc返回本机", status.Last());
    }

    // Ctrl+Alt+Esc on the secondary: control returns, the Ctrl and Alt the secondary got are
    // released there, Esc never reaches it, and the keys' releases stay on the main's side.
    [Fact]
    public async Task HotkeyReturnsControlAndReleasesTheSecondary()
    {
        Input("move 2000 0", "keydown 0xA2", "keydown 0xA4", "keydown 0x1B");
        await Loopback.Until(() => injected.Count == 5);
        Assert.False(engine.ControllingRemote);
        // The main's own key state never saw the Ctrl the secondary got.
        Assert.False(NativeInput.AlreadyPressed(new(InputKind.KeyDown, Code: 0xA2)));
        Input("keyup 0x1B", "keyup 0xA4", "keyup 0xA2", "move 5 0");
        await Task.Delay(300);
        Assert.Equal(new[]
        {
            "ScreenEnter 8 500 0 R", "KeyDown 0 0 162 ", "KeyDown 0 0 164 ", "KeyUp 0 0 162 ", "KeyUp 0 0 164 ",
        }, Received());
        Assert.Equal("键鼠共享已就绪 · Ctrl+Alt+Esc返回本机", status.Last());
    }

    // The engine stops (as when the displays change) while a key and a button are held on the
    // secondary: ReleaseAll lifts both there and the main's cursor is free again.
    [Fact]
    public async Task StoppingWhileControllingReleasesWhatTheSecondaryHolds()
    {
        Input("move 2000 0", "keydown 0x41 0x1e", "down 1");
        await Loopback.Until(() => injected.Count == 3);
        engine.Dispose();
        await engine.Stopped;
        await Loopback.Until(() => injected.Count == 5);
        Assert.Equal(new[] { "KeyUp 0 0 65 ", "ButtonUp 0 0 1 " }, Received().Skip(3));
        Assert.False(engine.ControllingRemote);
    }
}
