/*
 * Turns an orb state, a pixel size and elapsed seconds into the dots for one frame. CreateFrame
 * resolves a preset, scales time by its base speed and dispatches to one of six generators, each
 * reading tunables from the preset's option dictionary with built-in fallbacks. The 3D generators
 * build points, pass them through a projector, derive size, ink and the last OrbDot argument from
 * depth, and return them sorted by Z. Morph instead emits a flat outline at z = 0 without sorting.
 */
namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

internal static class ThinkingOrbRenderer
{
    internal static IReadOnlyList<OrbDot> CreateFrame(ThinkingOrbState state, int size, double seconds)
    {
        // NaN, infinite or negative time is rejected before any preset lookup.
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        var preset = OrbPresetCatalog.Resolve(state, size);
        // Example: 2 seconds at BaseSpeed 1.5 gives t = 3, the phase every generator animates
        // from.
        var t = seconds * preset.BaseSpeed;
        return preset.Mode switch
        {
            ThinkingOrbMode.Orbits => Orbits(size, t, preset.Options),
            ThinkingOrbMode.Globe => Globe(size, t, preset.Options),
            ThinkingOrbMode.Rubik => Rubik(size, t, preset.Options),
            ThinkingOrbMode.Wave => Wave(size, t, preset.Options),
            ThinkingOrbMode.Ribbon => Ribbon(size, t, preset.Options),
            ThinkingOrbMode.Morph => Morph(size, t, preset.Options),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Lowest Z comes first, so it is drawn underneath. The generation index is the tie-breaker, so
    /// equal-Z dots keep their emitted order.
    /// </summary>
    internal static IReadOnlyList<OrbDot> SortFarToNear(IEnumerable<OrbDot> dots)
        => dots.Select((dot, index) => (dot, index)).OrderBy(x => x.dot.Z).ThenBy(x => x.index).Select(x => x.dot).ToArray();

    /// <summary>
    /// A missing key yields the fallback, which is why every option has a default at its call site.
    /// </summary>
    private static double V(IReadOnlyDictionary<string, double> o, string key, double fallback) => o.TryGetValue(key, out var value) ? value : fallback;
    /// <summary>
    /// The cast truncates toward zero, so an option of 12.9 becomes 12.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, double> o, string key, int fallback) => (int)V(o, key, fallback);
    /// <summary>
    /// Ink falls linearly with depth: the defaults give .62 at depth 0 (back) and .08 at depth 1
    /// (front).
    /// </summary>
    private static double DepthWhite(IReadOnlyDictionary<string, double> o, double depth) => V(o, "inkFar", .62) - V(o, "inkSpan", .54) * depth;

    // Orbits: dotted rings with tilted planes and traveling-arc emphasis.
    private static IReadOnlyList<OrbDot> Orbits(int size, double t, IReadOnlyDictionary<string, double> o)
    {
        // Orbits passes points already scaled to pixel radius with 1 as the last projector
        // argument, while Globe and Rubik pass unit vectors plus radius.
        var center = size / 2.0; var radius = center * .82;
        var projector = OrbMath.Projector(t * .12, .30, center, center, 1);
        var rs = OrbMath.RadiusScale(size, V(o, "rsPow", .6));
        var dots = new List<OrbDot>(); var n = I(o, "orbitN", 12); var ghostN = I(o, "ghostN", 40); var particles = I(o, "particles", 3);
        for (var i = 0; i < n; i++)
        {
            // Per-ring values are seeded only by the ring index and a constant, with no time term,
            // so a ring's size, tilt and speed do not change with t.
            var a = OrbMath.HashD(i, 1.7); var b = OrbMath.HashD(i, 5.2); var d = OrbMath.HashD(i, 8.9);
            // Taking th = acos(2b − 1) spreads cos th evenly with b, so ring normals u are not
            // bunched at the poles. If a lies in [0,1], the ring radius spans 45%–97% of radius.
            var s = radius * (.45 + .52 * a); var phi = a * OrbMath.TwoPi; var th = Math.Acos(2 * b - 1);
            // e1 = (−uy, ux, 0) is perpendicular to u. The 1e-6 floor stops a division by zero
            // when u points along z.
            double ux = Math.Sin(th) * Math.Cos(phi), uy = Math.Cos(th), uz = Math.Sin(th) * Math.Sin(phi), e1x = -uy, e1y = ux;
            var m = Math.Max(1e-6, Math.Sqrt(e1x * e1x + e1y * e1y)); e1x /= m; e1y /= m;
            // e2 = u × e1 completes the in-plane basis; the zero terms are e1's z component.
            double e2x = uy * 0 - uz * e1y, e2y = uz * e1x - ux * 0, e2z = ux * e1y - uy * e1x;
            // Speed magnitude runs .25–.8, and its sign depends on which side of .5 d falls.
            var speed = (.25 + .55 * d) * (d > .5 ? 1 : -1);
            // The ghost ring is ghostN evenly spaced fixed dots whose opacity factor rises from
            // 40% to 100% of ghostA toward the front.
            for (var k = 0; k < ghostN; k++)
            {
                var sA = (double)k / ghostN * OrbMath.TwoPi; double cA = Math.Cos(sA), sB = Math.Sin(sA);
                var p = projector((e1x * cA + e2x * sB) * s, (e1y * cA + e2y * sB) * s, (0 * cA + e2z * sB) * s);
                // Projected z is divided by the ring radius s to map roughly onto 0..1.
                var dep = (p.z / s + 1) / 2;
                dots.Add(new OrbDot(p.x, p.y, p.z, V(o, "ghostR", .9) * rs, .72, V(o, "ghostA", .5) * (.4 + .6 * dep)));
            }
            // Particles are spaced 2π/particles apart on the same ring and advance by t·speed,
            // with b·6 offsetting each ring's start. Nearer particles grow by up to partRDepth and
            // their ink drops from .30 to .08.
            for (var j = 0; j < particles; j++)
            {
                var aA = t * speed + (double)j / particles * OrbMath.TwoPi + b * 6;
                var cA = Math.Cos(aA); var sA = Math.Sin(aA);
                var p = projector((e1x * cA + e2x * sA) * s, (e1y * cA + e2y * sA) * s, (0 * cA + e2z * sA) * s);
                var dep = (p.z / s + 1) / 2;
                dots.Add(new OrbDot(p.x, p.y, p.z, (V(o, "partR", 1.2) + V(o, "partRDepth", 1.6) * dep) * rs, .30 - .22 * dep, 1));
            }
        }
        return SortFarToNear(dots);
    }

    // Globe: latitude/longitude grid with scan band and front-weighted whiteness.
    private static IReadOnlyList<OrbDot> Globe(int size, double t, IReadOnlyDictionary<string, double> o)
    {
        var center = size / 2.0; var radius = center * .82;
        // The tilt argument wobbles between .34 and .46.
        var projector = OrbMath.Projector(t * .5, .4 + .06 * Math.Sin(t * .35), center, center, radius);
        // With scanMul 1, the scan angle advances 1.7 radians per unit of t.
        var scan = t * (.5 + 1.2 * V(o, "scanMul", 1)); var rs = OrbMath.RadiusScale(size, V(o, "rsPow", .6));
        var dots = new List<OrbDot>(); var latRings = I(o, "latRings", 17); var lonDensity = I(o, "lonDensity", 44); var dimBase = V(o, "dimBase", 1);
        for (var i = 0; i <= latRings; i++)
        {
            var lat = -Math.PI / 2 + (double)i / latRings * Math.PI; var cosLat = Math.Cos(lat); var sinLat = Math.Sin(lat);
            // The dot count per ring is proportional to cos(lat), which keeps spacing roughly even
            // and leaves one dot at each pole. For example, lonDensity 44 at 60° gives 22 dots.
            var segments = Math.Max(1, (int)Math.Round(Math.Abs(cosLat) * lonDensity));
            for (var j = 0; j < segments; j++)
            {
                var lon = (double)j / segments * OrbMath.TwoPi; var p = projector(cosLat * Math.Cos(lon), sinLat, cosLat * Math.Sin(lon));
                // The dot's longitude drifts at .5 per t, so band is its angular gap from the
                // faster scan.
                var depth = (p.z + 1) / 2; var band = OrbMath.AngleDelta(lon + t * .5, scan);
                // This is a Gaussian over band times front-facing z, with the back half zeroed. A
                // band of .3 gives exp(−.5) ≈ .61 before the z factor.
                var near = Math.Exp(-(band * band) / .18) * Math.Max(0, p.z);
                // With dimBase 1 the last argument stays 1; lower values dim dots outside the scan
                // band.
                dots.Add(new OrbDot(p.x, p.y, p.z, (V(o, "rBase", .6) + V(o, "rDepth", 1.7) * depth + V(o, "rBoost", 1) * near) * rs, DepthWhite(o, depth), dimBase + (1 - dimBase) * Math.Min(1, near)));
            }
        }
        return SortFarToNear(dots);
    }

    /// <summary>
    /// A move turns the slab Lo ≤ coordinate &lt; Hi on Axis by Angle when fully applied.
    /// </summary>
    private readonly record struct Move(int Axis, double Lo, double Hi, double Angle);

    private static Move[] Moves(int count) => Enumerable.Range(0, count).Select(i =>
    {
        // The Min clamps keep axis in 0..2 and the layer among −1, −.5, 0 and .5 even if a hash
        // reaches 1. Each move's angle is ±90°.
        var axis = Math.Min(2, (int)Math.Floor(OrbMath.HashD(i, 2.3) * 3));
        var layer = -1 + .5 * Math.Min(3, (int)Math.Floor(OrbMath.HashD(i, 5.9) * 4));
        return new Move(axis, layer, layer + .5, (OrbMath.HashD(i, 7.7) < .5 ? 1 : -1) * Math.PI / 2);
    }).ToArray();

    private static (double[] amounts, int active) SolveCycle(double time, int count)
    {
        // A cycle runs count forward moves of .42 each, the same moves undone in reverse, then a
        // 1.2 rest where every amount is 0 and active is −1. For count 14 the cycle is 12.96.
        var cycle = 2 * count * .42 + 1.2; var clock = time % cycle; var amounts = new double[count]; var active = -1;
        if (clock < 2 * count * .42)
        {
            var index = (int)Math.Floor(clock / .42); var local = (clock - index * .42) / .42;
            // This is a cubic ease-out that completes in the first 70% of each .42 slot and then
            // holds at 1.
            var e = 1 - Math.Pow(1 - Math.Min(1, local / .7), 3.0);
            // Example with count 14 and clock 1.0: index 2, local ≈ .381, e ≈ .905, so amounts
            // start [1, 1, .905, 0…]. An index of 14 maps to reverse 13, so moves 0–12 stay at 1
            // while move 13 unwinds.
            if (index < count) { for (var i = 0; i < index; i++) amounts[i] = 1; amounts[index] = e; active = index; }
            else { var reverse = 2 * count - 1 - index; for (var i = 0; i < reverse; i++) amounts[i] = 1; amounts[reverse] = 1 - e; active = reverse; }
        }
        return (amounts, active);
    }

    /// <summary>
    /// Moves apply in order to coordinates already turned by earlier moves, so a point's slab
    /// membership follows the preceding turns. Zero-amount moves are skipped. lit is set only if
    /// the point lies in the active move's slab.
    /// </summary>
    private static (double x, double y, double z, bool lit) Apply(double x, double y, double z, Move[] moves, double[] amounts, int active)
    {
        var lit = false;
        for (var i = 0; i < moves.Length; i++)
        {
            if (amounts[i] <= 0) continue;
            var m = moves[i]; var v = m.Axis == 0 ? x : m.Axis == 1 ? y : z;
            if (v < m.Lo || v >= m.Hi) continue;
            if (i == active) lit = true;
            var a = m.Angle * amounts[i]; var ca = Math.Cos(a); var sa = Math.Sin(a);
            // Axis 0 rotates in y–z, axis 1 in x–z, and axis 2 in x–y.
            if (m.Axis == 0) { var y1 = y * ca - z * sa; z = y * sa + z * ca; y = y1; }
            else if (m.Axis == 1) { var x1 = x * ca + z * sa; z = -x * sa + z * ca; x = x1; }
            else { var x1 = x * ca - y * sa; y = x * sa + y * ca; x = x1; }
        }
        return (x, y, z, lit);
    }

    // Rubik: sphere re-cut by three axes; one layer rotates at a time.
    private static IReadOnlyList<OrbDot> Rubik(int size, double t, IReadOnlyDictionary<string, double> o)
    {
        var center = size / 2.0; var radius = center * .82;
        var projector = OrbMath.Projector(t * .55, .35 + .1 * Math.Sin(t * .9), center, center, radius);
        var rs = OrbMath.RadiusScale(size, V(o, "rsPow", .6)); var moveCount = I(o, "moveCount", 14);
        var moves = Moves(moveCount); var solve = SolveCycle(t, moveCount);
        var dots = new List<OrbDot>(); var latRings = I(o, "latRings", 15); var lonDensity = I(o, "lonDensity", 40);
        for (var i = 0; i <= latRings; i++)
        {
            var lat = -Math.PI / 2 + (double)i / latRings * Math.PI; var cosLat = Math.Cos(lat); var sinLat = Math.Sin(lat);
            var segments = Math.Max(1, (int)Math.Round(Math.Abs(cosLat) * lonDensity));
            for (var j = 0; j < segments; j++)
            {
                var lon = (double)j / segments * OrbMath.TwoPi;
                var local = Apply(cosLat * Math.Cos(lon), sinLat, cosLat * Math.Sin(lon), moves, solve.amounts, solve.active);
                var p = projector(local.x, local.y, local.z); var depth = (p.z + 1) / 2;
                // Dots in the turning layer grow by rActive and their ink drops by .14.
                dots.Add(new OrbDot(p.x, p.y, p.z, (V(o, "rBase", .6) + V(o, "rDepth", 1.7) * depth + (local.lit ? V(o, "rActive", .3) : 0)) * rs, DepthWhite(o, depth) - (local.lit ? .14 : 0), 1));
            }
        }
        return SortFarToNear(dots);
    }

    // Wave: concentric rings rise and fall; glow is front-weighted.
    private static IReadOnlyList<OrbDot> Wave(int size, double t, IReadOnlyDictionary<string, double> o)
    {
        var center = size / 2.0; var radius = center * .874;
        var projector = OrbMath.Projector(t * .18, .38, center, center, 1);
        var rs = OrbMath.RadiusScale(size, V(o, "rsPow", .6));
        var dots = new List<OrbDot>(); var rings = I(o, "rings", 15); var lonDensity = I(o, "lonDensity", 40);
        for (var i = 0; i <= rings; i++)
        {
            var lat = -Math.PI / 2 + (double)i / rings * Math.PI; var cosLat = Math.Cos(lat); var sinLat = Math.Sin(lat);
            // Two sines with opposite per-ring phase slopes make waves that travel across rings.
            // The sum stays in [−1, 1].
            var fieldAtRadius = .62 * Math.Sin(t * 2.1 - i * .52) + .38 * Math.Sin(t * 1.27 + i * .83);
            // The ring radius swings between 77.5% and 98.5% of radius.
            var ringR = radius * (.88 + .105 * fieldAtRadius);
            var segments = Math.Max(1, (int)Math.Round(Math.Abs(cosLat) * lonDensity));
            for (var j = 0; j < segments; j++)
            {
                var lon = (double)j / segments * OrbMath.TwoPi;
                var p = projector(cosLat * Math.Cos(lon) * ringR, sinLat * ringR, cosLat * Math.Sin(lon) * ringR);
                // Only the rising half of the field counts: it enlarges dots by up to 40% and
                // lowers ink by up to .10.
                var front = (p.z / radius + 1) / 2; var rise = Math.Max(0, fieldAtRadius);
                dots.Add(new OrbDot(p.x, p.y, p.z, (V(o, "rBase", .6) + V(o, "rDepth", 1.7) * front) * (1 + .4 * rise) * rs, .66 - .56 * front - .10 * rise, 1));
            }
        }
        return SortFarToNear(dots);
    }

    // Ribbon: a thick band of lanes around a tilted, rolling great circle over a faint ghost sphere.
    private static IReadOnlyList<OrbDot> Ribbon(int size, double t, IReadOnlyDictionary<string, double> o)
    {
        // spin scales both the yaw rate and the inclination wobble.
        var center = size / 2.0; var radius = center * .78; var spin = V(o, "spin", 1);
        var projector = OrbMath.Projector(t * .1 * spin, .30, center, center, 1);
        var rs = OrbMath.RadiusScale(size, V(o, "rsPow", .6));
        var dots = new List<OrbDot>(); var ghostN = I(o, "ghostN", 150);
        for (var i = 0; i < ghostN; i++)
        {
            var d = OrbMath.FibDir(i, ghostN); var p = projector(d.x * radius, d.y * radius, d.z * radius);
            // The ghost sphere uses FibDir directions with ink .78 and a last argument from .10 to
            // .32.
            var front = (p.z / radius + 1) / 2; dots.Add(new OrbDot(p.x, p.y, p.z, .8 * rs, .78, .10 + .22 * front));
        }
        var phi = t * .24 * spin; var incl = .55 + .30 * Math.Sin(t * .18) * spin;
        double cph = Math.Cos(phi), sph = Math.Sin(phi), sin = Math.Sin(incl), cos = Math.Cos(incl);
        // c = (cph, 0, sph) and e1 are orthonormal and span the rolling great circle. e2 = c × e1
        // is its unit normal, which the lanes shift along.
        var e1x = -sph * sin; double e1y = cos, e1z = cph * sin;
        var e2x = 0 * e1z - sph * e1y; var e2y = sph * e1x - cph * e1z; double e2z = cph * e1y - 0 * e1x;
        var lanes = Math.Max(1, (int)Math.Round(I(o, "lanes", 5) * V(o, "bandMul", 1)));
        var segs = I(o, "segs", 88); var wobMul = V(o, "wobMul", 1);
        for (var lane = 0; lane < lanes; lane++)
        {
            // Five lanes sit at offsets −.15, −.075, 0, .075 and .15. edge is 0 in the middle and
            // 1 at the outer lanes, and Max(1, …) keeps a single lane from dividing by zero.
            var laneOffset = (lane - (lanes - 1) / 2.0) * .075;
            var edge = Math.Abs(lane - (lanes - 1) / 2.0) / Math.Max(1, (lanes - 1) / 2.0);
            for (var s = 0; s < segs; s++)
            {
                var a = (double)s / segs * OrbMath.TwoPi;
                var wobble = (.16 * Math.Sin(a * 3 - t * 1.7 + lane * .22) + .07 * Math.Sin(a * 5 + t * 1.1)) * wobMul;
                var offset = laneOffset + wobble;
                var bx = cph * Math.Cos(a) + e1x * Math.Sin(a) + e2x * offset;
                var by = 0 * Math.Cos(a) + e1y * Math.Sin(a) + e2y * offset;
                var bz = sph * Math.Cos(a) + e1z * Math.Sin(a) + e2z * offset;
                // Because c, e1 and e2 are orthonormal, ln equals √(1 + offset²) and is never
                // zero. Dividing by it puts each lane back on the sphere.
                var ln = Math.Sqrt(bx * bx + by * by + bz * bz);
                var p = projector(bx / ln * radius, by / ln * radius, bz / ln * radius);
                var front = (p.z / radius + 1) / 2;
                // Outer lanes shrink by up to 25% and their ink rises by .18.
                dots.Add(new OrbDot(p.x, p.y, p.z, (V(o, "rBase", 1.1) + V(o, "rDepth", 1.7) * front) * (1 - .25 * edge) * rs, .52 - .44 * front + .18 * edge, .4 + .6 * front));
            }
        }
        return SortFarToNear(dots);
    }

    private static (double X, double Y) Circle(double f)
    {
        // The circle starts at the top, with radius .24 of size.
        var angle = -Math.PI / 2 + f * OrbMath.TwoPi;
        return (Math.Cos(angle) * .24, Math.Sin(angle) * .24);
    }

    /// <summary>
    /// f in [0,1] maps to the point at that fraction of the closed perimeter. The loop stops at the
    /// last edge, so f slightly over 1 stays on it.
    /// </summary>
    private static Func<double, (double X, double Y)> Polygon(params (double X, double Y)[] vertices)
    {
        var lengths = new double[vertices.Length]; var total = 0.0;
        for (var i = 0; i < vertices.Length; i++)
        {
            var a = vertices[i]; var b = vertices[(i + 1) % vertices.Length];
            lengths[i] = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)); total += lengths[i];
        }
        return f =>
        {
            var target = f * total; int segment = 0;
            while (target > lengths[segment] && segment < vertices.Length - 1) { target -= lengths[segment]; segment++; }
            var a = vertices[segment]; var b = vertices[(segment + 1) % vertices.Length];
            var local = lengths[segment] > 0 ? Math.Min(1, target / lengths[segment]) : 0.0;
            return (a.X + (b.X - a.X) * local, a.Y + (b.Y - a.Y) * local);
        };
    }

    // Morph: the outline morphs between circle, triangle and square with a fixed dot budget.
    private static IReadOnlyList<OrbDot> Morph(int size, double t, IReadOnlyDictionary<string, double> o)
    {
        var icons = new Func<double, (double X, double Y)>[]
        {
            Circle,
            Polygon((0, -.26), (.24, .16), (-.24, .16)),
            Polygon((0, -.20), (.20, -.20), (.20, .20), (-.20, .20), (-.20, -.20))
        };
        // Each shape holds for 1.4 of its 2.3 slot, then blends into the next over .9 with
        // smoothstep. At t = 4.1 the triangle is current, local is 1.8, raw ≈ .444 and progress ≈
        // .417.
        var shape = t % (3 * 2.3); var current = (int)Math.Floor(shape / 2.3);
        var local = shape - current * 2.3; var raw = local > 1.4 ? (local - 1.4) / .9 : 0.0;
        var progress = raw * raw * (3 - 2 * raw); var spread = V(o, "spread", 1);
        // The blend is sampled at 160 points. Segment lengths are measured on the blended outline
        // so the dots can be spaced evenly along it.
        var outline = new (double X, double Y)[160]; var lengths = new double[160]; var total = 0.0;
        for (var i = 0; i < 160; i++)
        {
            var a = icons[current](i / 160.0); var b = icons[(current + 1) % 3](i / 160.0);
            outline[i] = ((a.X + (b.X - a.X) * progress) * spread, (a.Y + (b.Y - a.Y) * progress) * spread);
        }
        for (var i = 0; i < 160; i++)
        {
            var a = outline[i]; var b = outline[(i + 1) % 160];
            lengths[i] = Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2)); total += lengths[i];
        }
        // The dot count is round(34·iconD), never below 6.
        var dots = Math.Max(6, (int)Math.Round(34 * V(o, "iconD", 1)));
        // scale pulses by ±2% across the slot.
        var radius = V(o, "rDot", .021) * 1.35 * spread; var scale = 1 + .02 * Math.Sin(local * 3.1);
        var points = new List<OrbDot>(dots); int segment = 0; var distance = 0.0; var half = size / 2.0;
        for (var i = 0; i < dots; i++)
        {
            var target = (double)i / dots * total;
            // Targets only increase, so segment only moves forward, and it is capped at 159.
            while (distance + lengths[segment] < target && segment < 159) { distance += lengths[segment]; segment++; }
            var a = outline[segment]; var b = outline[(segment + 1) % 160];
            var step = lengths[segment] > 0 ? Math.Min(1, (target - distance) / lengths[segment]) : 0.0;
            // Coordinates are fractions of size, centred on half. Every dot has z = 0 and a radius
            // of at least .35.
            points.Add(new OrbDot(half + (a.X + (b.X - a.X) * step) * scale * size, half + (a.Y + (b.Y - a.Y) * step) * scale * size, 0, Math.Max(.35, radius * size), .1, 1));
        }
        return points;
    }
}
