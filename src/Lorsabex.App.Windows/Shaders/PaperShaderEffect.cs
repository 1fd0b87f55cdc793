/*
 * Wraps a WPF pixel shader loaded from a URI and exposes eight float4 constant registers and four
 * sampler inputs as dependency properties, looked up by register index; setting a property sends
 * its value to the matching shader register.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

namespace Lorsabex.App.Windows.Shaders;

internal sealed class PaperShaderEffect : ShaderEffect
{
    /// <summary>
    /// Property i is tied to constant register i through its callback, so an array index equals the
    /// register number.
    /// </summary>
    internal static readonly DependencyProperty[] Constants = Enumerable.Range(0, 8)
        .Select(i => DependencyProperty.Register(
            $"Constant{i}",
            typeof(Point4D),
            typeof(PaperShaderEffect),
            new UIPropertyMetadata(default(Point4D), PixelShaderConstantCallback(i))))
        .ToArray();

    /// <summary>
    /// Sampler i maps to sampler register i and is sampled bilinearly.
    /// </summary>
    internal static readonly DependencyProperty[] Samplers = Enumerable.Range(0, 4)
        .Select(i => RegisterPixelShaderSamplerProperty($"Sampler{i}", typeof(PaperShaderEffect), i, SamplingMode.Bilinear))
        .ToArray();

    internal PaperShaderEffect(Uri shaderUri)
    {
        PixelShader = new PixelShader { UriSource = shaderUri };
        // Pushes the default values so every register is defined before any SetConstant call.
        foreach (var dependencyProperty in Constants)
        {
            UpdateShaderValue(dependencyProperty);
        }

        foreach (var dependencyProperty in Samplers)
        {
            UpdateShaderValue(dependencyProperty);
        }
    }

    /// <summary>
    /// Valid indexes are 0 to 7; others throw IndexOutOfRangeException.
    /// </summary>
    internal Point4D GetConstant(int index)
    {
        return (Point4D)GetValue(Constants[index]);
    }

    internal void SetConstant(int index, Point4D value)
    {
        SetValue(Constants[index], value);
    }

    /// <summary>
    /// Valid indexes are 0 to 3.
    /// </summary>
    internal void SetSampler(int index, Brush? value)
    {
        SetValue(Samplers[index], value);
    }
}
