/*
 * Connects the system clipboard to a file-transfer store in both directions. Files copied locally
 * are found by Poll and listed for the store on a worker task, and files the store receives are
 * written back onto the clipboard. Poll runs from a timer, from a clipboard listener window and
 * after store events, which arrive through post. Clipboard sequence numbers in lastSequence and
 * ownedSequence tell new local copies apart from contents the bridge wrote itself.
 */
namespace LanMouse.App;

internal sealed class FileClipboardBridge : IDisposable
{
    private readonly LanMouse.Network.FileClipboardStore store;
    private readonly IFileClipboardAccess clipboard;
    /// <summary>
    /// Callback runner for store events; each event handler passes its work through it before
    /// touching pending or incoming.
    /// </summary>
    private readonly Action<Action> post;
    private readonly Func<bool> enabled;
    private readonly System.Windows.Forms.Timer timer;
    private readonly ClipboardListener listener;
    /// <summary>
    /// Sequence of clipboard contents this bridge wrote, or a placeholder it saw; a poll that finds
    /// this sequence does not republish it, and Clear runs only while it still matches.
    /// </summary>
    private uint? ownedSequence;
    private LanMouse.Network.ReceivedFiles pending;
    private LanMouse.Network.FileOffer incoming;
    private bool disposed;
    private bool wasEnabled;
    /// <summary>
    /// Reentry guard: a Poll that starts while PollCore is already running returns at once.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Starting at uint.MaxValue makes the first enabled poll treat any other sequence as a change.
    /// </summary>
    private uint lastSequence = uint.MaxValue;

    internal FileClipboardBridge(
        LanMouse.Network.FileClipboardStore store,
        Action<Action> post,
        Func<bool> enabled,
        IFileClipboardAccess? clipboard = null,
        bool startTimer = true)
    {
        this.store = store;
        this.post = post;
        this.enabled = enabled;
        this.clipboard = clipboard ?? new WindowsFileClipboard();
        store.Received += this.QueueReceived;
        store.Receiving += this.QueueReceiving;
        // Without the timer, timer and listener stay null, which Dispose handles with ?., and Poll
        // runs only from direct calls and queued store events.
        if (!startTimer)
        {
            return;
        }

        listener = new ClipboardListener(this.Poll);
        // The 150 ms timer polls alongside the listener, so a change is still picked up if the
        // listener reports nothing.
        timer = new System.Windows.Forms.Timer { Interval = 150 };
        timer.Tick += (_, _) => this.Poll();
        timer.Start();
    }

    /// <summary>
    /// Store event; the result is kept in pending only if the bridge is not disposed, then Poll
    /// writes it out if it still matches store.Current.
    /// </summary>
    internal void QueueReceived(LanMouse.Network.ReceivedFiles result)
    {
        this.post(() =>
        {
            if (!disposed)
            {
                pending = result;
                Poll();
            }
        });
    }

    internal void QueueReceiving(LanMouse.Network.FileOffer offer)
    {
        this.post(() =>
        {
            if (!disposed)
            {
                incoming = offer;
                Poll();
            }
        });
    }

    /// <summary>
    /// Puts the last received paths back on the clipboard and marks that sequence as owned, so the
    /// next poll does not publish them as a local copy; returns false when disabled, when nothing
    /// was received or when clipboard access throws ExternalException.
    /// </summary>
    internal bool RestoreReceived()
    {
        if (disposed || !enabled() || store.LastReceived is not { } received)
        {
            return false;
        }

        try
        {
            clipboard.WriteFiles(received.Paths);
            lastSequence = clipboard.Sequence;
            ownedSequence = lastSequence;
            return true;
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            return false;
        }
    }

    internal void Poll()
    {
        if (disposed || polling)
        {
            return;
        }

        polling = true;
        try
        {
            PollCore();
        }
        finally
        {
            polling = false;
        }
    }

    private void PollCore()
    {
        if (!enabled())
        {
            // The store is cancelled and queued work dropped only on the switch from enabled to
            // disabled, not on every disabled poll.
            if (wasEnabled)
            {
                store.Cancel();
                pending = null;
                incoming = null;
            }

            wasEnabled = false;
            return;
        }

        wasEnabled = true;
        try
        {
            var sequence = clipboard.Sequence;
            if (sequence != lastSequence)
            {
                // A mirrored remote clipboard is only reported to the store by sequence; its files
                // are not read.
                if (clipboard.IsRemoteMirror)
                {
                    lastSequence = sequence;
                    store.NoteRemoteClipboard(sequence);
                }
                else
                {
                    var placeholder = clipboard.IsPlaceholder;
                    var paths = placeholder ? Array.Empty<string>() : clipboard.ReadFiles();
                    // If the clipboard changed while it was being read, the read is dropped and
                    // lastSequence kept, so the next poll reads the newer contents.
                    if (clipboard.Sequence != sequence)
                    {
                        return;
                    }

                    lastSequence = sequence;
                    if (placeholder)
                    {
                        ownedSequence = sequence;
                    }
                    else
                    {
                        if (ownedSequence != sequence)
                        {
                            // Paths the store already reports as a pending selection end the poll;
                            // lastSequence is already updated, so they are not read again.
                            if (paths.Length > 0 && store.IsPendingSelection(paths))
                            {
                                return;
                            }

                            store.NoteClipboard(sequence, paths.Length);
                            ownedSequence = null;
                            pending = null;
                            incoming = null;
                            // The generation is taken before the worker starts and passed to
                            // PublishPaths. A cancellation is ignored, and an IO, access or
                            // argument error is shown as an error status unless the bridge was
                            // disposed meanwhile.
                            var generation = store.InvalidateLocal();
                            if (paths.Length > 0)
                            {
                                store.SetStatus("正在读取文件和文件夹清单…", 0, 0, true, LanMouse.Network.FileTransferPhase.Preparing);
                                _ = Task.Run(() =>
                                {
                                    try
                                    {
                                        store.PublishPaths(paths, generation);
                                    }
                                    catch (OperationCanceledException)
                                    {
                                    }
                                    catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
                                    {
                                        if (!disposed)
                                        {
                                            store.SetStatus("无法复制这些文件：" + exception.Message, 0, 0, false, LanMouse.Network.FileTransferPhase.Error);
                                        }
                                    }
                                });
                            }
                        }
                    }
                }
            }

            if (incoming is { } offer)
            {
                // The paste block is set only if the offer is still receiving; the offer is
                // cleared either way, so it is handled once.
                if (store.IsReceiving(offer.Id))
                {
                    // Own the clipboard while the incoming transfer is still running.
                    clipboard.BlockPaste();
                    lastSequence = clipboard.Sequence;
                    ownedSequence = lastSequence;
                }

                incoming = null;
            }

            var delivered = pending;
            // A delivery whose offer id no longer matches store.Current is dropped without
            // touching the clipboard.
            if (delivered is null || store.Current?.Id != delivered.Offer.Id)
            {
                pending = null;
                return;
            }

            if (delivered.Paths.Length > 0)
            {
                // If WriteFiles throws ExternalException, pending stays set and the next poll
                // tries again while the offer is still current.
                clipboard.WriteFiles(delivered.Paths);
                lastSequence = clipboard.Sequence;
                ownedSequence = lastSequence;
                pending = null;
                store.SetStatus($"已接收{delivered.Paths.Length}个项目，可以粘贴", 0, 0, false, LanMouse.Network.FileTransferPhase.Ready);
            }
            else
            {
                // An empty delivery clears the clipboard only if it still holds contents this
                // bridge owns, so a user's later copy is kept.
                if (ownedSequence == clipboard.Sequence)
                {
                    clipboard.Clear();
                    lastSequence = clipboard.Sequence;
                    ownedSequence = null;
                }

                pending = null;
            }
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
        }
    }

    public void Dispose()
    {
        // Set first, so callbacks already queued through post and the worker's error handler skip
        // their work.
        disposed = true;
        timer?.Dispose();
        listener?.Dispose();
        store.Received -= QueueReceived;
        store.Receiving -= QueueReceiving;
        store.Cancel();
    }

    /// <summary>
    /// Hidden native window that registers itself as a clipboard format listener and calls changed
    /// for each update message.
    /// </summary>
    private sealed class ClipboardListener : System.Windows.Forms.NativeWindow, IDisposable
    {
        private readonly Action changed;
        private readonly bool registered;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool AddClipboardFormatListener(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

        internal ClipboardListener(Action changed)
        {
            this.changed = changed;
            // HWND_MESSAGE (-3) is Windows only; Mono's X11 backend has no such parent (and needs a
            // caption), so there a hidden top-level window takes the stand-in registration.
            CreateHandle(new System.Windows.Forms.CreateParams { Caption = "", Parent = Environment.OSVersion.Platform == PlatformID.Win32NT ? new IntPtr(-3) : IntPtr.Zero });
            // Kept so Dispose removes only a registration that succeeded.
            registered = AddClipboardFormatListener(Handle);
        }

        protected override void WndProc(ref System.Windows.Forms.Message message)
        {
            // Default handling runs before the callback, and only the one message id triggers it.
            base.WndProc(ref message);
            if (message.Msg == 0x031D)
            {
                changed();
            }
        }

        public void Dispose()
        {
            if (registered)
            {
                RemoveClipboardFormatListener(Handle);
            }
            // Mono's X11 backend can destroy only a control's window (a plain NativeWindow throws
            // InvalidCastException); there the hidden window is let go and ends with the process.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyHandle(); else ReleaseHandle();
        }
    }
}
