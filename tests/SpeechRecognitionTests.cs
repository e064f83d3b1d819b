/*
 * xUnit tests drive SpeechRecognition end to end through Module1. Each case writes text audio into
 * a temporary file named after the device, pumps the messages of a fresh window, and compares the
 * command and signal-problem messages with the expected ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

public class SpeechRecognitionTests
{
    /// <summary>
    /// The file name 3468_36 is split into wMid and wPid, matching the ids the setup looks up.
    /// </summary>
    static readonly string Device = Path.Combine(Directory.CreateTempSubdirectory().FullName, "3468_36");
    /// <summary>
    /// At 32000 bytes a second, 16000 zero bytes last 0.5 s and 176000 last 5.5 s, past the 5 s
    /// initial silence timeout.
    /// </summary>
    static readonly string Pause = new string('\0', 16000), Timeout = new string('\0', 176000); // 0.5 s, 5.5 s
    /// <summary>
    /// Each Hear uses a new window number, so messages left in an earlier case's queue never reach
    /// the next case.
    /// </summary>
    static int window;

    static SpeechRecognitionTests() => Environment.SetEnvironmentVariable("WAVEIN_DIR", Path.GetDirectoryName(Device));

    /// <summary>
    /// Waits at most 15 s, so a missing message fails the test instead of hanging it.
    /// </summary>
    static Module1.MSG Next(IntPtr hWnd) =>
        Task.Run(() => { Module1.GetMessageW(out var msg, hWnd, 0, 0); return msg; }).WaitAsync(TimeSpan.FromSeconds(15)).Result;

    // Opens the module on a device that hears `audio` and pulls the device out once the expected messages came.
    static void Hear(SR_LANG language, string audio, params (uint, nuint)[] expected)
    {
        var hWnd = (IntPtr)(++window);
        using var speech = new SpeechRecognition(hWnd, language, IntPtr.Zero, 70, 80);
        speech.DevicePlugin();
        // The file appears only after registration, so the device count rises and a device arrival
        // is posted.
        File.WriteAllText(Device, audio + Pause);
        var heard = new List<(uint, nuint)>();
        for (Module1.MSG msg; (msg = Next(hWnd)).message != 0x8602 || msg.wParam != 1; )
            if (msg.message == 0x8602)
                speech.Open();
            else if (msg.message == 0x219 && msg.wParam == 0x8004)
                speech.DeviceRemove();
            else if (msg.message != 0x219)
            {
                heard.Add((msg.message, msg.wParam));
                // Deleting the file makes the polling timer post the removal, which leads to the
                // closing 0x8602 with wParam 1.
                if (heard.Count == expected.Length)
                    File.Delete(Device);
            }
        Assert.Equal(expected, heard);
    }

    [Fact]
    public void CommandAfterWakeWordPostsItsPosition()
    {
        // "vio" scores 0.5 against "Violet", which is 50, below the wake threshold of 70.
        Hear(SR_LANG.EN, "Violet\ngaming mode\nViolet\nrest mode\n" + Pause + "vio\nturn off effect\n", (0x8603, 1), (0x8603, 3));
        Hear(SR_LANG.TW, "Violeta\n休息模式\n", (0x8603, 2));
    }

    [Fact]
    public void PassWithoutCommandPosts255OnceAndListensAgain() =>
        Hear(SR_LANG.EN, "Violx\ngaming mode\n" + Timeout + "Violet\nhello\n" + Pause + "Violet\ngaming\n" + Pause +
            "Violet\n" + Timeout + "Violet\nrest mode\n", (0x8603, 255), (0x8603, 255), (0x8603, 255), (0x8603, 2));

    [Fact]
    public void LineWithoutLetterIsNoise() => Hear(SR_LANG.EN, "123\n", (0x8604, 1));

    [Fact]
    public void DisposeWithoutDevicePlugin() => new SpeechRecognition(IntPtr.Zero, SR_LANG.EN, IntPtr.Zero, 70, 80).Dispose();
}
