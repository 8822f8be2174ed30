/*
 * Builds, checks and stores an arrangement of local and remote displays on one shared pixel plane.
 * ScreenLayout.Default proposes a starting arrangement, and Validate rejects any layout that is
 * incomplete, stale, out of range, overlapping, distorts the local desktop or leaves a screen
 * unreachable. LayoutStore writes layout.json atomically, plus a metadata snapshot keyed by a
 * SHA-256 hash of the layout. When a stored layout fails validation, LoadCompatible passes that
 * snapshot to LayoutRecovery to rebuild it.
 */
namespace LanMouse.Core;

using System.Text.Json;

public sealed record ScreenLayout(int Version, ScreenPlacement[] Screens)
{
    /// <summary>
    /// Local displays keep their own coordinates. Remote displays, primary first and then by
    /// ordinal id, form a row starting at the largest local Right edge, at the Y of that rightmost
    /// display. For example, local right edge 1920 at y 0 with remote widths 1280 and 1024 gives
    /// remote X values 1920 and 3200.
    /// </summary>
    public static ScreenLayout Default(DisplayTopology local,DisplayTopology remote){int x=local.Displays.Select(p=>p.Bounds.Right).DefaultIfEmpty(0).Max();int y=local.Displays.OrderByDescending(p=>p.Bounds.Right).FirstOrDefault()?.Bounds.Y??0;List<ScreenPlacement>placements=local.Displays.Select(p=>new ScreenPlacement(local.DeviceId,p.Id,local.Version,p.Bounds.X,p.Bounds.Y)).ToList();foreach(var p in remote.Displays.OrderByDescending(p=>p.Primary).ThenBy(p=>p.Id,StringComparer.Ordinal)){placements.Add(new ScreenPlacement(remote.DeviceId,p.Id,remote.Version,x,y));x+=p.Bounds.Width;}return new(1,placements.ToArray());}

    /// <summary>
    /// Requiring version 1, an exact count and no duplicate (device, screen) pairs means the
    /// lookups below find one placement per display.
    /// </summary>
    public void Validate(DisplayTopology local,DisplayTopology remote){if(Version!=1||Screens==null||Screens.Any(s=>s==null)||Screens.Length!=local.Displays.Length+remote.Displays.Length||Screens.Select(s=>(s.DeviceId,s.ScreenId)).Distinct().Count()!=Screens.Length)throw new InvalidDataException("屏幕布局不完整。");
    (Guid d,string v,DisplayInfo info)[] topology=local.Displays.Select(d=>(local.DeviceId,local.Version,d)).Concat(remote.Displays.Select(d=>(remote.DeviceId,remote.Version,d))).ToArray();
    // The long cast keeps Math.Abs from overflowing on int.MinValue.
    foreach(var item in topology){var p=Screens.SingleOrDefault(s=>s.DeviceId==item.d&&s.ScreenId==item.info.Id);if(p==null||p.TopologyVersion!=item.v||Math.Abs((long)p.X)>500000||Math.Abs((long)p.Y)>500000)throw new InvalidDataException("显示器已变化，请重新检查屏幕位置并保存。");}
    var rects=topology.Select(a=>{var s=Screens.Single(p=>p.DeviceId==a.d&&p.ScreenId==a.info.Id);return new PixelRect(s.X,s.Y,a.info.Bounds.Width,a.info.Bounds.Height);}).ToArray();
    // Two rectangles overlap only if their intersection has positive width and height, so sharing
    // an edge is allowed.
    for(int i=0;i<rects.Length;i++)for(int j=i+1;j<rects.Length;j++)if(Math.Min(rects[i].Right,rects[j].Right)>Math.Max(rects[i].X,rects[j].X)&&Math.Min(rects[i].Bottom,rects[j].Bottom)>Math.Max(rects[i].Y,rects[j].Y))throw new InvalidDataException("屏幕不能重叠，请拖动到相邻边缘。");
    // Every local screen must be shifted by the same offset from its own bounds. For example,
    // bounds (0,0) and (1920,0) placed at (100,50) and (2020,50) both give offset (100,50).
    if(local.Displays.Select(d=>{var s=Screens.Single(p=>p.DeviceId==local.DeviceId&&p.ScreenId==d.Id);return (s.X-d.Bounds.X,s.Y-d.Bounds.Y);}).Distinct().Count()>1)throw new InvalidDataException("主电脑自身屏幕的相对位置需保持Windows设置。");
    // Starts from the local screens and keeps adding any screen that touches one already reached,
    // until a full pass adds nothing. Any screen still unreached fails the check.
    var indices=topology.Select((p,i)=>(p.d,i)).Where(p=>p.d==local.DeviceId).Select(p=>p.i).ToHashSet(); bool grew;do{grew=false;for(int i=0;i<rects.Length;i++)if(!indices.Contains(i)&&indices.Any(j=>Touches(rects[i],rects[j]))){indices.Add(i);grew=true;}}while(grew);if(indices.Count!=rects.Length)throw new InvalidDataException("副电脑每块屏幕都需要贴齐相邻屏幕；空隙处无法穿过。");
    }
    public bool IsValid(DisplayTopology local,DisplayTopology remote){try{Validate(local,remote);return true;}catch(InvalidDataException){return false;}}
    /// <summary>
    /// Edges must meet exactly and share at least 4 pixels, so corner contact or a 3-pixel overlap
    /// does not count.
    /// </summary>
    public static bool Touches(PixelRect a,PixelRect b)=>(a.Right==b.X||b.Right==a.X)&&Math.Min(a.Bottom,b.Bottom)-Math.Max(a.Y,b.Y)>=4||(a.Bottom==b.Y||b.Bottom==a.Y)&&Math.Min(a.Right,b.Right)-Math.Max(a.X,b.X)>=4;
}

public sealed class LayoutStore(string directory)
{
    private readonly string file=Path.Combine(directory,"layout.json"), metadata=Path.Combine(directory,"layout-topology.json");
    public ScreenLayout? Load()=>File.Exists(file)?JsonSerializer.Deserialize<ScreenLayout>(File.ReadAllBytes(file)):null;
    private static string Hash(ScreenLayout layout)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(layout)));

    public ScreenLayout? LoadCompatible(DisplayTopology local,DisplayTopology remote,out bool recovered)
    {
        // Returns null when either side reports no displays, and the snapshot is left untouched.
        recovered=false;var layout=Load();if(layout==null)return null;if(local.Displays.Length==0||remote.Displays.Length==0)return null;
        try{
            layout.Validate(local,remote);
            // A layout that passes validation refreshes the snapshot and keeps any pending notice.
            Remember(layout,local,remote,ReadSnapshot()?.PendingNotice);
            return layout;
        }
        catch(InvalidDataException){}
        var snapshot=ReadSnapshot();
        // Stored topologies are only reused when the snapshot hash matches the loaded layout.
        bool hashMatched=snapshot?.LayoutHash==Hash(layout);
        var memory=ToMemory(snapshot,hashMatched);
        var recovery=LayoutRecovery.Recover(layout,local,remote,hashMatched?snapshot?.Local:null,hashMatched?snapshot?.Remote:null,memory);
        // Save validates the recovered layout again, so a recovery result that fails validation
        // throws here.
        Save(recovery,local,remote,LayoutRecovery.RearrangeNotice,false);
        recovered=true;
        return recovery;
    }

    public string? AdjustmentNotice()=>ReadSnapshot()?.PendingNotice;

    private Snapshot? ReadSnapshot(){
        // Missing, unreadable or malformed metadata counts as no snapshot, so recovery runs
        // without memory.
        try{return File.Exists(metadata)?JsonSerializer.Deserialize<Snapshot>(File.ReadAllBytes(metadata)):null;}
        catch(Exception ex) when(ex is IOException or JsonException){return null;}
    }
    private static LayoutMemory? ToMemory(Snapshot? snapshot,bool hashMatched){
        return snapshot is null?null:new LayoutMemory(
            hashMatched?snapshot.Local:null,
            hashMatched?snapshot.Remote:null,
            snapshot.KnownPlacements??[],
            snapshot.KnownDisplays??[],
            !string.IsNullOrEmpty(snapshot.Side)&&Enum.TryParse<ComputerSide>(snapshot.Side,true,out var side)?side:null);
    }
    private void Remember(ScreenLayout layout,DisplayTopology local,DisplayTopology remote,string? notice){
        var previous=ReadSnapshot();bool hashMatched=previous?.LayoutHash==Hash(layout);
        var memory=LayoutRecovery.Remember(ToMemory(previous,hashMatched),layout,local,remote);
        var snapshot=new Snapshot(Hash(layout),local,remote,memory.Placements.ToArray(),memory.Displays.ToArray(),memory.Side?.ToString(),notice);
        WriteSnapshot(snapshot);
    }
    /// <summary>
    /// Skipping identical bytes avoids rewriting the file on every successful load.
    /// </summary>
    private void WriteSnapshot(Snapshot snapshot){var next=JsonSerializer.SerializeToUtf8Bytes(snapshot);if(!File.Exists(metadata)||!File.ReadAllBytes(metadata).AsSpan().SequenceEqual(next))Write(metadata,next);}

    public void Save(ScreenLayout layout,DisplayTopology local,DisplayTopology remote,string? notice=null,bool clearNotice=false)
    {
        layout.Validate(local,remote);
        if(File.Exists(file))File.Copy(file,file+".bak",true);
        Write(file,JsonSerializer.SerializeToUtf8Bytes(layout));
        var previous=ReadSnapshot();
        // clearNotice takes precedence. Otherwise an explicit notice is used, or else the previous
        // pending notice is kept.
        Remember(layout,local,remote,clearNotice?null:notice??previous?.PendingNotice);
    }

    private static void Write(string destination,byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The unique temp file is flushed to disk before it replaces the destination. If the move
        // fails, finally removes the temp file.
        var temp=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {stream.Write(bytes);stream.Flush(true);}
            File.Move(temp,destination,true);
        }
        finally{if(File.Exists(temp))File.Delete(temp);}
    }

    /// <summary>
    /// Optional members default to null, so metadata without them still deserializes.
    /// </summary>
    private sealed record Snapshot(string LayoutHash,DisplayTopology Local,DisplayTopology Remote,ScreenPlacement[]? KnownPlacements=null,KnownDisplay[]? KnownDisplays=null,string? Side=null,string? PendingNotice=null);
}
