/*
 * Immutable value for one orb dot: its 3D position, its radius, a White value, and an Alpha that
 * is 1 when the caller leaves it out.
 */
using System.Runtime.CompilerServices;

namespace Lorsabex.App.Windows.Controls.ThinkingOrb;

internal readonly record struct OrbDot(
    double X,
    double Y,
    double Z,
    double Radius,
    double White,
    double Alpha = 1);
