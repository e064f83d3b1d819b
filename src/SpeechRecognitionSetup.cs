/*
 * Sets up SpeechRecognition: two recognizers, one for the wake word and one for the language's
 * command phrases, share one set of event handlers and one audio stream from a WaveInStream. A
 * wake-word result that is confident enough stops the wake recognizer and starts a single command
 * pass. The command result is posted to the window as message 0x8603, carrying the command's
 * 1-based position or 255.
 */
using System;
using System.Speech.Recognition;
using System.Speech.AudioFormat;
using System.Globalization;
using System.Diagnostics;

partial class SpeechRecognition
{
    /// <summary>
    /// langs and CMDs are both indexed by the enum value of language, so that value must be a valid
    /// index into each; the two thresholds are percentages compared with Confidence times 100.
    /// </summary>
    public SpeechRecognition(IntPtr hWnd, SR_LANG language, IntPtr userData, int wakeupTH, int cmdTH)
    {
        this.hWnd = hWnd;
        this.language = language;
        this.userData = userData;
        this.wakeupTH = wakeupTH;
        this.cmdTH = cmdTH;
        this.cultureInfo = new CultureInfo(langs[(int)language]);
        // 16000 samples a second at 2 bytes each, mono, gives 32000 bytes a second, the rate
        // WaveInStream and the recognizers work from.
        this.audioFormat = new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono);

        // The handler fields must be set before CreateRecognizer runs, because it subscribes
        // whatever they hold, and a null field would subscribe nothing.
        this.LoadGrammarCompleted = this.OnLoadGrammarCompleted;
        this.SpeechDetected = this.OnSpeechDetected;
        this.SpeechRecognized = this.OnSpeechRecognized;
        this.SpeechRecognitionRejected = this.OnSpeechRecognitionRejected;
        this.AudioSignalProblemOccurred = this.OnAudioSignalProblemOccurred;
        this.RecognizeCompleted = this.OnRecognizeCompleted;
        this.DeviceReadyTimerEvent = this.OnDeviceReadyTimer;

        this.wakeUpRecognizer = this.CreateRecognizer(WakeUpWord);
        this.commandRecognizer = this.CreateRecognizer(CMDs[(int)language]);

        // Device change messages for hWnd arrive in the same queue the caller pumps; the returned
        // handle is kept in hDevNotify.
        this.hDevNotify = Module1.RegisterDeviceNotificationW(hWnd, IntPtr.Zero, 0);
    }

    private SpeechRecognitionEngine CreateRecognizer(string[] phrases)
    {
        var recognizer = new SpeechRecognitionEngine(this.cultureInfo);
        recognizer.LoadGrammarAsync(new Grammar(new GrammarBuilder(new Choices(phrases)) { Culture = this.cultureInfo }));
        recognizer.LoadGrammarCompleted += LoadGrammarCompleted;
        recognizer.SpeechDetected += SpeechDetected;
        recognizer.SpeechRecognized += SpeechRecognized;
        recognizer.SpeechRecognitionRejected += SpeechRecognitionRejected;
        recognizer.AudioSignalProblemOccurred += AudioSignalProblemOccurred;
        recognizer.RecognizeCompleted += RecognizeCompleted;
        // A pass that hears only silence for 5 s ends and reports an initial silence timeout.
        recognizer.InitialSilenceTimeout = TimeSpan.FromSeconds(5);
        return recognizer;
    }

    private void SetInputDevice()
    {
        this.AudioBufferQueueStream = new WaveInStream(WaveInStream.GetRecordDeviceID(3468, 36), this.audioFormat);
        // Both recognizers read this one stream, and each Read removes the bytes it returns, so
        // audio taken by one recognizer is not seen by the other.
        this.wakeUpRecognizer.SetInputToAudioStream(this.AudioBufferQueueStream, this.audioFormat);
        this.commandRecognizer.SetInputToAudioStream(this.AudioBufferQueueStream, this.audioFormat);
    }

    public unsafe void OnSpeechRecognized(object sender, SpeechRecognizedEventArgs e)
    {
        Debug.WriteLine("Recognized {0} {1}", e.Result.Confidence, e.Result.Text);

        // Confidence runs from 0 to 1. With wakeupTH 50, a result of 0.67 scores 67 and wakes the
        // command recognizer; with 70 it is ignored.
        if (sender == wakeUpRecognizer && e.Result.Confidence * 100 >= this.wakeupTH)
        {
            // The wake recognizer is cancelled before the command pass starts, so only the command
            // recognizer is meant to read the shared stream.
            wakeUpRecognizer.RecognizeAsyncCancel();
            this.commandRecognizerStarted = true;
            commandRecognizer.RecognizeAsync(RecognizeMode.Single);
        }
        else if (sender == commandRecognizer && lastCMD == 0)
        {
            // too unsure is SPEC_CMD=255.
            this.lastCMD = e.Result.Confidence * 100 >= this.cmdTH ? Array.IndexOf(CMDs[(int)language], e.Result.Text) + 1 : 255;
            // The first phrase in CMDs posts 1, and a text missing from the list gives IndexOf -1
            // and so posts 0; results that arrive while lastCMD is nonzero are ignored. lParam
            // carries the userData given to the constructor.
            Module1.PostMessageW(this.hWnd, 0x8603u, (UIntPtr)lastCMD, this.userData);
        }
    }
}
