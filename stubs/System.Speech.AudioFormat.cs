// Stand-in for System.Speech's audio formats (Windows only).
namespace System.Speech.AudioFormat;

/// <summary>
/// System.Speech also defines Eight here, and Stereo in AudioChannel.
/// </summary>
public enum AudioBitsPerSample { Sixteen = 16 }
public enum AudioChannel { Mono = 1 }

public class SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
{
    public int AverageBytesPerSecond => samplesPerSecond * (int)bitsPerSample / 8 * (int)channel;
}
