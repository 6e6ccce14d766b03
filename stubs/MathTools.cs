/*
 * Stand-in for the game's math tools: vectors, boxes and GameMath, with the members the mod calls.
 * Directions use one convention everywhere: yaw turns about Y from +Z toward +X, pitch raises the
 * view toward +Y.
 */
namespace Vintagestory.API.MathTools;

public class Vec3d {
    public double X, Y, Z;
    public Vec3d() { }
    public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
    public Vec3d Set(Vec3d v) => Set(v.X, v.Y, v.Z);
    public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
    public Vec3d AddCopy(double x, double y, double z) => new(X + x, Y + y, Z + z);
    public Vec3d OffsetCopy(double x, double y, double z) => AddCopy(x, y, z);
    public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vec3d AheadCopy(double offset, double pitch, double yaw) => AddCopy(
        Math.Sin(yaw) * Math.Cos(pitch) * offset, Math.Sin(pitch) * offset, Math.Cos(yaw) * Math.Cos(pitch) * offset);
    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator *(Vec3d a, double f) => new(a.X * f, a.Y * f, a.Z * f);
    public override string ToString() => FormattableString.Invariant($"({X:0.##}, {Y:0.##}, {Z:0.##})");
}

public class Vec3f {
    public float X, Y, Z;
    public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public class Cuboidd {
    public double X1, Y1, Z1, X2, Y2, Z2;
    public Cuboidd Translate(double x, double y, double z) {
        X1 += x; X2 += x; Y1 += y; Y2 += y; Z1 += z; Z2 += z;
        return this;
    }
    public double ShortestDistanceFrom(double x, double y, double z) {
        double dx = Math.Max(0, Math.Max(X1 - x, x - X2)), dy = Math.Max(0, Math.Max(Y1 - y, y - Y2)), dz = Math.Max(0, Math.Max(Z1 - z, z - Z2));
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}

public class Cuboidf {
    public float X1, Y1, Z1, X2, Y2, Z2;
    public Cuboidd ToDouble() => new() { X1 = X1, Y1 = Y1, Z1 = Z1, X2 = X2, Y2 = Y2, Z2 = Z2 };
}

public static class GameMath {
    public const float PIHALF = MathF.PI / 2, TWOPI = MathF.PI * 2;
    /// <summary>
    /// Math.Clamp throws an ArgumentException when min is greater than max, while the game's
    /// GameMath.Clamp compares the bounds in turn and returns a value.
    /// </summary>
    public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
    public static double Clamp(double v, double min, double max) => Math.Clamp(v, min, max);
}
