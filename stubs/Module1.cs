// Stand-in for user32, winmm and the C++ runtime: windows are message queues, record devices the files named
// MID_PID in WAVEIN_DIR, each heard in real time, then silence.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

static unsafe class Module1
{
    public struct MSG { public uint message; public UIntPtr wParam; public IntPtr lParam; }
    public struct WAVEINCAPSW { public ushort wMid, wPid; }
    public struct WAVEFORMATEX { public uint nAvgBytesPerSec; }
    public struct WAVEHDR { public byte* lpData; public uint dwBufferLength, dwBytesRecorded; }
    public delegate void WaveInProc(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

    record WaveIn(FileStream File, uint BytesPerSecond, WaveInProc Callback, IntPtr Instance)
    {
        public Queue<IntPtr> Added = new Queue<IntPtr>();
        public bool Started;
    }

    static readonly ConcurrentDictionary<IntPtr, BlockingCollection<MSG>> queues = new();

    static BlockingCollection<MSG> Queue(IntPtr hWnd) => queues.GetOrAdd(hWnd, _ => new BlockingCollection<MSG>());

    static string[] Devices()
    {
        string dir = Environment.GetEnvironmentVariable("WAVEIN_DIR");
        return Directory.Exists(dir) ? Directory.GetFiles(dir).Order(StringComparer.Ordinal).ToArray() : [];
    }

    static WaveIn Device(IntPtr hwi) => (WaveIn)GCHandle.FromIntPtr(hwi).Target;

    public static void* @new(ulong size) => (void*)Marshal.AllocHGlobal((nint)size);

    public static void delete(void* p) => Marshal.FreeHGlobal((IntPtr)p);

    public static int PostMessageW(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam)
    {
        Queue(hWnd).Add(new MSG { message = Msg, wParam = wParam, lParam = lParam });
        return 1;
    }

    /// <summary>
    /// The filter range is ignored and the result is always 1; user32 returns 0 on WM_QUIT, but
    /// here the call only blocks until a message is posted.
    /// </summary>
    public static int GetMessageW(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        lpMsg = Queue(hWnd).Take();
        return 1;
    }

    public static IntPtr RegisterDeviceNotificationW(IntPtr hRecipient, IntPtr NotificationFilter, uint Flags)
    {
        int count = Devices().Length;
        var timer = new Timer(_ =>
        {
            int now = Devices().Length;
            if (now != count) // WM_DEVICECHANGE: DBT_DEVICEARRIVAL or DBT_DEVICEREMOVECOMPLETE
                PostMessageW(hRecipient, 0x219u, (UIntPtr)(now > count ? 0x8000u : 0x8004u), IntPtr.Zero);
            count = now;
        }, null, 100, 100);
        return GCHandle.ToIntPtr(GCHandle.Alloc(timer));
    }

    public static int UnregisterDeviceNotification(IntPtr Handle)
    {
        var handle = GCHandle.FromIntPtr(Handle);
        ((Timer)handle.Target).Dispose();
        handle.Free();
        return 1;
    }

    public static uint waveInGetNumDevs() => (uint)Devices().Length;

    /// <summary>
    /// An index out of range throws here, where winmm returns a nonzero error code.
    /// </summary>
    public static uint waveInGetDevCapsW(UIntPtr uDeviceID, ref WAVEINCAPSW pwic)
    {
        var ids = Path.GetFileName(Devices()[uDeviceID]).Split('_');
        pwic.wMid = ushort.Parse(ids[0]);
        pwic.wPid = ushort.Parse(ids[1]);
        return 0;
    }

    public static uint waveInOpen(out IntPtr phwi, uint uDeviceID, ref WAVEFORMATEX pwfx, WaveInProc dwCallback, IntPtr dwInstance, uint fdwOpen)
    {
        var device = new WaveIn(File.OpenRead(Devices()[uDeviceID]), pwfx.nAvgBytesPerSec, dwCallback, dwInstance);
        phwi = GCHandle.ToIntPtr(GCHandle.Alloc(device));
        return 0;
    }

    public static uint waveInAddBuffer(IntPtr hwi, WAVEHDR* pwh)
    {
        var w = Device(hwi);
        lock (w)
            w.Added.Enqueue((IntPtr)pwh);
        return 0;
    }

    public static uint waveInStart(IntPtr hwi)
    {
        var w = Device(hwi);
        w.Started = true;
        new Thread(() =>
        {
            for (int ms = 10; ; Thread.Sleep(ms))
                lock (w)
                {
                    if (!w.Started)
                        return;
                    if (!w.Added.TryDequeue(out var p))
                        continue;
                    var h = (WAVEHDR*)p;
                    var data = new Span<byte>(h->lpData, (int)h->dwBufferLength);
                    data[w.File.ReadAtLeast(data, data.Length, false)..].Clear();
                    ms = (int)(1000L * h->dwBufferLength / w.BytesPerSecond);
                    h->dwBytesRecorded = h->dwBufferLength;
                    w.Callback(hwi, 0x3C0u, w.Instance, (IntPtr)h, IntPtr.Zero); // WIM_DATA
                }
        }) { IsBackground = true }.Start();
        return 0;
    }

    /// <summary>
    /// Queued buffers are dropped without a callback; winmm instead returns each pending buffer to
    /// the application, marked done.
    /// </summary>
    public static uint waveInReset(IntPtr hwi)
    {
        var w = Device(hwi);
        lock (w)
        {
            w.Started = false;
            w.Added.Clear();
        }
        return 0;
    }

    public static uint waveInClose(IntPtr hwi)
    {
        Device(hwi).File.Dispose();
        GCHandle.FromIntPtr(hwi).Free();
        return 0;
    }
}
