/*
 * Runs a two-stage voice control: a wake-up recognizer listens continuously, and a command
 * recognizer handles one command session. OnRecognizeCompleted restarts the wake-up engine after
 * timeouts and after every command session while Enabled is set. Device presence is polled every
 * 100 ms after DevicePlugin. Status reaches the window hWnd through PostMessageW: 0x8602 for
 * device ready or removed, 0x8603 for command rejection, and 0x8604 for audio problems. Open needs
 * DeviceAttached to be set. Close cancels both engines and drops the audio stream, and Dispose
 * runs Cleanup to unhook handlers and dispose the engines.
 */
#define DEBUG
using System;
using System.Text;
using System.Speech.Recognition;
using System.Timers;
using System.Threading;
using System.Globalization;
using System.Diagnostics;

#region Speech Recognition Module

enum SR_LANG { TW=0, EN=1 };

partial class SpeechRecognition : IDisposable
{
    /// <summary>
    /// Entries in langs and CMDs follow SR_LANG's order: index 0 is zh-TW and index 1 is en-US.
    /// </summary>
    static string[] langs = { "zh-TW", "en-US" };
    static string[] WakeUpWord = { "Violet", "byebye","Violeta","whyolet","gaiolet","vi","vio","vai","vaio" };
    static string[] twCMD = { "遊戲模式", "休息模式", "關閉特效" };
    static string[] enCMD = { "gaming mode", "rest mode", "turn off effect" };
    /// <summary>
    /// twCMD and enCMD list the same commands in matching positions, for example index 1 is 休息模式
    /// and "rest mode".
    /// </summary>
    static string[][] CMDs = { twCMD, enCMD };

    SR_LANG language;
    IntPtr hWnd;
    IntPtr hDevNotify;
    IntPtr userData;
    CultureInfo cultureInfo;
    bool wakeUpRecognizerStarted = false, commandRecognizerStarted = false;
    bool Enabled;
    bool DeviceAttached = false;
    int wakeupTH,cmdTH;
    /// <summary>
    /// lastCMD is 0 while a command session has produced no result. The value 255 marks a rejection
    /// already posted, which stops OnRecognizeCompleted from posting a second 255 for the same
    /// session.
    /// </summary>
    int lastCMD=0;

    SpeechRecognitionEngine wakeUpRecognizer;
    SpeechRecognitionEngine commandRecognizer;

    EventHandler<LoadGrammarCompletedEventArgs> LoadGrammarCompleted;
    EventHandler<SpeechDetectedEventArgs> SpeechDetected;
    EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
    EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;
    EventHandler<AudioSignalProblemOccurredEventArgs> AudioSignalProblemOccurred;
    EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;
    System.Timers.Timer DeviceReadyTimer;
    ElapsedEventHandler DeviceReadyTimerEvent;

    WaveInStream AudioBufferQueueStream;
    System.Speech.AudioFormat.SpeechAudioFormatInfo audioFormat;

    /// <summary>
    /// Close runs first so both engines are cancelled and the stream closed before handlers are
    /// detached and the engines disposed. Each engine is touched only if it was created.
    /// </summary>
    unsafe private void Cleanup()
    {
        this.Close();

        // Unregister device notifications.
        Module1.UnregisterDeviceNotification(this.hDevNotify);

        // Cleanup
        if (wakeUpRecognizer != null)
        {
            wakeUpRecognizer.LoadGrammarCompleted -= LoadGrammarCompleted;
            wakeUpRecognizer.SpeechDetected -= SpeechDetected;
            wakeUpRecognizer.SpeechRecognized -= SpeechRecognized;
            wakeUpRecognizer.SpeechRecognitionRejected -= SpeechRecognitionRejected;
            wakeUpRecognizer.AudioSignalProblemOccurred -= AudioSignalProblemOccurred;
            wakeUpRecognizer.UnloadAllGrammars();
            wakeUpRecognizer.Dispose();
        }
        if (commandRecognizer != null)
        {
            commandRecognizer.LoadGrammarCompleted -= LoadGrammarCompleted;
            commandRecognizer.SpeechDetected -= SpeechDetected;
            commandRecognizer.SpeechRecognized -= SpeechRecognized;
            commandRecognizer.SpeechRecognitionRejected -= SpeechRecognitionRejected;
            commandRecognizer.AudioSignalProblemOccurred -= AudioSignalProblemOccurred;
            commandRecognizer.UnloadAllGrammars();
            commandRecognizer.Dispose();
        }
        if (DeviceReadyTimer != null)
        {
            DeviceReadyTimer.Stop();
            DeviceReadyTimer.Dispose();
        }
    }

#endregion Speech Recognition Module


    #region Select Device Plugin in
    private unsafe void OnDeviceReadyTimer(Object source, ElapsedEventArgs e)
    {
        // The timer is disabled during the check so ticks cannot overlap. It is re-enabled only
        // when no device is found, so polling continues until one appears and then posts wParam 0.
        DeviceReadyTimer.Enabled = false;

        if (WaveInStream.GetRecordDeviceID(3468, 36) >= 0)
        {
            this.DeviceAttached = true;
            // device ready message
            Module1.PostMessageW(this.hWnd, 0x8602u, (UIntPtr)0, this.userData);
        }
        else
            this.DeviceReadyTimer.Enabled = true;
    }

    /// <summary>
    /// The timer is created once and reused on later calls. It gets whatever handler
    /// DeviceReadyTimerEvent holds at that first call.
    /// </summary>
    public void DevicePlugin()
    {
        // Create 0.1s timer to check record device is ready.
        if (this.DeviceReadyTimer == null)
        {
            this.DeviceReadyTimer = new System.Timers.Timer(100);
            this.DeviceReadyTimer.Elapsed += DeviceReadyTimerEvent;
            this.DeviceReadyTimer.AutoReset = true;
        }

        this.DeviceReadyTimer.Enabled = true;
    }

    public unsafe void DeviceRemove()
    {
        if (this.Enabled)
            this.Close();

        // record device removed.
        this.DeviceAttached = false;
        // This is the same message code as the ready notice, but with wParam 1, which tells the
        // receiver the device was removed.
        Module1.PostMessageW(this.hWnd, 0x8602u, (UIntPtr)1, this.userData);
    }

    #endregion

    /// <summary>
    /// Nothing happens until the device is attached. SetInputDevice and StartRecord come before
    /// RecognizeAsync so the engine has audio. Multiple mode keeps it recognizing until it is
    /// cancelled or times out.
    /// </summary>
    public void Open()
    {
        if (this.DeviceAttached)
        {
            this.Enabled = true;
            if (this.wakeUpRecognizerStarted == false)
            {
                this.SetInputDevice();

                this.AudioBufferQueueStream.StartRecord();

                // Start RecognizeAsync Wakeup Engine
                this.wakeUpRecognizer.RecognizeAsync(RecognizeMode.Multiple);
                this.wakeUpRecognizerStarted = true;
            }
        }
    }

    public void Close()
    {
        // Enabled is cleared before the engines are cancelled. The RecognizeCompleted events that
        // the cancel raises then find Enabled false and do not restart listening.
        DeviceReadyTimer?.Enabled = false;

        this.Enabled = false;
        if (this.wakeUpRecognizerStarted)
        {
            wakeUpRecognizer.RecognizeAsyncCancel();
            this.wakeUpRecognizerStarted = false;
        }
        if (this.commandRecognizerStarted)
        {
            commandRecognizer.RecognizeAsyncCancel();
            this.commandRecognizerStarted = false;
        }
        if (this.AudioBufferQueueStream != null)
        {
            this.AudioBufferQueueStream.Close();
            // Because the stream is nulled here, it must be assigned again before Open calls
            // StartRecord.
            this.AudioBufferQueueStream = null;
        }
    }

    #region  Event functions

    public void OnLoadGrammarCompleted(object sender, LoadGrammarCompletedEventArgs e)
    {
    }

    public void OnSpeechDetected(object sender, SpeechDetectedEventArgs e)
    {
    }

    //This is called when Rejected
    public unsafe void OnSpeechRecognitionRejected(object sender, SpeechRecognitionRejectedEventArgs e)
    {
        Debug.WriteLine("Recognized reject {0} {1}", e.Result.Confidence, e.Result.Text);

        // command reject indecate with SPEC_CMD=255. 
        if (sender == commandRecognizer && lastCMD == 0)
        {
            this.lastCMD = 255;
            Module1.PostMessageW(this.hWnd, 0x8603u, (UIntPtr)255, this.userData);
        }
    }

    public unsafe void OnAudioSignalProblemOccurred(object sender, AudioSignalProblemOccurredEventArgs e)
    {
        System.Text.StringBuilder diagnosticInfo = new System.Text.StringBuilder();
        diagnosticInfo.AppendLine("Audio signal problem information:");
        diagnosticInfo.AppendFormat(
          " Audio level:               {0}\n" +
          " Audio position:            {1}\n" +
          " Audio signal problem:      {2}\n" +
          " Recognition engine audio position: {3}",
          e.AudioLevel,
          e.AudioPosition,
          e.AudioSignalProblem,
          e.RecognizerAudioPosition);

        // The AudioSignalProblem value is passed as wParam. The longer diagnostic text goes only
        // to Debug output.
        Module1.PostMessageW(this.hWnd, 0x8604u, (UIntPtr)e.AudioSignalProblem, this.userData);

        Debug.WriteLine(diagnosticInfo.ToString());
    }

    // RecognizeCompleted -> Key word recognize timed out -> keyword recognizer listens again
    //                 OR   Command recognize completed  -> Recovery keyword recognizer
    public unsafe void OnRecognizeCompleted(object sender, RecognizeCompletedEventArgs e)
    {
        // The wake-up engine restarts only on a babble or initial-silence timeout while Enabled is
        // set. Any other completion, such as a cancel, leaves it stopped.
        if (sender == wakeUpRecognizer)
        {
            wakeUpRecognizerStarted = false;

            if (Enabled)
            {
                if (e.BabbleTimeout || e.InitialSilenceTimeout)
                {
                    // keyword recognzier try to listen again.
                    wakeUpRecognizerStarted = true;
                    wakeUpRecognizer.RecognizeAsync(RecognizeMode.Multiple);
                }
            }
        }
        else if (sender == commandRecognizer)
        {
            commandRecognizerStarted = false;

            if (Enabled)
            {
                if(lastCMD==0)
                {
                    // A session that ended by timeout, cancel or error with no command result is
                    // reported as 255, unless a rejection already set lastCMD.
                    if (e.BabbleTimeout || e.InitialSilenceTimeout || e.Cancelled || e.Error!=null)
                    {
                        Debug.WriteLine("Dong:{0} {1} {2} {3} ", e.BabbleTimeout, e.InitialSilenceTimeout, e.Cancelled, e.Error);

                        // command reject indecate with SPEC_CMD=255. 
                        Module1.PostMessageW(this.hWnd, 0x8603u, (UIntPtr)255, this.userData);
                    }
                }
                // lastCMD is reset whatever the outcome, so the next command session starts clean.
                // The flush and restart that follow always return control to wake-word listening.
                lastCMD = 0;

                this.AudioBufferQueueStream.Flush();

                // turn on keyword recognzier.
                Debug.WriteLine("Start Wake word listen.");
                wakeUpRecognizerStarted = true;
                wakeUpRecognizer.RecognizeAsync(RecognizeMode.Multiple);
            }
        }
    }

    #endregion  Event functions


    protected virtual void Dispose(bool disposing)
    {
        // Cleanup runs only on explicit disposal, never from a finalizer.
        if (disposing)            // Explicit disposal.
        {
            this.Cleanup();
        }
        // Else, we are being finalized by the GC.  No managed objects are 
        // still accessible so we are limited to releasing unmanaged resources.
        // There are none.
    }

    /// <summary>
    /// Each call runs Cleanup through Dispose(true), then tells the GC to skip finalization.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

}
