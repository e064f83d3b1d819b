// Stand-in for System.Speech's audio formats (System.Speech works on Windows only).
namespace System.Speech.AudioFormat;

public enum AudioBitsPerSample { Eight = 8, Sixteen = 16 }
public enum AudioChannel { Mono = 1, Stereo = 2 }

public class SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
{
    public int AverageBytesPerSecond => samplesPerSecond * (int)bitsPerSample / 8 * (int)channel;
}
