namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

// Shared geometry helpers for the dot-field orb modes.
internal static class OrbMath
{
    internal const double TwoPi = Math.PI * 2;
    private const double ReferenceSize = 64;

    // Rotates about the vertical axis (yaw), tilts about the horizontal axis (pitch) and
    // maps x/y to the screen; z stays in model units, larger z is nearer the viewer.
    internal static Func<double, double, double, (double x, double y, double z)> Projector(
        double yaw, double pitch, double centerX, double centerY, double scale)
    {
        double cy = Math.Cos(yaw), sy = Math.Sin(yaw), cp = Math.Cos(pitch), sp = Math.Sin(pitch);
        return (x, y, z) =>
        {
            var x1 = x * cy + z * sy; var z1 = -x * sy + z * cy;
            var y2 = y * cp - z1 * sp; var z2 = y * sp + z1 * cp;
            return (centerX + x1 * scale, centerY - y2 * scale, z2);
        };
    }

    // Dot radii grow sub-linearly with the rendered size.
    internal static double RadiusScale(int size, double power) => Math.Pow(Math.Max(1, size) / ReferenceSize, power);

    // Deterministic pseudo-random value in [0, 1) for an index and a seed.
    internal static double HashD(int index, double seed)
    {
        var value = Math.Sin(index * 12.9898 + seed * 78.233) * 43758.5453;
        return value - Math.Floor(value);
    }

    // Signed shortest difference between two angles, in [-pi, pi].
    internal static double AngleDelta(double a, double b)
    {
        var delta = (a - b) % TwoPi;
        if (delta > Math.PI) delta -= TwoPi;
        if (delta < -Math.PI) delta += TwoPi;
        return delta;
    }

    // Evenly spread unit directions on a sphere (Fibonacci lattice).
    internal static (double x, double y, double z) FibDir(int index, int count)
    {
        var y = 1 - 2 * (index + .5) / Math.Max(1, count);
        var r = Math.Sqrt(Math.Max(0, 1 - y * y));
        var phi = index * Math.PI * (3 - Math.Sqrt(5));
        return (Math.Cos(phi) * r, y, Math.Sin(phi) * r);
    }
}
