/*
 * Keeps the file clipboard of two peers in step over one stream, using JSON frames with a length
 * prefix, with file bytes streamed by the store between them. The syncing side loops: it sends its
 * summary in Sync, reads the peer's Offer and compares the two. It then Pushes its own offer,
 * Pulls the peer's or does nothing, and waits 250 ms. The serving side answers each request in the
 * same frame order. Both ends must read and write in lockstep, and any unexpected kind or id
 * throws and ends the loop.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace LanMouse.Network;

internal sealed record FileCommand(
    string Kind,
    FileOffer? Offer = null,
    Guid Id = default,
    long ReceiveBytesPerSecond = 0);

internal static class FileChannel
{
    /// <summary>
    /// Frames above 8 MiB (8,388,608 bytes) are refused on both write and read. This bounds the
    /// buffer that ReadAsync allocates from a length the peer supplies.
    /// </summary>
    const int MaxFrame = 8 * 1024 * 1024;

    /// <summary>
    /// Drops the entry list so Sync, Offer and Done frames carry only the offer's identity and
    /// metadata. The full manifest travels only in the Data frame.
    /// </summary>
    static FileOffer? Summary(FileOffer? offer) =>
        offer is null ? null : offer with { Entries = [] };

    internal static void CheckManifestSize(FileOffer offer)
    {
        // Measures the exact Data frame that would be sent, so an oversized manifest fails before
        // any transfer starts instead of partway through an exchange in WriteAsync.
        var size = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new FileCommand("Data", offer)).Length;
        if (size > MaxFrame)
            throw new IOException("文件清单过长，请分批复制。");
    }

    internal static async Task WriteAsync(Stream stream, FileCommand message, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        if (bytes.Length > MaxFrame) throw new InvalidDataException("文件清单过长。");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One 30-second limit covers the header, the body and the flush together, so a stalled
        // peer cancels the write instead of blocking the loop.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var header = new byte[4];
        // The prefix is the payload length as four big-endian bytes; for example, a 300-byte
        // message gets 00 00 01 2C.
        BinaryPrimitives.WriteInt32BigEndian(header, bytes.Length);
        await stream.WriteAsync(header, timeout.Token);
        await stream.WriteAsync(bytes, timeout.Token);
        await stream.FlushAsync(timeout.Token);
    }

    internal static async Task<FileCommand> ReadAsync(Stream stream, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, timeout.Token);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Zero and negative lengths are refused along with oversize ones, since a JSON message is
        // never empty.
        if (length is < 1 or > MaxFrame) throw new InvalidDataException("文件通道帧长度无效。");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, timeout.Token);
        var message = JsonSerializer.Deserialize<FileCommand>(bytes) ?? throw new InvalidDataException("文件消息为空。");
        // Validating here means every caller gets a checked manifest or an exception.
        message.Offer?.Validate();
        return message;
    }

    internal static async Task ServeAsync(Stream stream, FileClipboardStore store, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var request = await ReadAsync(stream, token);
            switch (request.Kind)
            {
                case "Sync":
                    // Records the peer's receive rate and offer before replying with this side's
                    // summary and rate, in the same order SynchronizeAsync uses.
                    store.ConfigurePeer(request.ReceiveBytesPerSecond);
                    store.Observe(request.Offer);
                    await WriteAsync(stream, new FileCommand("Offer", Summary(store.Shared), default, store.ReceiveBytesPerSecond), token);
                    break;
                case "Push":
                {
                    var data = await ReadAsync(stream, token);
                    // The Data frame must immediately follow the Push and carry the same id, so
                    // the incoming bytes belong to the announced offer.
                    if (data.Kind != "Data" || data.Offer is null || data.Offer.Id != request.Id)
                        throw new InvalidDataException("文件发送清单不匹配。");
                    await store.ReceiveAsync(stream, data.Offer, token);
                    // Done carries this side's current summary, and the sender compares its id
                    // with what it sent.
                    await WriteAsync(stream, new FileCommand("Done", Summary(store.Shared), request.Id), token);
                    break;
                }
                case "Pull":
                    await store.SendAsync(stream, request.Id, token);
                    var confirmation = await ReadAsync(stream, token);
                    if (confirmation.Kind != "Done" || confirmation.Id != request.Id)
                        throw new InvalidDataException("文件接收确认无效。");
                    // A Done summary with a different id means the peer already holds a newer
                    // copy, so the status reports that a sync is still pending.
                    store.SetStatus(confirmation.Offer?.Id == request.Id ? "文件已同步，可在另一台电脑粘贴" : "对方有更新复制，正在同步", 0, 0, false, FileTransferPhase.Sent);
                    break;
                default:
                    throw new InvalidDataException("文件通道指令无效。");
            }
        }
    }

    internal static async Task SynchronizeAsync(Stream stream, FileClipboardStore store, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Read once, so the Sync summary, the comparison and the Push id all refer to the same
            // offer even if Shared changes meanwhile.
            var local = store.Shared;
            await WriteAsync(stream, new FileCommand("Sync", Summary(local), default, store.ReceiveBytesPerSecond), token);
            var response = await ReadAsync(stream, token);
            if (response.Kind != "Offer") throw new InvalidDataException("文件剪贴板响应无效。");
            store.ConfigurePeer(response.ReceiveBytesPerSecond);
            store.Observe(response.Offer);
            var remote = store.VisibleRemote(response.Offer);
            // A positive result pushes the local offer and a negative one pulls the remote. Zero
            // sends nothing this round.
            var comparison = FileOffer.Compare(local, remote);
            if (comparison > 0)
            {
                await WriteAsync(stream, new FileCommand("Push", null, local.Id), token);
                await store.SendAsync(stream, local.Id, token);
                var done = await ReadAsync(stream, token);
                if (done.Kind != "Done" || done.Id != local.Id)
                    throw new InvalidDataException("文件发送确认无效。");
                store.SetStatus(done.Offer?.Id == local.Id ? "文件已同步，可在另一台电脑粘贴" : "对方有更新复制，正在同步", 0, 0, false, FileTransferPhase.Sent);
            }
            else if (comparison < 0)
            {
                await WriteAsync(stream, new FileCommand("Pull", null, remote.Id), token);
                var data = await ReadAsync(stream, token);
                if (data.Kind != "Data" || data.Offer?.Id != remote.Id)
                    throw new InvalidDataException("文件下载清单不匹配。");
                await store.ReceiveAsync(stream, data.Offer, token);
                await WriteAsync(stream, new FileCommand("Done", Summary(store.Shared), remote.Id), token);
            }
            // This pause between rounds limits an idle link to about four Sync round trips per
            // second.
            await Task.Delay(250, token);
        }
    }
}
