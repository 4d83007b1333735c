// Stand-in for the C runtime and Win32 calls that Module1 makes. Module1 keeps pointers in 32-bit
// fields, so this heap hands out blocks from one region mapped below 2 GB.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal partial class Module1
{
    const int HeapSize = 64 << 20;
    static readonly object heapLock = new object();
    static readonly IntPtr heapBase = MapHeap();
    static long heapTop;
    static readonly List<IntPtr> freeBlocks = new List<IntPtr>();
    static readonly Dictionary<long, object> locks = new Dictionary<long, object>();

    [DllImport("libc")]
    static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

    static IntPtr MapHeap()
    {
        // Readable and writable, private and anonymous. The address is only a hint, so it is checked.
        IntPtr region = mmap((IntPtr)0x10000000, (UIntPtr)HeapSize, 3, 0x22, -1, IntPtr.Zero);
        if (region != (IntPtr)0x10000000)
        {
            throw new InvalidOperationException("The heap could not be mapped at 0x10000000, below 2 GB.");
        }
        return region;
    }

    /// <summary>
    /// Each block keeps its size in the 8 bytes before it. A freed block that is big enough is
    /// reused; otherwise the block is cut from the end of the region, or null when that is full.
    /// </summary>
    internal static unsafe void* calloc(uint count, uint size)
    {
        ulong bytes = ((ulong)count * size + 7) & ~7ul;
        lock (heapLock)
        {
            int index = freeBlocks.FindIndex(freed => *((ulong*)freed - 1) >= bytes);
            byte* block;
            if (index >= 0)
            {
                block = (byte*)freeBlocks[index];
                freeBlocks.RemoveAt(index);
            }
            else
            {
                if ((ulong)heapTop + 8 + bytes > HeapSize)
                {
                    return null;
                }
                block = (byte*)heapBase + heapTop + 8;
                *((ulong*)block - 1) = bytes;
                heapTop += 8 + (long)bytes;
            }
            for (ulong offset = 0; offset < bytes; offset++)
            {
                block[offset] = 0;
            }
            return block;
        }
    }

    internal static unsafe void free(void* block)
    {
        if (block != null)
        {
            lock (heapLock)
            {
                freeBlocks.Add((IntPtr)block);
            }
        }
    }

    internal static unsafe void delete(void* block) => free(block);

    internal static unsafe uint strlen(sbyte* text)
    {
        uint length = 0;
        while (text[length] != 0)
        {
            length++;
        }
        return length;
    }

    internal static unsafe sbyte* _strdup(sbyte* text)
    {
        uint length = strlen(text) + 1;
        sbyte* copy = (sbyte*)calloc(length, 1u);
        memmove_s(copy, length, text, length);
        return copy;
    }

    /// <summary>Returns 0, or errno: 22 (EINVAL) for a null pointer, 34 (ERANGE) when count passes destSize.</summary>
    internal static unsafe int memmove_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0)
        {
            return 0;
        }
        if (dest == null || src == null)
        {
            return 22;
        }
        if (count > destSize)
        {
            return 34;
        }
        Buffer.MemoryCopy(src, dest, destSize, count);
        return 0;
    }

    internal static unsafe int _mbscmp(byte* s1, byte* s2)
    {
        while (*s1 != 0 && *s1 == *s2)
        {
            s1++;
            s2++;
        }
        return *s1 - *s2;
    }

    internal static unsafe int _stricmp(sbyte* s1, sbyte* s2)
    {
        int c1, c2;
        do
        {
            c1 = ToLowerAscii((byte)*s1++);
            c2 = ToLowerAscii((byte)*s2++);
        }
        while (c1 != 0 && c1 == c2);
        return c1 - c2;
    }

    static int ToLowerAscii(int c) => c >= 'A' && c <= 'Z' ? c + 32 : c;

    /// <summary>
    /// Code page 65001 is UTF-8; any other is taken as the thread's ANSI code page. A source
    /// length of -1 takes the text up to and with its NUL; with no target the bytes needed are
    /// returned.
    /// </summary>
    internal static unsafe int WideCharToMultiByte(uint codePage, uint flags, char* source, int sourceLength, int target, int targetSize, int defaultChar, int usedDefaultChar)
    {
        if (sourceLength < 0)
        {
            sourceLength = 1;
            while (source[sourceLength - 1] != '\0')
            {
                sourceLength++;
            }
        }
        Encoding encoding = codePage == 65001 ? Encoding.UTF8 : Encoding.GetEncoding(Thread.CurrentThread.CurrentCulture.TextInfo.ANSICodePage);
        return target == 0 ? encoding.GetByteCount(source, sourceLength) : encoding.GetBytes(source, sourceLength, (byte*)target, targetSize);
    }

    // Critical sections (by address) and mutexes (by handle, kept apart above 2^32) are re-entrant
    // monitors owned by the calling thread.
    static object LockFor(long key)
    {
        lock (locks)
        {
            if (!locks.TryGetValue(key, out object monitor))
            {
                locks[key] = monitor = new object();
            }
            return monitor;
        }
    }

    internal static unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* section) => Monitor.Enter(LockFor((long)section));

    internal static unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* section) => Monitor.Exit(LockFor((long)section));

    /// <summary>Returns WAIT_OBJECT_0 (0) once the mutex is owned, or WAIT_TIMEOUT (258).</summary>
    internal static uint WaitForSingleObject(int handle, uint milliseconds)
    {
        return Monitor.TryEnter(LockFor((long)handle << 32), milliseconds == uint.MaxValue ? -1 : (int)milliseconds) ? 0u : 258u;
    }

    internal static int ReleaseMutex(int handle)
    {
        Monitor.Exit(LockFor((long)handle << 32));
        return 1;
    }
}
