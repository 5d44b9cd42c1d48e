// Stands in for Photon Voice's local voice pipeline: a captured frame goes through each added
// post-processor before it would be sent.
using System;
using System.Collections.Generic;

namespace Photon.Voice;

public interface IProcessor<T> : IDisposable
{
    T[] Process(T[] buf);
}

public struct VoiceInfo
{
    public int SamplingRate { get; set; }
    public int Channels { get; set; }
}

public class LocalVoice
{
    public VoiceInfo Info { get; protected set; }
}

public class LocalVoiceFramed<T> : LocalVoice
{
    readonly List<IProcessor<T>> processors = new();

    public LocalVoiceFramed(VoiceInfo info) { Info = info; }

    public void AddPostProcessor(params IProcessor<T>[] processors) => this.processors.AddRange(processors);

    /// <summary>One captured frame through the processors; returns what would be sent.</summary>
    public T[] PushData(T[] frame)
    {
        foreach (var p in processors) frame = p.Process(frame);
        return frame;
    }
}
