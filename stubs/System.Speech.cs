// Stand-in for System.Speech's recognizer (Windows only): it hears UTF-8 text, a zero byte as silence and a
// line as one utterance, matched against its grammars' phrases.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.Speech.Recognition;

public enum RecognizeMode { Single, Multiple }
public enum AudioSignalProblem { None, Noise }

public record Choices(params string[] Phrases);
public record GrammarBuilder(Choices Choices) { public CultureInfo Culture { get; set; } }
public record Grammar(GrammarBuilder Builder);
public record RecognitionResult(string Text, float Confidence);
public record LoadGrammarCompletedEventArgs;
public record SpeechDetectedEventArgs;
public record SpeechRecognizedEventArgs(RecognitionResult Result);
public record SpeechRecognitionRejectedEventArgs(RecognitionResult Result);
public record AudioSignalProblemOccurredEventArgs(int AudioLevel, TimeSpan AudioPosition,
    AudioSignalProblem AudioSignalProblem, TimeSpan RecognizerAudioPosition);

public class RecognizeCompletedEventArgs(bool cancelled, bool initialSilenceTimeout)
    : AsyncCompletedEventArgs(null, cancelled, null)
{
    /// <summary>
    /// Always false here; in System.Speech it reports whether babble ended the pass.
    /// </summary>
    public bool BabbleTimeout => false;
    public bool InitialSilenceTimeout => initialSilenceTimeout;
}

public class SpeechRecognitionEngine
{
    readonly List<string> phrases = new List<string>();
    Stream input;
    int bytesPerSecond;
    CancellationTokenSource pass;

    /// <summary>
    /// The culture is ignored; System.Speech throws when no installed recognizer supports it.
    /// </summary>
    public SpeechRecognitionEngine(CultureInfo culture) { }

    public TimeSpan InitialSilenceTimeout { get; set; }
    public event EventHandler<LoadGrammarCompletedEventArgs> LoadGrammarCompleted;
    public event EventHandler<SpeechDetectedEventArgs> SpeechDetected;
    public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
    public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;
    public event EventHandler<AudioSignalProblemOccurredEventArgs> AudioSignalProblemOccurred;
    public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

    public void LoadGrammarAsync(Grammar grammar)
    {
        this.phrases.AddRange(grammar.Builder.Choices.Phrases);
        // Raised before LoadGrammarAsync returns, on the caller's thread; System.Speech raises it
        // later, asynchronously.
        this.LoadGrammarCompleted?.Invoke(this, new LoadGrammarCompletedEventArgs());
    }

    public void UnloadAllGrammars() => this.phrases.Clear();

    public void SetInputToAudioStream(Stream audioSource, AudioFormat.SpeechAudioFormatInfo audioFormat)
    {
        this.input = audioSource;
        this.bytesPerSecond = audioFormat.AverageBytesPerSecond;
    }

    public void RecognizeAsync(RecognizeMode mode)
    {
        var pass = this.pass = new CancellationTokenSource();
        new Thread(() => this.Recognize(mode, pass.Token)) { IsBackground = true }.Start();
    }

    public void RecognizeAsyncCancel() => this.pass?.Cancel();

    /// <summary>
    /// Only cancels the running pass; System.Speech also releases the engine.
    /// </summary>
    public void Dispose() => this.RecognizeAsyncCancel();

    void Recognize(RecognizeMode mode, CancellationToken cancel)
    {
        var line = new List<byte>();
        var b = new byte[1];
        long read = 0, silence = 0;
        bool timedOut = false, done = false;
        while (!done && !cancel.IsCancellationRequested && this.input.Read(b, 0, 1) == 1)
        {
            read++;
            if (b[0] == 0)
                done = timedOut = this.InitialSilenceTimeout > TimeSpan.Zero && this.Time(++silence) >= this.InitialSilenceTimeout;
            else if (b[0] != '\n')
            {
                if (line.Count == 0)
                    this.SpeechDetected?.Invoke(this, new SpeechDetectedEventArgs());
                line.Add(b[0]);
            }
            else
            {
                silence = 0;
                done = this.Hear(Encoding.UTF8.GetString(line.ToArray()), this.Time(read)) && mode == RecognizeMode.Single;
                line.Clear();
            }
        }
        this.RecognizeCompleted?.Invoke(this, new RecognizeCompletedEventArgs(cancel.IsCancellationRequested, timedOut));
    }

    TimeSpan Time(long bytes) => TimeSpan.FromSeconds((double)bytes / this.bytesPerSecond);

    bool Hear(string text, TimeSpan position)
    {
        if (!text.Any(char.IsLetter))
        {
            this.AudioSignalProblemOccurred?.Invoke(this,
                new AudioSignalProblemOccurredEventArgs(0, position, AudioSignalProblem.Noise, position));
            return false;
        }
        var best = this.phrases.Select(p => new RecognitionResult(p, Match(p, text))).MaxBy(r => r.Confidence);
        if (best.Confidence >= 0.5f)
            this.SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(best));
        else
            this.SpeechRecognitionRejected?.Invoke(this, new SpeechRecognitionRejectedEventArgs(best));
        return true;
    }

    /// <summary>
    /// Confidence is the share of leading characters that match, ignoring case: "vio" against
    /// "Violet" gives 3 / 6 = 0.5. It is not an acoustic score.
    /// </summary>
    static float Match(string phrase, string heard)
    {
        int n = 0;
        while (n < phrase.Length && n < heard.Length && char.ToLowerInvariant(phrase[n]) == char.ToLowerInvariant(heard[n]))
            n++;
        return (float)n / Math.Max(phrase.Length, heard.Length);
    }
}
