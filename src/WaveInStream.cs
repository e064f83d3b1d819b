/*
 * Turns a winmm wave-in device into a read-only, non-seekable Stream. Four native buffers of 100
 * ms each circulate between the device and the callback, which queues each filled buffer and,
 * while recording, hands the header back to the device. Read blocks until a buffer is queued, then
 * returns bytes from the oldest one. Close stops recording, frees the native buffers and wakes
 * waiting readers, so that Read returns 0 from then on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.AudioFormat;
using System.Threading;

unsafe class WaveInStream : Stream
{
    IntPtr hWaveIn;
    /// <summary>
    /// Each header owns its own native buffer; both are allocated in the constructor and freed only
    /// in Close.
    /// </summary>
    Module1.WAVEHDR*[] headers = new Module1.WAVEHDR*[4];
    /// <summary>
    /// Holding the delegate in a field keeps it reachable for as long as the device may call it.
    /// </summary>
    Module1.WaveInProc callback;
    Queue<SampleBuffer> queue = new Queue<SampleBuffer>();
    /// <summary>
    /// recording decides whether the callback hands buffers back to the device; closed lets a
    /// waiting Read end with 0. Close changes both under the queue lock.
    /// </summary>
    bool recording, closed;

    /// <summary>
    /// Returns the index of the first device whose wMid and wPid match, or -1 when no device does.
    /// </summary>
    public static int GetRecordDeviceID(int mid, int pid)
    {
        var caps = new Module1.WAVEINCAPSW();
        for (uint i = 0; i < Module1.waveInGetNumDevs(); i++)
            if (Module1.waveInGetDevCapsW(i, ref caps) == 0 && caps.wMid == mid && caps.wPid == pid)
                return (int)i;
        return -1;
    }

    public WaveInStream(int deviceID, SpeechAudioFormatInfo format)
    {
        var wfx = new Module1.WAVEFORMATEX { nAvgBytesPerSec = (uint)format.AverageBytesPerSecond };
        this.callback = this.OnWaveIn;
        Module1.waveInOpen(out this.hWaveIn, (uint)deviceID, ref wfx, this.callback, IntPtr.Zero, 0x30000u); // CALLBACK_FUNCTION
        // At 32000 bytes a second, this gives 3200 bytes per buffer.
        uint length = (uint)format.AverageBytesPerSecond / 10; // 100 ms a buffer
        for (int i = 0; i < this.headers.Length; i++)
        {
            var h = this.headers[i] = (Module1.WAVEHDR*)Module1.@new((ulong)sizeof(Module1.WAVEHDR));
            *h = new Module1.WAVEHDR { lpData = (byte*)Module1.@new(length), dwBufferLength = length };
            // Every header is queued with the device at once, so recording starts with all four
            // buffers waiting.
            Module1.waveInAddBuffer(this.hWaveIn, h);
        }
    }

    public void StartRecord()
    {
        // recording is set before the device starts, so the first filled buffers are handed back
        // to it.
        this.recording = true;
        Module1.waveInStart(this.hWaveIn);
    }

    void OnWaveIn(IntPtr hwi, uint uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
    {
        var h = (Module1.WAVEHDR*)dwParam1;
        // Other messages, and buffers with nothing recorded, are ignored and not handed back.
        if (uMsg != 0x3C0u || h->dwBytesRecorded == 0) // WIM_DATA
            return;
        lock (this.queue)
        {
            this.queue.Enqueue(new SampleBuffer(h->lpData, (int)h->dwBytesRecorded));
            // PulseAll wakes every Read waiting for data.
            Monitor.PulseAll(this.queue);
            if (this.recording)
                Module1.waveInAddBuffer(hwi, h);
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (this.queue)
        {
            // The loop recheck is needed because Wait can return while the queue is still empty;
            // the only way out without data is closed.
            while (this.queue.Count == 0)
            {
                if (this.closed)
                    return 0;
                Monitor.Wait(this.queue);
            }
            var sample = this.queue.Peek();
            // n is at most what is left of the oldest buffer, so it can be less than count; a
            // buffer is dequeued and disposed only once it has been read to the end.
            int n = sample.Read(buffer, offset, count);
            if (sample.offset == sample.length)
                this.queue.Dequeue().Dispose();
            return n;
        }
    }

    public override void Flush()
    {
        // Drops every unread buffer. The lock is reentrant, so Close can call this while already
        // holding it.
        lock (this.queue)
            while (this.queue.Count > 0)
                this.queue.Dequeue().Dispose();
    }

    // The reset runs outside the queue lock: it waits for a callback in progress, which takes that lock.
    public override void Close()
    {
        // recording is cleared first, so callbacks that still run do not hand headers back to the
        // device.
        lock (this.queue)
            this.recording = false;
        Module1.waveInReset(this.hWaveIn);
        Module1.waveInClose(this.hWaveIn);
        // The buffers are freed only after the device has been reset and closed.
        foreach (var h in this.headers)
        {
            Module1.delete(h->lpData);
            Module1.delete(h);
        }
        lock (this.queue)
        {
            this.closed = true;
            this.Flush();
            // Wakes a Read blocked in Wait; with closed set and the queue empty, that Read returns
            // 0.
            Monitor.PulseAll(this.queue);
        }
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
