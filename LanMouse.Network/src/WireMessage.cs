using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using LanMouse.Core;

namespace LanMouse.Network;

// 控制连接上收发的消息，以 4 字节大端长度前缀加 JSON 正文传输。
internal sealed record WireMessage {
  public required string Kind { get; init; }
  public int Version { get; init; } = 1;
  public string AppVersion { get; init; } = "";
  public Guid DeviceId { get; init; }
  public string Name { get; init; } = "";
  public ComputerRole Role { get; init; }
  public string Code { get; init; } = "";
  public Guid SessionId { get; init; }
  public long Sequence { get; init; }
  public bool ManualSelection { get; init; }
  public DisplayTopology? Topology { get; init; }
  public string TopologyVersion { get; init; } = "";
  public SharedInput[]? Inputs { get; init; }
  public bool SupportsInput { get; init; }
  public bool SupportsFiles { get; init; }
  public bool SupportsUtilities { get; init; }
  public bool KeepAwake { get; init; }
  public string[] WakeMacAddresses { get; init; } = [];
  public FileSearchQuery? Search { get; init; }
  public FileSearchReply? SearchReply { get; init; }
  public string ResultToken { get; init; } = "";
  /// <summary>A hello without a saved binding asks the secondary to pair with this main.</summary>
  public bool Join { get; init; }
  /// <summary>The code the secondary shows after a join; "-" in a hello announces an unbinding.</summary>
  public string PairingCode { get; init; } = "";
}

internal static class WireProtocol {
  /// <summary>
  /// The 32 KiB cap is enforced on both sides, so a writer can never produce a frame the reader
  /// rejects for size.
  /// </summary>
  public const int MaxBytes = 32 * 1024;

  public static async Task WriteAsync(Stream stream, WireMessage value, CancellationToken token) {
    var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
    if (bytes.Length > MaxBytes) {
      throw new InvalidDataException("连接消息过长。");
    }
    var header = new byte[4];
    BinaryPrimitives.WriteInt32BigEndian(header, bytes.Length);
    // The header and body are two writes with no lock; concurrent writers on one stream could
    // interleave frames.
    await stream.WriteAsync(header, token);
    await stream.WriteAsync(bytes, token);
    await stream.FlushAsync(token);
  }

  public static async Task<WireMessage> ReadAsync(Stream stream, CancellationToken token) {
    var header = new byte[4];
    // ReadExactlyAsync throws EndOfStreamException if the peer closes mid-frame, rather than
    // returning a short read.
    await stream.ReadExactlyAsync(header, token);
    var size = BinaryPrimitives.ReadInt32BigEndian(header);
    // A zero, negative or oversize length ends the connection before any buffer is allocated from
    // it.
    if (size is < 1 or > MaxBytes) {
      throw new InvalidDataException("连接消息长度无效。");
    }
    var bytes = new byte[size];
    await stream.ReadExactlyAsync(bytes, token);
    // A body of the JSON literal null deserialises to null and is rejected here.
    return JsonSerializer.Deserialize<WireMessage>(bytes)
      ?? throw new InvalidDataException("连接消息为空。");
  }
}
