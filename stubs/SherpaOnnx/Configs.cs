// Stand-in for the sherpa-onnx .NET wrapper's config structs (only the fields the callers set).
namespace SherpaOnnx;

public struct FeatureConfig
{
    public FeatureConfig() { }
    public int SampleRate = 16000;
    public int FeatureDim = 80;
}

public struct OnlineTransducerModelConfig
{
    public OnlineTransducerModelConfig() { }
    public string Encoder = "";
    public string Decoder = "";
    public string Joiner = "";
}

public struct OnlineModelConfig
{
    public OnlineModelConfig() { }
    public OnlineTransducerModelConfig Transducer = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string Provider = "cpu";
}

public struct OnlineRecognizerConfig
{
    public OnlineRecognizerConfig() { }
    public OnlineModelConfig ModelConfig = new();
}

public struct KeywordSpotterConfig
{
    public KeywordSpotterConfig() { }
    public FeatureConfig FeatConfig = new();
    public OnlineModelConfig ModelConfig = new();
    public float KeywordsScore = 1.0f;
    public float KeywordsThreshold = 0.25f;
    public string KeywordsFile = "";
    public string KeywordsBuf = "";
    public int KeywordsBufSize;
}

public struct OfflineTransducerModelConfig
{
    public OfflineTransducerModelConfig() { }
    public string Encoder = "";
    public string Decoder = "";
    public string Joiner = "";
}

public struct OfflineModelConfig
{
    public OfflineModelConfig() { }
    public OfflineTransducerModelConfig Transducer = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string ModelType = "";
}

public struct OfflineRecognizerConfig
{
    public OfflineRecognizerConfig() { }
    public OfflineModelConfig ModelConfig = new();
}

public struct SileroVadModelConfig
{
    public SileroVadModelConfig() { }
    public string Model = "";
    public float Threshold = 0.5f;
}

public struct VadModelConfig
{
    public VadModelConfig() { }
    public SileroVadModelConfig SileroVad = new();
    public int NumThreads = 1;
}

public struct OfflineTtsKokoroModelConfig
{
    public OfflineTtsKokoroModelConfig() { }
    public string Model = "";
    public string Voices = "";
    public string Tokens = "";
    public string DataDir = "";
}

public struct OfflineTtsModelConfig
{
    public OfflineTtsModelConfig() { }
    public OfflineTtsKokoroModelConfig Kokoro = new();
    public int NumThreads = 1;
}

public struct OfflineTtsConfig
{
    public OfflineTtsConfig() { }
    public OfflineTtsModelConfig Model = new();
}

internal static class ModelFiles
{
    /// <summary>The native library fails to load a model whose file is absent; the stand-in throws instead.</summary>
    public static void Require(params string[] paths)
    {
        foreach (var path in paths)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Model file not found.", path);
        }
    }
}
