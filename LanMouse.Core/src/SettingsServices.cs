/*
 * Records a remembered screen arrangement together with the topologies it was built from.
 */
namespace LanMouse.Core;

public sealed record LayoutMemory(DisplayTopology PreviousLocal,DisplayTopology PreviousRemote,IReadOnlyList<ScreenPlacement> Placements,IReadOnlyList<KnownDisplay> Displays,ComputerSide? Side);
public sealed record KnownDisplay(Guid DeviceId,DisplayInfo Display);
