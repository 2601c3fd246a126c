/*
 * Stand-in for ACadSharp's tables (see README): a layer with its on/off state, flags and colour as
 * the DXF LAYER table gives them, and a block with its base point and entities from the BLOCKS
 * section.
 */
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Tables;

[Flags]
public enum LayerFlags
{
    None = 0,
    Frozen = 1,
}

public sealed class Layer
{
    public bool IsOn { get; internal set; } = true;
    public LayerFlags Flags { get; internal set; }
    public Color Color { get; internal set; } = new(7);
}

public sealed class BlockRecord
{
    internal XYZ BasePoint { get; set; }
    public List<Entity> Entities { get; } = [];
}
