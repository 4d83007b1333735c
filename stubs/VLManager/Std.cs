// Stand-in for the parts of the C++ standard library and boost that Module1 calls: std::string (dt),
// the output string stream (jq, iz), vectors of 4-byte values, boost's shared pointer (avx) and its
// optional locale (alo) in the stream format state (anr).
using System.Text;
using boost;
using std;
using VLManager_External;

namespace std
{
    // +0: the heap copy of the text, NUL-ended.
    internal unsafe struct dt { fixed byte b[28]; }
    // A stream holds its text so far as a dt at +0.
    internal unsafe struct jq { fixed byte b[28]; }
    internal unsafe struct iz { fixed byte b[28]; }
}

namespace boost
{
    // +0 the pointer, +4 its count block.
    internal unsafe struct avx { fixed byte b[8]; }
    // +0 set or not, +4 the locale.
    internal unsafe struct alo { fixed byte b[8]; }

    namespace io.detail
    {
        internal unsafe struct anr { fixed byte b[32]; }
    }
}

internal partial class Module1
{
    internal static unsafe sbyte* GetStringData(dt* s) => (sbyte*)*(uint*)s;

    internal static unsafe void CopyString(dt* s) => *(int*)s = (int)calloc(1u, 1u);

    internal static unsafe void hcb(dt* h, dt* i) => *(int*)h = (int)_strdup(GetStringData(i));

    internal static unsafe void gxh(dt* h, dt* i)
    {
        if (h != i)
        {
            ClearString(h);
            hcb(h, i);
        }
    }

    internal static unsafe void ClearString(dt* s)
    {
        free(GetStringData(s));
        *(int*)s = 0;
    }

    internal static unsafe void gxk(iz* s, int mode, int state) => CopyString((dt*)s);

    internal static unsafe jq* hbv(jq* s, sbyte* text)
    {
        sbyte* old = GetStringData((dt*)s);
        uint length = strlen(old);
        uint added = strlen(text);
        sbyte* joined = (sbyte*)calloc(length + added + 1u, 1u);
        memmove_s(joined, length, old, length);
        memmove_s(joined + length, added, text, added);
        free(old);
        *(int*)s = (int)joined;
        return s;
    }

    internal static unsafe jq* hca(jq* s, dt* text) => hbv(s, GetStringData(text));

    internal static unsafe jq* hpa(jq* s, uint value)
    {
        fixed (byte* digits = Encoding.ASCII.GetBytes(value + "\0"))
        {
            return hbv(s, (sbyte*)digits);
        }
    }

    // Vectors: +0 first, +4 last, +8 end of storage.
    internal static unsafe void gzs(sv* h, sv* i)
    {
        uint bytes = *(uint*)((byte*)i + 4) - *(uint*)i;
        byte* first = (byte*)calloc(bytes, 1u);
        memmove_s(first, bytes, (void*)*(uint*)i, bytes);
        *(int*)h = (int)first;
        *(int*)((byte*)h + 4) = *(int*)((byte*)h + 8) = (int)(first + bytes);
    }

    internal static unsafe void hbc(sv* h, sv* i)
    {
        if (h != i)
        {
            DestroyVector(h);
            gzs(h, i);
        }
    }

    internal static unsafe void haw(amr* h) => DestroyVector(h);

    internal static unsafe void hay(amv* h) => DestroyVector(h);

    internal static unsafe void haz(amw* h) => DestroyVector(h);

    internal static unsafe void hbb(amy* h) => DestroyVector(h);

    static unsafe void DestroyVector(void* h)
    {
        free((void*)*(uint*)h);
        *(int*)h = *(int*)((byte*)h + 4) = *(int*)((byte*)h + 8) = 0;
    }

    internal static unsafe void gzp(alo* h) => *(int*)h = 0;

    internal static unsafe void hbk(alo* h, alo* i) => *h = *i;

    internal static unsafe VBigInt* hmb(avx* p) => (VBigInt*)*(uint*)p;
}
