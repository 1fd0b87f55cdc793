// Stand-in for the Sherpa-ONNX C# API (NuGet org.k2fsa.sherpa.onnx, namespace SherpaOnnx), which is not served here.
// It declares only the members Lorsabex.Core.Asr.SherpaOnnxEngine uses. There is no native recognizer behind it:
// creating an OfflineRecognizer fails the way a missing native runtime does, so the engine reports a model-load error.
namespace SherpaOnnx;

public struct OfflineTransducerModelConfig
{
    public OfflineTransducerModelConfig()
    {
    }

    public string Encoder = string.Empty;
    public string Decoder = string.Empty;
    public string Joiner = string.Empty;
}

public struct OfflineParaformerModelConfig
{
    public OfflineParaformerModelConfig()
    {
    }

    public string Model = string.Empty;
}

public struct OfflineModelConfig
{
    public OfflineModelConfig()
    {
    }

    public OfflineTransducerModelConfig Transducer = new();
    public OfflineParaformerModelConfig Paraformer = new();
    public string Tokens = string.Empty;
    public int NumThreads = 1;
    public int Debug;
    public string Provider = "cpu";
    public string ModelType = string.Empty;
}

public struct FeatureConfig
{
    public FeatureConfig()
    {
    }

    public int SampleRate = 16000;
    public int FeatureDim = 80;
}

public struct OfflineRecognizerConfig
{
    public OfflineRecognizerConfig()
    {
    }

    public FeatureConfig FeatConfig = new();
    public OfflineModelConfig ModelConfig = new();
    public string DecodingMethod = "greedy_search";
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; internal set; } = string.Empty;
}

public sealed class OfflineStream : IDisposable
{
    private readonly List<float> _samples = new();

    public OfflineRecognizerResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples) => _samples.AddRange(samples);

    public void Dispose() => _samples.Clear();
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        throw new DllNotFoundException(
            $"The Sherpa-ONNX native runtime is not available in this build (provider '{config.ModelConfig.Provider}').");
    }

    public OfflineStream CreateStream() => new();

    public void Decode(IEnumerable<OfflineStream> streams)
    {
    }

    public void Dispose()
    {
    }
}
