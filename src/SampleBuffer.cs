/*
 * Copies a block of unmanaged bytes into its own allocation when constructed, then hands them out
 * in order through Read, which moves an internal cursor forward. Disposal returns the allocation
 * through Module1.delete.
 */
using System;
using System.Runtime.InteropServices;

class SampleBuffer : IDisposable
{
    unsafe
    byte* m_buffer;

    public int length;
    public int offset;
    public int bufferLength;

    unsafe
    public SampleBuffer(byte* data, int length)
    {
        // The copy lives in memory from Module1.@new and is freed by Module1.delete in Dispose, so
        // the caller's data pointer need not outlive this object.
        m_buffer = (byte*)Module1.@new((ulong)length);
        Buffer.MemoryCopy(data, m_buffer, length, length);
        this.length = this.bufferLength = length;
    }

    unsafe
    public int Read(byte[] buffer, int offset, int count)
    {
        // The count is clamped to the bytes left. For example, with length 100, offset 90 and
        // count 32, n is 10; after that, each call returns 0.
        int n = Math.Min(count, this.length - this.offset);
        Marshal.Copy((IntPtr)(m_buffer + this.offset), buffer, offset, n);
        this.offset += n;
        return n;
    }

    unsafe
    private void delete()
    {
        Module1.delete(m_buffer);
    }

    // dispose
    virtual unsafe protected void Dispose( bool disposing )
    {
        if( disposing )        // Explicit disposal.
        {
            Module1.delete(m_buffer);
            m_buffer = null;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
