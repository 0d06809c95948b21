using System;

namespace Norroria {
public sealed class PanelBoundaryEdge {
    public int Index;
    public bool Curved;
    public double X1, Y1, X2, Y2;
    public double InwardX, InwardY;
    public double Length;
}

public sealed class SlidingDoorFrame {
    public PanelResult Bottom, Top;
    public bool InputsSwapped;
    public int RequestedEdgeIndex;
    public int MatchedTopEdgeIndex;
    public PanelBoundaryEdge BottomEdge, TopEdge;
    public V3 Up, Track, Inward, Outward, DoorEdgeStart;
    public double Opening, TrackLength;
    public double BottomX1, BottomY1, BottomX2, BottomY2;
    public double TopX1, TopY1, TopX2, TopY2;
}
}
