/*
 * Stand-in for ACadSharp's CSMath (see README): only the 2D and 3D points CadPreview uses, with
 * the vector sum and the scaling by a number that it applies to raster image frames.
 */
namespace CSMath;

public readonly record struct XY(double X, double Y);

public readonly record struct XYZ(double X, double Y, double Z)
{
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
}
