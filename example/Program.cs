/*
 * Console host: builds a SpeechRecognition on a fixed window handle, with the language from the
 * first argument (EN when none), then pumps that handle's messages and prints commands, signal
 * problems and device state until a device-removed message ends the loop.
 */
using System;
using System.Speech.Recognition;

var hWnd = (IntPtr)1;
var language = args.Length > 0 ? Enum.Parse<SR_LANG>(args[0], true) : SR_LANG.EN;
var speech = new SpeechRecognition(hWnd, language, IntPtr.Zero, 50, 60);
speech.DevicePlugin();
while (Module1.GetMessageW(out var msg, hWnd, 0, 0) != 0)
{
    if (msg.message == 0x219 && msg.wParam == 0x8004) // WM_DEVICECHANGE, DBT_DEVICEREMOVECOMPLETE
        speech.DeviceRemove();
    else if (msg.message == 0x8602 && msg.wParam == 0)
    {
        Console.WriteLine("Device ready: say \"Violet\", then a command.");
        speech.Open();
    }
    else if (msg.message == 0x8603)
        Console.WriteLine(msg.wParam == 255 ? "No command understood." : $"Command {msg.wParam}");
    else if (msg.message == 0x8604)
        Console.WriteLine($"Audio signal problem: {(AudioSignalProblem)msg.wParam}");
    else if (msg.message == 0x8602)
    {
        Console.WriteLine("Device removed.");
        speech.Dispose();
        break;
    }
}
