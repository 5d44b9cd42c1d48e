/*
 * Builds the offline keyword spotter and the BPE keyword encoder from the model folder and keeps
 * them in static fields for the listener thread. Start runs once, on the load thread in
 * Speech.Load. The spotter is given fixed model paths, 16 kHz and 80-feature input, one CPU
 * thread, the current boost and threshold, and a default keyword buffer. The words actually
 * listened for are compiled per stream in Listener.BuildStream.
 */
using SherpaOnnx;

namespace Magic
{
    // The recognition engine and the model.
    internal static class Engine
    {
        /// <summary>
        /// Assigned only by Start. From then on only the listener thread decodes with it.
        /// </summary>
        public static KeywordSpotter Spotter;
        public static KeywordEncoder Encoder;

        /// <summary>
        /// Spotter-wide default keyword buffer, passed together with its own character length.
        /// </summary>
        const string Placeholder = "Z Q Z Q Z Q Z Q @init";

        // sherpa-onnx.dll is resolved by ours in Speech.ResolveFrom.
        // NoInlining keeps the engine's wrapper assembly behind that resolver even if
        // anything larger ever loads it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Start(string modelDir)
        {
            string tokens = System.IO.Path.Combine(modelDir, "tokens.txt");
            var config = new KeywordSpotterConfig();
            // the model is 16 kHz, 80 features
            config.FeatConfig.SampleRate = 16000;
            config.FeatConfig.FeatureDim = 80;
            config.ModelConfig.Transducer.Encoder = System.IO.Path.Combine(modelDir,
                "encoder-epoch-12-avg-2-chunk-16-left-64.int8.onnx");
            config.ModelConfig.Transducer.Decoder = System.IO.Path.Combine(modelDir,
                "decoder-epoch-12-avg-2-chunk-16-left-64.onnx");
            config.ModelConfig.Transducer.Joiner = System.IO.Path.Combine(modelDir,
                "joiner-epoch-12-avg-2-chunk-16-left-64.int8.onnx");
            config.ModelConfig.Tokens = tokens;
            config.ModelConfig.Provider = "cpu";
            config.ModelConfig.NumThreads = 1;
            // Spotter-wide defaults only. Every keyword line built in Listener.BuildStream carries
            // its own boost and threshold, and a change to either rebuilds the stream.
            config.KeywordsScore = Plugin.VoiceBoost.Value;
            config.KeywordsThreshold = Plugin.VoiceThreshold.Value;
            config.KeywordsBuf = Placeholder;
            config.KeywordsBufSize = Placeholder.Length;

            Encoder = new KeywordEncoder(tokens, System.IO.Path.Combine(modelDir, "bpe.model"));
            Spotter = new KeywordSpotter(config);
        }
    }
}
