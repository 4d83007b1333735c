/*
 * Low-level helpers over raw native layouts: two growable arrays of ACE pointers, three chained
 * hash maps keyed by LUID, SID and string, and copy, assign and destroy routines for product,
 * adaptor, string and stream-format records. Every structure is reached through byte offsets from
 * a pointer, with 4-byte pointer slots, so each offset here must match the native layout. Resizing
 * calls the capacity routines, which move old elements with CopyAccessAceElements or
 * CopyAuditAceElements. Map removal, threshold recalculation and lazy bin creation share the same
 * header fields: count, bin count, thresholds, lock count, block list and free list. Failures come
 * back either as a false return or through AtlThrow.
 */
using System.Runtime.InteropServices;
using ATL;
using Microsoft.VisualC;
using std;
using boost.io.detail;
using boost;
using VLManager_External;
using System.Runtime.CompilerServices;

internal partial class Module1
{
	/// <summary>
	/// Moves nElements pointer-sized slots of 4 bytes each with memmove_s, passing the byte count
	/// as both the destination size and the copy length. Results 0 and 80 return normally, and any
	/// other result ends in AtlThrow with a code chosen by the branches below. Example: nElements 5
	/// copies 20 bytes.
	/// </summary>
	internal unsafe static void CopyAccessAceElements(AccessAcePtr* pDest, AccessAcePtr* pSrc, uint nElements)
	{
		uint bytes = nElements * 4u;
		// The capacity routines use this to carry the old elements into a fresh buffer, so the
		// destination is always at least as large as the copied range.
		int result = Module1.memmove_s(pDest, bytes, pSrc, bytes);
		if (result == 0 || result == 80)
		{
			return;
		}
		// ENOMEM (12) is checked first, so it reaches AtlThrow with its own code before the shared
		// EINVAL/ERANGE branch.
		if (result == 12)
		{
			Module1.AtlThrow(-2147024882);
		}
		if (result == 12 || result == 22 || result == 34)
		{
			// Results 22 and 34 share one code, and any result not listed falls through to the
			// generic code on the last line.
			Module1.AtlThrow(-2147024809);
		}
		Module1.AtlThrow(-2147467259);
	}

	/// <summary>
	/// Same copy and error mapping as CopyAccessAceElements, for audit entries.
	/// EnsureAuditAceCapacity uses it when it grows the buffer.
	/// </summary>
	internal unsafe static void CopyAuditAceElements(AuditAcePtr* pDest, AuditAcePtr* pSrc, uint nElements)
	{
		uint bytes = nElements * 4u;
		int result = Module1.memmove_s(pDest, bytes, pSrc, bytes);
		if (result == 0 || result == 80)
		{
			return;
		}
		if (result == 12)
		{
			Module1.AtlThrow(-2147024882);
		}
		if (result == 12 || result == 22 || result == 34)
		{
			Module1.AtlThrow(-2147024809);
		}
		Module1.AtlThrow(-2147467259);
	}

	/// <summary>
	/// Moves ownership of the ace pointer from p to h. The pointer is read from p, p is zeroed so
	/// it no longer holds it, and the value is written into h. Whatever h held before is
	/// overwritten without being released.
	/// </summary>
	[SpecialName]
	internal unsafe static AccessAcePtr* TransferAccessAce(AccessAcePtr* h, AccessAcePtr* p)
	{
		CDacl.CAccessAce* ace = (CDacl.CAccessAce*)(*(int*)p);
		*(int*)p = 0;
		*(int*)h = (int)ace;
		return h;
	}

	/// <summary>
	/// Same ownership transfer as TransferAccessAce, for an audit entry pointer.
	/// </summary>
	[SpecialName]
	internal unsafe static AuditAcePtr* TransferAuditAce(AuditAcePtr* h, AuditAcePtr* p)
	{
		CSacl.CAuditAce* ace = (CSacl.CAuditAce*)(*(int*)p);
		*(int*)p = 0;
		*(int*)h = (int)ace;
		return h;
	}

	/// <summary>
	/// Same ownership transfer as TransferAccessAce, for a file-mapping pointer.
	/// </summary>
	[SpecialName]
	internal unsafe static FileMappingPtr* TransferMapping(FileMappingPtr* h, FileMappingPtr* p)
	{
		CAtlFileMappingBase* mapping = (CAtlFileMappingBase*)(*(int*)p);
		*(int*)p = 0;
		*(int*)h = (int)mapping;
		return h;
	}

	/// <summary>
	/// Returns the held pointer and zeroes h, so the caller now owns it and h no longer refers to
	/// it. On an empty handle it returns null.
	/// </summary>
	internal unsafe static CSacl.CAuditAce* ReleaseAuditAce(AuditAcePtr* h)
	{
		int ace = *(int*)h;
		*(int*)h = 0;
		return (CSacl.CAuditAce*)ace;
	}

	/// <summary>
	/// Same release as ReleaseAuditAce, for a file-mapping pointer.
	/// </summary>
	internal unsafe static CAtlFileMappingBase* ReleaseMapping(FileMappingPtr* h)
	{
		int mapping = *(int*)h;
		*(int*)h = 0;
		return (CAtlFileMappingBase*)mapping;
	}

	/// <summary>
	/// Array header layout: +0 buffer, +4 live size, +8 capacity, +12 grow-by step. An nGrowBy of
	/// -1 keeps the current step, and any other value replaces it before the resize. Returns false
	/// only when growing fails to allocate, and in that case the buffer and size are left as they
	/// were.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ResizeAccessAceArray(AccessAceArray* h, uint nNewSize, int nGrowBy)
	{
		if (nGrowBy != -1)
		{
			*(int*)((byte*)h + 12) = nGrowBy;
		}
		// Size 0 releases everything: CallDestructors runs over the live elements, the buffer is
		// freed, and size and capacity both drop to 0.
		if (nNewSize == 0u)
		{
			uint buffer = (uint)(*(int*)h);
			if (buffer != 0u)
			{
				// Only the first size slots hold constructed elements, so the destructor count is
				// the size, not the capacity.
				Module1.CallDestructors((AccessAcePtr*)buffer, (uint)(*(int*)((byte*)h + 4)));
				Module1.free((void*)(*(int*)h));
				*(int*)h = 0;
			}
			*(int*)((byte*)h + 4) = 0;
			*(int*)((byte*)h + 8) = 0;
		}
		else if (nNewSize <= (uint)(*(int*)((byte*)h + 8)))
		{
			// The buffer is already large enough, so only the slots that enter or leave the live
			// range are touched: CallConstructors for new ones, CallDestructors for dropped ones.
			uint size = (uint)(*(int*)((byte*)h + 4));
			if (nNewSize > size)
			{
				// Example: size 3, capacity 8, nNewSize 5 constructs slots 3 and 4, starting 12
				// bytes into the buffer, and sets size to 5. An nNewSize of 1 would destroy slots
				// 1 and 2 instead.
				Module1.CallConstructors((AccessAcePtr*)((byte*)(*(int*)h) + size * 4u), nNewSize - size);
			}
			else if (size > nNewSize)
			{
				Module1.CallDestructors((AccessAcePtr*)((byte*)(*(int*)h) + nNewSize * 4u), size - nNewSize);
			}
			*(int*)((byte*)h + 4) = (int)nNewSize;
		}
		else
		{
			// Capacity must grow first. The new buffer already holds the old elements, moved
			// bitwise, so only the slots from the old size upward need constructing.
			if (!Module1.EnsureAccessAceCapacity(h, nNewSize))
			{
				return false;
			}
			uint size = (uint)(*(int*)((byte*)h + 4));
			Module1.CallConstructors((AccessAcePtr*)((byte*)(*(int*)h) + size * 4u), nNewSize - size);
			*(int*)((byte*)h + 4) = (int)nNewSize;
		}
		return true;
	}

	/// <summary>
	/// Makes capacity at least nNewSize, returning true at once if it already is. Existing elements
	/// are moved, not reconstructed, so the pointers keep their ownership in the new buffer. On
	/// allocation failure it returns false, leaving size and capacity unchanged.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool EnsureAccessAceCapacity(AccessAceArray* h, uint nNewSize)
	{
		uint capacity = (uint)(*(int*)((byte*)h + 8));
		if (nNewSize > capacity)
		{
			// With no buffer yet, it allocates the larger of the step and nNewSize. Example: step
			// 10 and nNewSize 3 give capacity 10.
			if (*(int*)h == 0)
			{
				uint growBy = (uint)(*(int*)((byte*)h + 12));
				uint newCapacity;
				if (growBy > nNewSize)
				{
					newCapacity = growBy;
				}
				else
				{
					newCapacity = nNewSize;
				}
				// calloc zero-fills, so unused slots read as null pointers.
				void* buffer = Module1.calloc(newCapacity, 4u);
				*(int*)h = (int)buffer;
				// The buffer field has already been written, but on failure it simply holds null
				// again, and capacity is not updated.
				if (buffer == null)
				{
					return false;
				}
				*(int*)((byte*)h + 8) = (int)newCapacity;
			}
			else
			{
				uint growBy = (uint)(*(int*)((byte*)h + 12));
				// With no explicit step, the array grows by one eighth of the live size, clamped
				// to 4 through 1024. Example: size 100 gives 12, size 16 gives 2, raised to 4, and
				// size 20000 gives 2500, cut to 1024.
				if (growBy == 0u)
				{
					uint eighth = (uint)(*(int*)((byte*)h + 4)) >> 3;
					if (eighth < 4u)
					{
						growBy = 4u;
					}
					else if (eighth > 1024u)
					{
						growBy = 1024u;
					}
					else
					{
						growBy = eighth;
					}
				}
				// The larger of capacity plus step and nNewSize is used. Example: capacity 100,
				// step 12 and nNewSize 101 give 112, while nNewSize 200 gives 200.
				uint grown = growBy + capacity;
				uint newCapacity;
				if (nNewSize < grown)
				{
					newCapacity = grown;
				}
				else
				{
					newCapacity = nNewSize;
				}
				AccessAcePtr* ptr = (AccessAcePtr*)Module1.calloc(newCapacity, 4u);
				if (ptr == null)
				{
					return false;
				}
				// The old storage is freed only after the copy, and without destructors, because
				// its pointers now belong to the new buffer.
				Module1.CopyAccessAceElements(ptr, (AccessAcePtr*)(*(int*)h), (uint)(*(int*)((byte*)h + 4)));
				Module1.free((void*)(*(int*)h));
				*(int*)h = (int)ptr;
				*(int*)((byte*)h + 8) = (int)newCapacity;
			}
		}
		return true;
	}

	/// <summary>
	/// Same resize rules and header layout as ResizeAccessAceArray, for audit entries.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ResizeAuditAceArray(AuditAceArray* h, uint nNewSize, int nGrowBy)
	{
		if (nGrowBy != -1)
		{
			*(int*)((byte*)h + 12) = nGrowBy;
		}
		if (nNewSize == 0u)
		{
			uint buffer = (uint)(*(int*)h);
			if (buffer != 0u)
			{
				Module1.CallDestructors((AuditAcePtr*)buffer, (uint)(*(int*)((byte*)h + 4)));
				Module1.free((void*)(*(int*)h));
				*(int*)h = 0;
			}
			*(int*)((byte*)h + 4) = 0;
			*(int*)((byte*)h + 8) = 0;
		}
		else if (nNewSize <= (uint)(*(int*)((byte*)h + 8)))
		{
			uint size = (uint)(*(int*)((byte*)h + 4));
			if (nNewSize > size)
			{
				Module1.CallConstructors((AuditAcePtr*)((byte*)(*(int*)h) + size * 4u), nNewSize - size);
			}
			else if (size > nNewSize)
			{
				Module1.CallDestructors((AuditAcePtr*)((byte*)(*(int*)h) + nNewSize * 4u), size - nNewSize);
			}
			*(int*)((byte*)h + 4) = (int)nNewSize;
		}
		else
		{
			if (!Module1.EnsureAuditAceCapacity(h, nNewSize))
			{
				return false;
			}
			uint size = (uint)(*(int*)((byte*)h + 4));
			Module1.CallConstructors((AuditAcePtr*)((byte*)(*(int*)h) + size * 4u), nNewSize - size);
			*(int*)((byte*)h + 4) = (int)nNewSize;
		}
		return true;
	}

	/// <summary>
	/// Same growth policy as EnsureAccessAceCapacity, including the one-eighth step clamped to 4
	/// through 1024.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool EnsureAuditAceCapacity(AuditAceArray* h, uint nNewSize)
	{
		uint capacity = (uint)(*(int*)((byte*)h + 8));
		if (nNewSize > capacity)
		{
			if (*(int*)h == 0)
			{
				uint growBy = (uint)(*(int*)((byte*)h + 12));
				uint newCapacity;
				if (growBy > nNewSize)
				{
					newCapacity = growBy;
				}
				else
				{
					newCapacity = nNewSize;
				}
				void* buffer = Module1.calloc(newCapacity, 4u);
				*(int*)h = (int)buffer;
				if (buffer == null)
				{
					return false;
				}
				*(int*)((byte*)h + 8) = (int)newCapacity;
			}
			else
			{
				uint growBy = (uint)(*(int*)((byte*)h + 12));
				if (growBy == 0u)
				{
					uint eighth = (uint)(*(int*)((byte*)h + 4)) >> 3;
					if (eighth < 4u)
					{
						growBy = 4u;
					}
					else if (eighth > 1024u)
					{
						growBy = 1024u;
					}
					else
					{
						growBy = eighth;
					}
				}
				uint grown = growBy + capacity;
				uint newCapacity;
				if (nNewSize < grown)
				{
					newCapacity = grown;
				}
				else
				{
					newCapacity = nNewSize;
				}
				AuditAcePtr* ptr = (AuditAcePtr*)Module1.calloc(newCapacity, 4u);
				if (ptr == null)
				{
					return false;
				}
				Module1.CopyAuditAceElements(ptr, (AuditAcePtr*)(*(int*)h), (uint)(*(int*)((byte*)h + 4)));
				Module1.free((void*)(*(int*)h));
				*(int*)h = (int)ptr;
				*(int*)((byte*)h + 8) = (int)newCapacity;
			}
		}
		return true;
	}

	/// <summary>
	/// Map header layout used by all three map kinds: +0 bins, +4 element count, +8 bin count, +12,
	/// +16 and +20 the optimal, low and high load factors, +24 and +28 the high and low rehash
	/// counts, +32 lock count, +40 block list, +44 free-node list.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsMapEmpty(LuidMap* h)
	{
		return *(int*)((byte*)h + 4) == 0;
	}

	/// <summary>
	/// While the lock count is nonzero, IsLocked reports true and the remove routines skip their
	/// shrinking rehash.
	/// </summary>
	internal unsafe static void DecrementLockCount(LuidMap* h)
	{
		*(int*)((byte*)h + 32) = *(int*)((byte*)h + 32) - 1;
	}

	internal unsafe static void IncrementLockCount(LuidMap* h)
	{
		*(int*)((byte*)h + 32) = *(int*)((byte*)h + 32) + 1;
	}

	/// <summary>
	/// Stores the three load factors and derives the rehash counts from the current bin count.
	/// Example: 17 bins with high 2.25 and low 0.75 give 38 and 12. A low count under 17 is stored
	/// as 0, which turns shrinking off. With bRehashNow set, a count above the high mark or below
	/// the stored low mark triggers Rehash to the bin count that PickBinCount returns.
	/// </summary>
	internal unsafe static void InitHashTable(LuidMap* h, float fOptimalLoad, float fLoThreshold, float fHiThreshold, [MarshalAs(UnmanagedType.U1)] bool bRehashNow)
	{
		*(float*)((byte*)h + 12) = fOptimalLoad;
		*(float*)((byte*)h + 16) = fLoThreshold;
		*(float*)((byte*)h + 20) = fHiThreshold;
		float binCount = (float)(uint)(*(int*)((byte*)h + 8));
		uint hiRehash = (uint)((double)binCount * (double)fHiThreshold);
		*(int*)((byte*)h + 24) = (int)hiRehash;
		uint loRehash = (uint)((double)binCount * (double)fLoThreshold);
		*(int*)((byte*)h + 28) = (int)loRehash;
		if (loRehash < 17u)
		{
			*(int*)((byte*)h + 28) = 0;
		}
		if (bRehashNow)
		{
			uint count = (uint)(*(int*)((byte*)h + 4));
			// The low mark is read back from its field, so the zero clamp above applies to this
			// test.
			if (count > hiRehash || count < (uint)(*(int*)((byte*)h + 28)))
			{
				Module1.Rehash(h, Module1.PickBinCount(h, count));
			}
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsLocked(LuidMap* h)
	{
		return *(int*)((byte*)h + 32) != 0;
	}

	/// <summary>
	/// Pushes the node onto the free list through its link field at +12 and decrements the count.
	/// Unlike the SID and string variants, no destructor runs on the node.
	/// </summary>
	internal unsafe static void RemoveNode(LuidMap* h, LuidMap.CNode* pNode)
	{
		if (pNode == null)
		{
			Module1.AtlThrow(-2147467259);
		}
		*(int*)((byte*)pNode + 12) = *(int*)((byte*)h + 44);
		*(int*)((byte*)h + 44) = (int)pNode;
		*(int*)((byte*)h + 4) = *(int*)((byte*)h + 4) - 1;
		uint count = (uint)(*(int*)((byte*)h + 4));
		// The table shrinks only below the low mark and only while unlocked, so a low mark of 0
		// never triggers it.
		if (count < (uint)(*(int*)((byte*)h + 28)))
		{
			if (*(int*)((byte*)h + 32) == 0)
			{
				Module1.Rehash(h, Module1.PickBinCount(h, count));
			}
		}
		// Once the map is empty, every node block is freed, and the free list, which points into
		// those blocks, is discarded with them.
		if (*(int*)((byte*)h + 4) == 0)
		{
			Module1.FreeNodeBlocks(h);
		}
	}

	/// <summary>
	/// The free list is cleared first because all its nodes live in the blocks freed below. The
	/// blocks form a singly linked list with the next pointer at offset 0, and that pointer is read
	/// before each block is freed.
	/// </summary>
	internal unsafe static void FreeNodeBlocks(LuidMap* h)
	{
		*(int*)((byte*)h + 44) = 0;
		uint blocks = (uint)(*(int*)((byte*)h + 40));
		if (blocks != 0u)
		{
			CAtlPlex* block = (CAtlPlex*)blocks;
			CAtlPlex* next;
			do
			{
				next = (CAtlPlex*)(*(int*)block);
				Module1.free(block);
				block = next;
			}
			while (next != null);
			*(int*)((byte*)h + 40) = 0;
		}
	}

	/// <summary>
	/// The bin array is created lazily at the current bin count on first insert. Failure goes to
	/// AtlThrow instead of returning null.
	/// </summary>
	internal unsafe static LuidMap.CNode* GetOrCreateNode(LuidMap* h, _LUID* key, uint iBin, uint nHash)
	{
		if (*(int*)h == 0 && !Module1.InitBins(h, (uint)(*(int*)((byte*)h + 8)), true))
		{
			Module1.AtlThrow(-2147024882);
		}
		return Module1.NewNode(h, key, iBin, nHash);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsMapEmpty(SidMap* h)
	{
		return *(int*)((byte*)h + 4) == 0;
	}

	internal unsafe static void DecrementLockCount(SidMap* h)
	{
		*(int*)((byte*)h + 32) = *(int*)((byte*)h + 32) - 1;
	}

	internal unsafe static void IncrementLockCount(SidMap* h)
	{
		*(int*)((byte*)h + 32) = *(int*)((byte*)h + 32) + 1;
	}

	/// <summary>
	/// Same threshold derivation and optional rehash as InitHashTable, for the SID map.
	/// </summary>
	internal unsafe static void InitSidHashTable(SidMap* h, float fOptimalLoad, float fLoThreshold, float fHiThreshold, [MarshalAs(UnmanagedType.U1)] bool bRehashNow)
	{
		*(float*)((byte*)h + 12) = fOptimalLoad;
		*(float*)((byte*)h + 16) = fLoThreshold;
		*(float*)((byte*)h + 20) = fHiThreshold;
		float binCount = (float)(uint)(*(int*)((byte*)h + 8));
		uint hiRehash = (uint)((double)binCount * (double)fHiThreshold);
		*(int*)((byte*)h + 24) = (int)hiRehash;
		uint loRehash = (uint)((double)binCount * (double)fLoThreshold);
		*(int*)((byte*)h + 28) = (int)loRehash;
		if (loRehash < 17u)
		{
			*(int*)((byte*)h + 28) = 0;
		}
		if (bRehashNow)
		{
			uint count = (uint)(*(int*)((byte*)h + 4));
			if (count > hiRehash || count < (uint)(*(int*)((byte*)h + 28)))
			{
				Module1.Rehash(h, Module1.PickBinCount(h, count));
			}
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsLocked(SidMap* h)
	{
		return *(int*)((byte*)h + 32) != 0;
	}

	/// <summary>
	/// DestroySid runs on the node before its link field at +100 is reused for the free list.
	/// </summary>
	internal unsafe static void RemoveSidNode(SidMap* h, SidMap.CNode* pNode)
	{
		if (pNode == null)
		{
			Module1.AtlThrow(-2147467259);
		}
		Module1.DestroySid((CSid*)pNode);
		*(int*)((byte*)pNode + 100) = *(int*)((byte*)h + 44);
		*(int*)((byte*)h + 44) = (int)pNode;
		*(int*)((byte*)h + 4) = *(int*)((byte*)h + 4) - 1;
		uint count = (uint)(*(int*)((byte*)h + 4));
		// Same shrink and empty-map rules as RemoveNode, applied after the SID has been destroyed
		// and the node pushed onto the free list.
		if (count < (uint)(*(int*)((byte*)h + 28)))
		{
			if (*(int*)((byte*)h + 32) == 0)
			{
				Module1.Rehash(h, Module1.PickBinCount(h, count));
			}
		}
		if (*(int*)((byte*)h + 4) == 0)
		{
			Module1.FreeSidNodeBlocks(h);
		}
	}

	/// <summary>
	/// Same block walk as FreeNodeBlocks, with the free list cleared before its blocks are freed.
	/// </summary>
	internal unsafe static void FreeSidNodeBlocks(SidMap* h)
	{
		*(int*)((byte*)h + 44) = 0;
		uint blocks = (uint)(*(int*)((byte*)h + 40));
		if (blocks != 0u)
		{
			CAtlPlex* block = (CAtlPlex*)blocks;
			CAtlPlex* next;
			do
			{
				next = (CAtlPlex*)(*(int*)block);
				Module1.free(block);
				block = next;
			}
			while (next != null);
			*(int*)((byte*)h + 40) = 0;
		}
	}

	/// <summary>
	/// Same lazy bin creation as GetOrCreateNode, keyed by a SID.
	/// </summary>
	internal unsafe static SidMap.CNode* GetOrCreateSidNode(SidMap* h, CSid* key, uint iBin, uint nHash)
	{
		if (*(int*)h == 0 && !Module1.InitBins(h, (uint)(*(int*)((byte*)h + 8)), true))
		{
			Module1.AtlThrow(-2147024882);
		}
		return Module1.NewNode(h, key, iBin, nHash);
	}

	internal unsafe static void DecrementLockCount(StringMap* h)
	{
		*(int*)((byte*)h + 32) = *(int*)((byte*)h + 32) - 1;
	}

	internal unsafe static void IncrementLockCount(StringMap* h)
	{
		*(int*)((byte*)h + 32) = *(int*)((byte*)h + 32) + 1;
	}

	/// <summary>
	/// Same threshold derivation and optional rehash as InitHashTable, for the string map.
	/// </summary>
	internal unsafe static void InitStringHashTable(StringMap* h, float fOptimalLoad, float fLoThreshold, float fHiThreshold, [MarshalAs(UnmanagedType.U1)] bool bRehashNow)
	{
		*(float*)((byte*)h + 12) = fOptimalLoad;
		*(float*)((byte*)h + 16) = fLoThreshold;
		*(float*)((byte*)h + 20) = fHiThreshold;
		float binCount = (float)(uint)(*(int*)((byte*)h + 8));
		uint hiRehash = (uint)((double)binCount * (double)fHiThreshold);
		*(int*)((byte*)h + 24) = (int)hiRehash;
		uint loRehash = (uint)((double)binCount * (double)fLoThreshold);
		*(int*)((byte*)h + 28) = (int)loRehash;
		if (loRehash < 17u)
		{
			*(int*)((byte*)h + 28) = 0;
		}
		if (bRehashNow)
		{
			uint count = (uint)(*(int*)((byte*)h + 4));
			if (count > hiRehash || count < (uint)(*(int*)((byte*)h + 28)))
			{
				Module1.Rehash(h, Module1.PickBinCount(h, count));
			}
		}
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool IsLocked(StringMap* h)
	{
		return *(int*)((byte*)h + 32) != 0;
	}

	/// <summary>
	/// Same removal rules as the other maps, with the link field at +8 and DestroyStringPairContents
	/// run on the pair first.
	/// </summary>
	internal unsafe static void RemoveStringNode(StringMap* h, StringMap.CNode* pNode)
	{
		if (pNode == null)
		{
			Module1.AtlThrow(-2147467259);
		}
		Module1.DestroyStringPairContents((StringMap.CPair*)pNode);
		*(int*)((byte*)pNode + 8) = *(int*)((byte*)h + 44);
		*(int*)((byte*)h + 44) = (int)pNode;
		*(int*)((byte*)h + 4) = *(int*)((byte*)h + 4) - 1;
		uint count = (uint)(*(int*)((byte*)h + 4));
		if (count < (uint)(*(int*)((byte*)h + 28)))
		{
			if (*(int*)((byte*)h + 32) == 0)
			{
				Module1.Rehash(h, Module1.PickBinCount(h, count));
			}
		}
		if (*(int*)((byte*)h + 4) == 0)
		{
			Module1.FreeStringNodeBlocks(h);
		}
	}

	internal unsafe static void FreeStringNodeBlocks(StringMap* h)
	{
		*(int*)((byte*)h + 44) = 0;
		uint blocks = (uint)(*(int*)((byte*)h + 40));
		if (blocks != 0u)
		{
			CAtlPlex* block = (CAtlPlex*)blocks;
			CAtlPlex* next;
			do
			{
				next = (CAtlPlex*)(*(int*)block);
				Module1.free(block);
				block = next;
			}
			while (next != null);
			*(int*)((byte*)h + 40) = 0;
		}
	}

	/// <summary>
	/// Same lazy bin creation as GetOrCreateNode, keyed by a string.
	/// </summary>
	internal unsafe static StringMap.CNode* GetOrCreateStringNode(StringMap* h, sbyte* key, uint iBin, uint nHash)
	{
		if (*(int*)h == 0 && !Module1.InitBins(h, (uint)(*(int*)((byte*)h + 8)), true))
		{
			Module1.AtlThrow(-2147024882);
		}
		return Module1.NewNode(h, key, iBin, nHash);
	}

	/// <summary>
	/// Bit 0 of flags decides whether the memory is also deleted. Otherwise only the contents are
	/// destroyed. h is returned in both cases.
	/// </summary>
	internal unsafe static void* DestroySidNode(SidMap.CNode* h, uint flags)
	{
		Module1.DestroySid((CSid*)h);
		if ((flags & 1u) != 0u)
		{
			Module1.delete(h);
		}
		return h;
	}

	/// <summary>
	/// Same flag rule as DestroySidNode: bit 0 set also deletes the memory, and h is returned
	/// either way.
	/// </summary>
	internal unsafe static void* DestroyStringNode(StringMap.CNode* h, uint flags)
	{
		Module1.DestroyStringPairContents((StringMap.CPair*)h);
		if ((flags & 1u) != 0u)
		{
			Module1.delete(h);
		}
		return h;
	}

	/// <summary>
	/// Destroys only the contents and leaves the memory to the caller. The node is handled as a
	/// CSid at offset 0.
	/// </summary>
	internal unsafe static void DestroySidNodeContents(SidMap.CNode* h)
	{
		Module1.DestroySid((CSid*)h);
	}

	/// <summary>
	/// Destroys only the string pair contents and leaves the node memory to the caller.
	/// </summary>
	internal unsafe static void DestroyStringNodeContents(StringMap.CNode* h)
	{
		Module1.DestroyStringPairContents((StringMap.CPair*)h);
	}

	internal unsafe static void DestroySidPairContents(SidMap.CPair* h)
	{
		Module1.DestroySid((CSid*)h);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool StringsEqual(sbyte* str1, sbyte* str2)
	{
		// _mbscmp compares the two strings as multibyte text, and a result of zero means they are
		// equal.
		return Module1._mbscmp((byte*)str1, (byte*)str2) == 0;
	}

	internal unsafe static uint GetNodeHash(LuidMap.CNode* h)
	{
		// Reads the cached hash at +16. SID nodes keep it at +104 and string nodes at +12.
		return (uint)(*(int*)((byte*)h + 16));
	}

	internal unsafe static uint GetSidNodeHash(SidMap.CNode* h)
	{
		return (uint)(*(int*)((byte*)h + 104));
	}

	internal unsafe static uint GetStringNodeHash(StringMap.CNode* h)
	{
		return (uint)(*(int*)((byte*)h + 12));
	}

	/// <summary>
	/// Recomputes both rehash counts from the stored load factors and the bin count at +8, with the
	/// same zero clamp below 17. Example: 100 bins with high 2.25 and low 0.75 give 225 and 75.
	/// </summary>
	internal unsafe static void RecalculateThresholds(LuidMap* h)
	{
		float binCount = (float)(uint)(*(int*)((byte*)h + 8));
		*(uint*)((byte*)h + 24) = (uint)((double)(*(float*)((byte*)h + 20)) * (double)binCount);
		uint loRehash = (uint)((double)(*(float*)((byte*)h + 16)) * (double)binCount);
		*(int*)((byte*)h + 28) = (int)loRehash;
		if (loRehash < 17u)
		{
			*(int*)((byte*)h + 28) = 0;
		}
	}

	/// <summary>
	/// Same recalculation as RecalculateThresholds, for the SID map.
	/// </summary>
	internal unsafe static void RecalculateSidThresholds(SidMap* h)
	{
		float binCount = (float)(uint)(*(int*)((byte*)h + 8));
		*(uint*)((byte*)h + 24) = (uint)((double)(*(float*)((byte*)h + 20)) * (double)binCount);
		uint loRehash = (uint)((double)(*(float*)((byte*)h + 16)) * (double)binCount);
		*(int*)((byte*)h + 28) = (int)loRehash;
		if (loRehash < 17u)
		{
			*(int*)((byte*)h + 28) = 0;
		}
	}

	/// <summary>
	/// Same recalculation as RecalculateThresholds, for the string map.
	/// </summary>
	internal unsafe static void RecalculateStringThresholds(StringMap* h)
	{
		float binCount = (float)(uint)(*(int*)((byte*)h + 8));
		*(uint*)((byte*)h + 24) = (uint)((double)(*(float*)((byte*)h + 20)) * (double)binCount);
		uint loRehash = (uint)((double)(*(float*)((byte*)h + 16)) * (double)binCount);
		*(int*)((byte*)h + 28) = (int)loRehash;
		if (loRehash < 17u)
		{
			*(int*)((byte*)h + 28) = 0;
		}
	}

	/// <summary>
	/// Only bit 0 of flags is tested, as in the node destroyers.
	/// </summary>
	internal unsafe static void* DestroyString(basic_string* h, uint flags)
	{
		// ClearString runs before any delete, so the string releases its contents whether or not
		// the memory itself is freed.
		Module1.ClearString(h);
		if ((flags & 1u) != 0u)
		{
			Module1.delete(h);
		}
		return h;
	}

	internal unsafe static SidMap.CPair* InitSidPair(SidMap.CPair* h, CSid* key)
	{
		// The pair begins with its key, so copying into h as a CSid fills the key in place.
		Module1.CopySid((CSid*)h, key);
		return h;
	}

	/// <summary>
	/// Stores the five pointers and the flag into h: +0 system, +4 license, +8 software, +12
	/// options, +16 flag byte, +20 product info. The pointed-to objects are not copied, so h refers
	/// to the caller's objects.
	/// </summary>
	internal unsafe static void InitActivationFile(ParseActivationFile* h, SystemValues* systemValues, LicenseValues* licenseValues, SoftwareValues* softwareValues, ActivationSettings* options, ProductInfo* productInfo_, [MarshalAs(UnmanagedType.U1)] bool includeRegistryLicenses)
	{
		*(int*)h = (int)systemValues;
		*(int*)((byte*)h + 4) = (int)licenseValues;
		*(int*)((byte*)h + 8) = (int)softwareValues;
		*(int*)((byte*)h + 12) = (int)options;
		*(bool*)((byte*)h + 16) = includeRegistryLicenses;
		*(int*)((byte*)h + 20) = (int)productInfo_;
	}

	/// <summary>
	/// Plain fields are copied by value, and the two basic_string members at +4 and +32 go through
	/// CopyString.
	/// </summary>
	internal unsafe static SubProduct* CopySubProduct(SubProduct* h, SubProduct* other)
	{
		*(int*)h = *(int*)other;
		Module1.CopyString((basic_string*)((byte*)h + 4), (basic_string*)((byte*)other + 4));
		Module1.CopyString((basic_string*)((byte*)h + 32), (basic_string*)((byte*)other + 32));
		*(int*)((byte*)h + 60) = *(int*)((byte*)other + 60);
		return h;
	}

	/// <summary>
	/// Copies the integer at +4 by value, the string at +8 through CopyString and the vector at +36
	/// through CopyVector. Offset 0 is not written.
	/// </summary>
	internal unsafe static Product* CopyProduct(Product* h, Product* other)
	{
		*(int*)((byte*)h + 4) = *(int*)((byte*)other + 4);
		Module1.CopyString((basic_string*)((byte*)h + 8), (basic_string*)((byte*)other + 8));
		Module1.CopyVector((vector*)((byte*)h + 36), (vector*)((byte*)other + 36));
		return h;
	}

	/// <summary>
	/// The assigning form of CopyProduct: the string and values that h held are replaced.
	/// </summary>
	internal unsafe static Product* AssignProduct(Product* h, Product* other)
	{
		*(int*)((byte*)h + 4) = *(int*)((byte*)other + 4);
		Module1.AssignString((basic_string*)((byte*)h + 8), (basic_string*)((byte*)other + 8));
		Module1.AssignVector((vector*)((byte*)h + 36), (vector*)((byte*)other + 36));
		return h;
	}

	internal unsafe static iw* CopyValues(iw* h, iw* other)
	{
		// h and other are handled as a vector at offset 0.
		Module1.CopyVector((vector*)h, (vector*)other);
		return h;
	}

	internal unsafe static void ResetActivationSubProduct(ActivationSubProduct* h)
	{
		// Only the string at +4 is cleared, and the integer at +0 is left as it was.
		Module1.ClearString((basic_string*)((byte*)h + 4));
	}

	internal unsafe static NetworkAdaptorValues* InitNetworkAdaptor(NetworkAdaptorValues* h)
	{
		// Only the string member at +4 is set up here, and the integer at +0 is not written.
		Module1.InitString((basic_string*)((byte*)h + 4));
		return h;
	}

	internal unsafe static void ResetNetworkAdaptor(NetworkAdaptorValues* h)
	{
		Module1.ClearString((basic_string*)((byte*)h + 4));
	}

	internal unsafe static void DestroyAmg(amg* h)
	{
		// Each of these destroy routines forwards to DestroyVector with its own cast, treating the
		// object as that vector from offset 0.
		Module1.DestroyVector((amr*)h);
	}

	internal unsafe static void DestroyAmh(amh* h)
	{
		Module1.DestroyVector((amv*)h);
	}

	internal unsafe static void DestroyAmk(amk* h)
	{
		Module1.DestroyVector((amw*)h);
	}

	internal unsafe static void DestroyAml(aml* h)
	{
		Module1.DestroyVector((amr*)h);
	}

	internal unsafe static void DestroyAmm(amm* h)
	{
		Module1.DestroyVector((amr*)h);
	}

	internal unsafe static void DestroyAmx(amx* h)
	{
		Module1.DestroyVector((amy*)h);
	}

	[SpecialName]
	internal unsafe static iw* AssignValues(iw* h, iw* other)
	{
		// Assigns the vector at offset 0, replacing the contents h held.
		Module1.AssignVector((vector*)h, (vector*)other);
		return h;
	}

	[SpecialName]
	internal unsafe static NetworkAdaptorValues* AssignNetworkAdaptor(NetworkAdaptorValues* h, NetworkAdaptorValues* other)
	{
		*(int*)h = *(int*)other;
		// Copies the integer at +0 by value and assigns the string at +4.
		Module1.AssignString((basic_string*)((byte*)h + 4), (basic_string*)((byte*)other + 4));
		return h;
	}

	[SpecialName]
	internal unsafe static zb* AssignZb(zb* h, zb* other)
	{
		*(int*)h = *(int*)other;
		// Copies the integer at +0 and assigns the Product embedded at +4 through AssignProduct.
		Module1.AssignProduct((Product*)((byte*)h + 4), (Product*)((byte*)other + 4));
		return h;
	}

	internal unsafe static Util.LogWriter* WriteLogText2(Util.LogWriter* h, sbyte* text)
	{
		// Writes the text to the stream member at +8 and returns h, so calls can be chained.
		Module1.WriteText((basic_ostream*)((byte*)h + 8), text);
		return h;
	}

	internal unsafe static Util.LogWriter* WriteLogNumber2(Util.LogWriter* h, uint value)
	{
		// Same as WriteLogText2, writing an unsigned number to the stream at +8.
		Module1.WriteNumber((basic_ostream*)((byte*)h + 8), value);
		return h;
	}

	internal unsafe static ActivationSubProduct* CopyActivationSubProduct(ActivationSubProduct* h, ActivationSubProduct* other)
	{
		*(int*)h = *(int*)other;
		// The integers at +0 and +32 are copied by value around this string copy.
		Module1.CopyString((basic_string*)((byte*)h + 4), (basic_string*)((byte*)other + 4));
		*(int*)((byte*)h + 32) = *(int*)((byte*)other + 32);
		return h;
	}

	internal unsafe static NetworkAdaptorValues* CopyNetworkAdaptorValues(NetworkAdaptorValues* h, NetworkAdaptorValues* other)
	{
		*(int*)h = *(int*)other;
		// Copies the integer at +0 by value and the string at +4 through CopyString.
		Module1.CopyString((basic_string*)((byte*)h + 4), (basic_string*)((byte*)other + 4));
		return h;
	}

	internal unsafe static void ResetFormatState(stream_format_state* h)
	{
		// Only the optional member at +24 is reset, and the plain fields before it are untouched.
		Module1.ResetOptional((optional*)((byte*)h + 24));
	}

	/// <summary>
	/// Fields up to +20 are copied by value, with +8 being a single byte. The optional member at +24
	/// goes through CopyOptional.
	/// </summary>
	[SpecialName]
	internal unsafe static stream_format_state* CopyFormatState(stream_format_state* h, stream_format_state* other)
	{
		*(int*)h = *(int*)other;
		*(int*)((byte*)h + 4) = *(int*)((byte*)other + 4);
		*(sbyte*)((byte*)h + 8) = *(sbyte*)((byte*)other + 8);
		*(int*)((byte*)h + 12) = *(int*)((byte*)other + 12);
		*(int*)((byte*)h + 16) = *(int*)((byte*)other + 16);
		*(int*)((byte*)h + 20) = *(int*)((byte*)other + 20);
		Module1.CopyOptional((optional*)((byte*)h + 24), (optional*)((byte*)other + 24));
		return h;
	}
}
