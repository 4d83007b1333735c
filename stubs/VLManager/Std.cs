// Stand-in for the parts of the C++ standard library and boost that Module1 calls: std::string, the
// output string stream, vectors of 4-byte values, boost's shared pointer and its optional locale in
// the stream format state.
using System.Text;
using boost;
using std;
using VLManager_External;

namespace std
{
    // +0: the heap copy of the text, NUL-ended.
    internal unsafe struct basic_string { fixed byte b[28]; }
    // A stream holds its text so far as a basic_string at +0.
    internal unsafe struct basic_ostream { fixed byte b[28]; }
    internal unsafe struct basic_ostringstream { fixed byte b[28]; }
    internal unsafe struct vector { fixed byte b[12]; }
}

namespace boost
{
    // +0 the pointer, +4 its count block.
    internal unsafe struct shared_ptr { fixed byte b[8]; }
    // +0 set or not, +4 the locale.
    internal unsafe struct optional { fixed byte b[8]; }

    namespace io.detail
    {
        internal unsafe struct stream_format_state { fixed byte b[32]; }
    }
}

internal partial class Module1
{
    internal static unsafe sbyte* GetStringData(basic_string* s) => (sbyte*)*(uint*)s;

    internal static unsafe void InitString(basic_string* s) => *(int*)s = (int)calloc(1u, 1u);

    internal static unsafe void CopyString(basic_string* h, basic_string* other) => *(int*)h = (int)_strdup(GetStringData(other));

    internal static unsafe void AssignString(basic_string* h, basic_string* other)
    {
        if (h != other)
        {
            ClearString(h);
            CopyString(h, other);
        }
    }

    internal static unsafe void ClearString(basic_string* s)
    {
        free(GetStringData(s));
        *(int*)s = 0;
    }

    /// <summary>
    /// The mode and state arguments are ignored, whereas std::basic_ostringstream uses its open
    /// mode; the stream simply starts as an empty string.
    /// </summary>
    internal static unsafe void InitStringStream(basic_ostringstream* s, int mode, int state) => InitString((basic_string*)s);

    internal static unsafe basic_ostream* WriteText(basic_ostream* s, sbyte* text)
    {
        sbyte* old = GetStringData((basic_string*)s);
        uint length = strlen(old);
        uint added = strlen(text);
        sbyte* joined = (sbyte*)calloc(length + added + 1u, 1u);
        memmove_s(joined, length, old, length);
        memmove_s(joined + length, added, text, added);
        free(old);
        *(int*)s = (int)joined;
        return s;
    }

    internal static unsafe basic_ostream* WriteString(basic_ostream* s, basic_string* text) => WriteText(s, GetStringData(text));

    /// <summary>
    /// Always writes plain decimal digits, unlike std::ostream, which follows the stream's format
    /// flags such as hex or width.
    /// </summary>
    internal static unsafe basic_ostream* WriteNumber(basic_ostream* s, uint value)
    {
        fixed (byte* digits = Encoding.ASCII.GetBytes(value + "\0"))
        {
            return WriteText(s, (sbyte*)digits);
        }
    }

    // Vectors: +0 first, +4 last, +8 end of storage.
    internal static unsafe void CopyVector(vector* h, vector* other)
    {
        uint bytes = *(uint*)((byte*)other + 4) - *(uint*)other;
        byte* first = (byte*)calloc(bytes, 1u);
        memmove_s(first, bytes, (void*)*(uint*)other, bytes);
        *(int*)h = (int)first;
        *(int*)((byte*)h + 4) = *(int*)((byte*)h + 8) = (int)(first + bytes);
    }

    internal static unsafe void AssignVector(vector* h, vector* other)
    {
        if (h != other)
        {
            DestroyVector(h);
            CopyVector(h, other);
        }
    }

    internal static unsafe void DestroyVector(amr* h) => DestroyVector((void*)h);

    internal static unsafe void DestroyVector(amv* h) => DestroyVector((void*)h);

    internal static unsafe void DestroyVector(amw* h) => DestroyVector((void*)h);

    internal static unsafe void DestroyVector(amy* h) => DestroyVector((void*)h);

    static unsafe void DestroyVector(void* h)
    {
        free((void*)*(uint*)h);
        *(int*)h = *(int*)((byte*)h + 4) = *(int*)((byte*)h + 8) = 0;
    }

    /// <summary>
    /// Only clears the set flag, whereas boost::optional::reset also destroys the held locale.
    /// </summary>
    internal static unsafe void ResetOptional(optional* h) => *(int*)h = 0;

    internal static unsafe void CopyOptional(optional* h, optional* other) => *h = *other;

    internal static unsafe VBigInt* GetPointer(shared_ptr* p) => (VBigInt*)*(uint*)p;
}
