// Stand-in for the parts of ATL that Module1 calls: the security ACEs and CSid, file mappings, and
// the node pools and bins of its three CAtlMap instances (LuidMap, SidMap, StringMap). The maps
// share one layout: +0 bins, +4 count, +8 bin count, +12 optimal load, +24/+28 high/low
// thresholds, +32 lock count, +36 nodes per block, +40 block list, +44 free-node list.
using System.Runtime.InteropServices;
using ATL;
using VLManager_External;

namespace ATL
{
    internal unsafe struct CAtlPlex { fixed byte b[4]; }
    // The SID is kept inline, so a CSid owns no other memory.
    internal unsafe struct CSid { fixed byte b[100]; }
    internal struct CAtlFileMappingBase { }
    internal struct CDacl { internal struct CAccessAce { } }
    internal struct CSacl { internal struct CAuditAce { } }
}

internal partial class Module1
{
    internal static void AtlThrow(int hr) => Marshal.ThrowExceptionForHR(hr);

    internal static unsafe void CallConstructors(AccessAcePtr* p, uint n) => ClearSlots((int*)p, n);

    internal static unsafe void CallConstructors(AuditAcePtr* p, uint n) => ClearSlots((int*)p, n);

    static unsafe void ClearSlots(int* slots, uint n)
    {
        for (uint index = 0; index < n; index++)
        {
            slots[index] = 0;
        }
    }

    internal static unsafe void CallDestructors(AccessAcePtr* p, uint n) => DeleteSlots((uint*)p, n);

    internal static unsafe void CallDestructors(AuditAcePtr* p, uint n) => DeleteSlots((uint*)p, n);

    static unsafe void DeleteSlots(uint* slots, uint n)
    {
        for (uint index = 0; index < n; index++)
        {
            delete((void*)slots[index]);
        }
    }

    internal static unsafe void CopySid(CSid* h, CSid* other) => *h = *other;

    internal static unsafe void DestroySid(CSid* h) => *h = default;

    internal static unsafe void DestroyStringPairContents(StringMap.CPair* h)
    {
        free((void*)*(uint*)h);
        *(int*)h = 0;
    }

    internal static unsafe bool InitBins(SidMap* h, uint nBins, bool bAllocNow) => InitBins((LuidMap*)h, nBins, bAllocNow);

    internal static unsafe bool InitBins(StringMap* h, uint nBins, bool bAllocNow) => InitBins((LuidMap*)h, nBins, bAllocNow);

    internal static unsafe bool InitBins(LuidMap* h, uint nBins, bool bAllocNow)
    {
        free((void*)*(uint*)h);
        *(int*)h = 0;
        if (bAllocNow)
        {
            void* bins = calloc(nBins, 4u);
            if (bins == null)
            {
                return false;
            }
            *(int*)h = (int)bins;
        }
        *(uint*)((byte*)h + 8) = nBins;
        RecalculateThresholds(h);
        return true;
    }

    internal static unsafe uint PickBinCount(SidMap* h, uint n) => PickBinCount((LuidMap*)h, n);

    internal static unsafe uint PickBinCount(StringMap* h, uint n) => PickBinCount((LuidMap*)h, n);

    internal static unsafe uint PickBinCount(LuidMap* h, uint n)
    {
        uint nBins = (uint)(n / *(float*)((byte*)h + 12));
        return nBins == 0u ? 1u : nBins;
    }

    internal static unsafe void Rehash(LuidMap* h, uint nBins) => Rehash(h, nBins, 12, 16);

    internal static unsafe void Rehash(SidMap* h, uint nBins) => Rehash((LuidMap*)h, nBins, 100, 104);

    internal static unsafe void Rehash(StringMap* h, uint nBins) => Rehash((LuidMap*)h, nBins, 8, 12);

    /// <summary>Moves every node into nBins new bins by its stored hash; without bins only the count changes.</summary>
    static unsafe void Rehash(LuidMap* h, uint nBins, int link, int hash)
    {
        uint* oldBins = (uint*)*(uint*)h;
        if (oldBins != null)
        {
            uint* bins = (uint*)calloc(nBins, 4u);
            if (bins == null)
            {
                AtlThrow(-2147024882);
            }
            for (uint index = 0; index < *(uint*)((byte*)h + 8); index++)
            {
                for (byte* node = (byte*)oldBins[index], next; node != null; node = next)
                {
                    next = (byte*)*(uint*)(node + link);
                    uint bin = *(uint*)(node + hash) % nBins;
                    *(uint*)(node + link) = bins[bin];
                    bins[bin] = (uint)node;
                }
            }
            free(oldBins);
            *(int*)h = (int)bins;
        }
        *(uint*)((byte*)h + 8) = nBins;
        RecalculateThresholds(h);
    }

    internal static unsafe LuidMap.CNode* NewNode(LuidMap* h, _LUID* key, uint iBin, uint nHash)
    {
        LuidMap.CNode* node = (LuidMap.CNode*)NewNode(h, iBin, nHash, 20u, 12, 16);
        *(_LUID*)node = *key;
        return node;
    }

    internal static unsafe SidMap.CNode* NewNode(SidMap* h, CSid* key, uint iBin, uint nHash)
    {
        SidMap.CNode* node = (SidMap.CNode*)NewNode((LuidMap*)h, iBin, nHash, 108u, 100, 104);
        CopySid((CSid*)node, key);
        return node;
    }

    internal static unsafe StringMap.CNode* NewNode(StringMap* h, sbyte* key, uint iBin, uint nHash)
    {
        StringMap.CNode* node = (StringMap.CNode*)NewNode((LuidMap*)h, iBin, nHash, 16u, 8, 12);
        *(int*)node = (int)_strdup(key);
        return node;
    }

    /// <summary>
    /// Takes a node from the free list, first allocating a block of nodes when it is empty, links
    /// it into bin iBin and counts it; past the high threshold the map grows unless it is locked.
    /// </summary>
    static unsafe byte* NewNode(LuidMap* h, uint iBin, uint nHash, uint size, int link, int hash)
    {
        byte* map = (byte*)h;
        if (*(int*)(map + 44) == 0)
        {
            uint nodes = *(uint*)(map + 36);
            byte* block = (byte*)calloc(1u, 4u + nodes * size);
            if (block == null)
            {
                AtlThrow(-2147024882);
            }
            *(int*)block = *(int*)(map + 40);
            *(int*)(map + 40) = (int)block;
            for (uint index = nodes; index-- > 0u;)
            {
                byte* free = block + 4 + index * size;
                *(int*)(free + link) = *(int*)(map + 44);
                *(int*)(map + 44) = (int)free;
            }
        }
        byte* node = (byte*)*(uint*)(map + 44);
        uint* bins = (uint*)*(uint*)map;
        *(int*)(map + 44) = *(int*)(node + link);
        *(uint*)(node + hash) = nHash;
        *(uint*)(node + link) = bins[iBin];
        bins[iBin] = (uint)node;
        uint count = ++*(uint*)(map + 4);
        if (count > *(uint*)(map + 24) && !IsLocked(h))
        {
            Rehash(h, PickBinCount(h, count), link, hash);
        }
        return node;
    }
}
