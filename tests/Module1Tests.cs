/*
 * Unit tests that drive Module1's native-layout code through raw pointers: the ACE pointer arrays,
 * the three hash maps, the log writer, the locks, string helpers, licence records, PEM blocks, a
 * GUID SQL parameter and the upgrade big integer. Each record is zeroed memory from Module1's
 * heap, so its address fits the 32-bit fields that hold it. Fields are read back as 32-bit
 * integers at fixed indexes, so every expected number follows the layouts that Module1 uses.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using ATL;
using std;
using VLManager_External;
using Xunit;

// The records that Module1 stores addresses of come from its own heap, as in the manager.
public unsafe class Module1Tests
{
    /// <summary>
    /// The block comes from calloc, so it is zeroed. An empty record has size 1, which calloc
    /// rounds up to 8 bytes.
    /// </summary>
    static T* New<T>() where T : unmanaged => (T*)Module1.calloc(1u, (uint)sizeof(T));

    /// <summary>
    /// The zeroed block supplies the closing NUL. Each char is cut to one byte, so only ASCII text
    /// is copied faithfully.
    /// </summary>
    static sbyte* Text(string text)
    {
        sbyte* copy = (sbyte*)Module1.calloc((uint)text.Length + 1u, 1u);
        for (int index = 0; index < text.Length; index++)
        {
            copy[index] = (sbyte)text[index];
        }
        return copy;
    }

    /// <summary>
    /// The test treats the string's first 32-bit field as the pointer to its text.
    /// </summary>
    static basic_string* Str(string text)
    {
        basic_string* s = New<basic_string>();
        *(int*)s = (int)Text(text);
        return s;
    }

    /// <summary>
    /// map[0] is the bins array and map[2] the bin count; each chain is followed through the 32-bit
    /// link found at the given offset within a node.
    /// </summary>
    static int CountNodes(int* map, int link)
    {
        int count = 0;
        for (int bin = 0; bin < map[2]; bin++)
        {
            for (byte* node = (byte*)((uint*)map[0])[bin]; node != null; node = (byte*)*(uint*)(node + link))
            {
                count++;
            }
        }
        return count;
    }

    // What the map's callers do before they free a node: take it out of its bin's chain.
    static void Unlink(void* map, void* node, int link, int hash)
    {
        // The node's bin is its stored hash modulo the bin count. The loop walks that chain and
        // never ends well if the node is not in it.
        uint* slot = (uint*)((uint*)map)[0] + *(uint*)((byte*)node + hash) % ((uint*)map)[2];
        while (*slot != (uint)node)
        {
            slot = (uint*)(*slot + link);
        }
        *slot = *(uint*)((byte*)node + link);
    }

    [Fact]
    public void PointerArrayGrowsShrinksAndEmpties()
    {
        AccessAceArray* array = New<AccessAceArray>();
        int* fields = (int*)array;
        // Fields 0, 1 and 2 are the data pointer, the size and the capacity; a growth step of 0
        // leaves a capacity of exactly 3.
        Assert.True(Module1.ResizeAccessAceArray(array, 3u, 0));
        Assert.Equal(new[] { 3, 3 }, new[] { fields[1], fields[2] });
        int ace = (int)Module1.calloc(1u, 8u);
        ((int*)fields[0])[2] = ace;
        // With a step of -1, the capacity of 3 grows by 4, because an eighth of 3 is under 4. That
        // gives 7, enough for 5. The element at index 2 survives, and the new slots are zero.
        Assert.True(Module1.ResizeAccessAceArray(array, 5u, -1));
        Assert.Equal(new[] { 5, 7 }, new[] { fields[1], fields[2] });
        Assert.Equal(new[] { 0, 0, ace, 0, 0 }, Enumerable.Range(0, 5).Select(index => ((int*)fields[0])[index]));
        // Shrinking keeps the capacity at 7.
        Assert.True(Module1.ResizeAccessAceArray(array, 2u, -1));
        Assert.Equal(new[] { 2, 7 }, new[] { fields[1], fields[2] });
        // Resizing to zero frees the data and clears all three fields.
        Assert.True(Module1.ResizeAccessAceArray(array, 0u, -1));
        Assert.Equal(new[] { 0, 0, 0 }, new[] { fields[0], fields[1], fields[2] });

        AuditAceArray* audit = New<AuditAceArray>();
        // An explicit step of 10 sets the capacity to 10 for a size of 2.
        Assert.True(Module1.ResizeAuditAceArray(audit, 2u, 10));
        Assert.Equal(new[] { 2, 10 }, new[] { ((int*)audit)[1], ((int*)audit)[2] });
        Assert.True(Module1.ResizeAuditAceArray(audit, 0u, -1));
        Assert.Equal(0, *(int*)audit);
    }

    [Fact]
    public void GrowthStepIsAnEighthOfTheSizeBetweenFourAnd1024()
    {
        AccessAceArray* array = New<AccessAceArray>();
        Assert.True(Module1.ResizeAccessAceArray(array, 100u, 0));
        // An eighth of 100 is 12, so the capacity becomes 112, which covers 105.
        Assert.True(Module1.EnsureAccessAceCapacity(array, 105u));
        Assert.Equal(112, ((int*)array)[2]);
        // 112 plus 14 is still below 300, so the capacity becomes exactly 300.
        Assert.True(Module1.EnsureAccessAceCapacity(array, 300u));
        Assert.Equal(300, ((int*)array)[2]);
        Assert.True(Module1.ResizeAccessAceArray(array, 20000u, -1));
        // An eighth of 20000 is 2500, capped at 1024, which gives 21024.
        Assert.True(Module1.EnsureAccessAceCapacity(array, 20001u));
        Assert.Equal(21024, ((int*)array)[2]);
        // A request this large fails and leaves the capacity as it was.
        Assert.False(Module1.EnsureAccessAceCapacity(array, 0x7FFFFFFFu));
        Assert.Equal(21024, ((int*)array)[2]);
    }

    [Fact]
    public void CopyFailureThrowsAndTransferHandsOwnershipOn()
    {
        AccessAcePtr* source = New<AccessAcePtr>();
        // A null target or a null source makes the copy throw ArgumentException.
        Assert.Throws<ArgumentException>(() => Module1.CopyAccessAceElements(null, source, 1u));
        Assert.Throws<ArgumentException>(() => Module1.CopyAuditAceElements((AuditAcePtr*)source, null, 1u));

        *(int*)source = 1234;
        AccessAcePtr* target = New<AccessAcePtr>();
        // The transfer moves the pointer and zeroes the source, so only one slot owns it.
        Module1.TransferAccessAce(target, source);
        Assert.Equal(new[] { 0, 1234 }, new[] { *(int*)source, *(int*)target });
        // Transferring a slot to itself keeps its pointer.
        Module1.TransferAccessAce(target, target);
        Assert.Equal(1234, *(int*)target);
        // The release returns the pointer and clears the slot.
        Assert.Equal(1234, (int)Module1.ReleaseAuditAce((AuditAcePtr*)target));
        Assert.Equal(0, *(int*)target);
    }

    [Fact]
    public void LuidMapGrowsPastHighThresholdAndReusesFreedNodes()
    {
        LuidMap* map = New<LuidMap>();
        int* fields = (int*)map;
        // The map starts with 17 bins and 10 nodes per block; field 9 is the nodes-per-block count
        // at offset 36.
        fields[2] = 17;
        fields[9] = 10;
        // 17 × 2.25 = 38.25 gives a high threshold of 38. The test expects a low threshold of 0
        // here, but 25 with 100 bins.
        Module1.InitHashTable(map, 0.75f, 0.25f, 2.25f, false);
        Assert.Equal(new[] { 38, 0 }, new[] { fields[6], fields[7] });
        _LUID key;
        LuidMap.CNode* node = null;
        for (uint hash = 0; hash < 39u; hash++)
        {
            *(uint*)&key = hash;
            node = Module1.GetOrCreateNode(map, &key, hash % (uint)fields[2], hash);
        }
        // The 39th node passes 38, so the map grows to 39 / 0.75 = 52 bins. The new high threshold
        // is 52 × 2.25 = 117.
        Assert.Equal(new[] { 39, 52, 117, 0 }, new[] { fields[1], fields[2], fields[6], fields[7] });
        Assert.Equal(39, CountNodes(fields, 12));
        // The key's first 32 bits hold the hash, so the last node's key reads 38.
        Assert.Equal(38u, *(uint*)node);
        Assert.Equal(38u, Module1.GetNodeHash(node));

        Unlink(map, node, 12, 16);
        Module1.RemoveNode(map, node);
        // The removed node becomes the head of the free list at offset 44, and the next insert
        // takes it back.
        Assert.Equal((int)node, fields[11]);
        Assert.True(Module1.GetOrCreateNode(map, &key, 38u, 38u) == node);
        // Removing a null node throws a COMException.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => Module1.RemoveNode(map, null));
    }

    [Fact]
    public void LuidMapShrinksOnlyUnlockedAndFreesBlocksWithLastNode()
    {
        LuidMap* map = New<LuidMap>();
        int* fields = (int*)map;
        fields[2] = 100;
        fields[9] = 8;
        Module1.InitHashTable(map, 0.75f, 0.25f, 2.25f, false);
        // 100 × 2.25 = 225 for the high threshold and 100 × 0.25 = 25 for the low one; 26 inserts
        // need four blocks of 8 nodes.
        Assert.Equal(new[] { 225, 25 }, new[] { fields[6], fields[7] });
        _LUID key;
        var nodes = new LuidMap.CNode*[26];
        for (uint hash = 0; hash < 26u; hash++)
        {
            nodes[hash] = Module1.GetOrCreateNode(map, &key, hash % 100u, hash);
        }
        // While the lock count is nonzero, dropping below the low threshold does not shrink the
        // map.
        Module1.IncrementLockCount(map);
        Assert.True(Module1.IsLocked(map));
        for (int index = 0; index < 3; index++)
        {
            if (index == 2)
            {
                // The count is 24 here, below 25, yet the bin count is still 100 because the map
                // is locked.
                Assert.Equal(100, fields[2]);
                Module1.DecrementLockCount(map);
            }
            Unlink(map, nodes[index], 12, 16);
            Module1.RemoveNode(map, nodes[index]);
        }
        // The third removal, once unlocked, leaves 23 nodes. That gives 23 / 0.75 = 30 bins and a
        // high threshold of 30 × 2.25 = 67.
        Assert.Equal(new[] { 23, 30, 67, 0 }, new[] { fields[1], fields[2], fields[6], fields[7] });
        Assert.Equal(23, CountNodes(fields, 12));

        // With the last argument true, the map rehashes at once to 23 / 1 = 23 bins, with a high
        // threshold of 23 × 0.5 = 11.
        Module1.InitHashTable(map, 1f, 0.5f, 0.5f, true);
        Assert.Equal(new[] { 23, 11 }, new[] { fields[2], fields[6] });
        for (int index = 3; index < 26; index++)
        {
            Unlink(map, nodes[index], 12, 16);
            Module1.RemoveNode(map, nodes[index]);
        }
        Assert.True(Module1.IsMapEmpty(map));
        // Removing the last node frees every block, so both the block list and the free list are
        // zero.
        Assert.Equal(new[] { 0, 0 }, new[] { fields[10], fields[11] });
    }

    [Fact]
    public void SidAndStringMapsCopyTheirKeysAndFreeBlocksWithLastNode()
    {
        SidMap* sids = New<SidMap>();
        ((int*)sids)[2] = 17;
        ((int*)sids)[9] = 4;
        // 71 % 17 = 3, so bin 3 matches where Unlink will look.
        Module1.InitSidHashTable(sids, 0.75f, 0.25f, 2.25f, false);
        CSid* sid = New<CSid>();
        ((int*)sid)[5] = 513;
        SidMap.CNode* sidNode = Module1.GetOrCreateSidNode(sids, sid, 3u, 71u);
        // The node holds its own copy of the CSid, so the field at offset 20 comes across.
        Assert.Equal(513, ((int*)sidNode)[5]);
        Assert.Equal(71u, Module1.GetSidNodeHash(sidNode));
        Unlink(sids, sidNode, 100, 104);
        Module1.RemoveSidNode(sids, sidNode);
        Assert.True(Module1.IsMapEmpty(sids));
        Assert.Equal(new[] { 0, 0 }, new[] { ((int*)sids)[10], ((int*)sids)[11] });

        StringMap* names = New<StringMap>();
        ((int*)names)[2] = 17;
        ((int*)names)[9] = 4;
        Module1.InitStringHashTable(names, 0.75f, 0.25f, 2.25f, false);
        sbyte* name = Text("Reports");
        // 22 % 17 and 39 % 17 are both 5, so both nodes share bin 5.
        StringMap.CNode* first = Module1.GetOrCreateStringNode(names, name, 5u, 22u);
        StringMap.CNode* second = Module1.GetOrCreateStringNode(names, Text("Other"), 5u, 39u);
        sbyte* key = *(sbyte**)first;
        // The node keeps a duplicate of the key, not the caller's pointer.
        Assert.True(key != name && Module1.StringsEqual(key, name));
        // Key comparison is case-sensitive.
        Assert.False(Module1.StringsEqual(key, Text("reports")));
        Assert.Equal(22u, Module1.GetStringNodeHash(first));
        Unlink(names, first, 8, 12);
        Module1.RemoveStringNode(names, first);
        // Removing the node frees its key copy and clears the pointer.
        Assert.Equal(0, *(int*)first);
        Unlink(names, second, 8, 12);
        Module1.RemoveStringNode(names, second);
        Assert.Equal(new[] { 0, 0 }, new[] { ((int*)names)[10], ((int*)names)[11] });
    }

    [Fact]
    public void LogWriterBuildsOneTextInOrder()
    {
        Util.LogWriter* log = New<Util.LogWriter>();
        // The two numbers land in the writer's first two fields; the text builds up in the string
        // at offset 8.
        Module1.InitLogWriter(log, 3, 7);
        Module1.WriteLogText(log, Text("count="));
        Module1.WriteLogNumber(log, 42u);
        Module1.WriteLogText2(log, Text(" id="));
        // 4000000000 is above the signed 32-bit range, and it prints unsigned.
        Module1.WriteLogNumber2(log, 4000000000u);
        Module1.WriteLogMessage(log, Str(" done"));
        Assert.Equal("count=42 id=4000000000 done", new string(Module1.GetStringData((basic_string*)((byte*)log + 8))));
        Assert.Equal(new[] { 3, 7 }, new[] { ((int*)log)[0], ((int*)log)[1] });
    }

    static void AssertHeldUntil(Action lockAndUnlock, Action unlock)
    {
        // The thread is a background thread, so a lock that is never released cannot keep the test
        // process alive.
        var entered = new ManualResetEventSlim();
        var other = new Thread(() => { lockAndUnlock(); entered.Set(); }) { IsBackground = true };
        other.Start();
        // The other thread must still be blocked after 300 ms, and must get through within 5 s
        // once the lock is released.
        Assert.False(entered.Wait(300));
        unlock();
        Assert.True(entered.Wait(5000));
        other.Join();
    }

    [Fact]
    public void ScopedLocksKeepASecondThreadOutUntilUnlocked()
    {
        StaticSingleton.CLockable* section = New<StaticSingleton.CLockable>();
        StaticSingleton.ScopedLock* scope = New<StaticSingleton.ScopedLock>();
        Module1.InitStaticScopedLock(scope, section);
        // Monitors are re-entrant for their owner, so only a second thread can show that the
        // section is held.
        AssertHeldUntil(() => { Module1.LockCriticalSection(section); Module1.UnlockCriticalSection(section); }, () => Module1.DestroyStaticScopedLock(scope));

        SharedMemSingleton.CLockable* mutex = New<SharedMemSingleton.CLockable>();
        ((int*)mutex)[1] = 5;
        SharedMemSingleton.ScopedLock* held = New<SharedMemSingleton.ScopedLock>();
        Module1.InitSharedMemScopedLock(held, mutex);
        AssertHeldUntil(() =>
        {
            SharedMemSingleton.ScopedLock* other = New<SharedMemSingleton.ScopedLock>();
            Module1.InitSharedMemScopedLock(other, mutex);
            Module1.UnlockSharedMemScopedLock(other);
        }, () => Module1.UnlockSharedMemScopedLock(held));
    }

    [Fact]
    public void StringsCompareWithoutCaseAndMeasureUtf8()
    {
        Assert.Equal(0, Module1.CompareNoCase(Str("Vault_A"), Str("vault_a")));
        // The shorter string ends with a NUL, which sorts before 's'.
        Assert.True(Module1.CompareNoCase(Str("Vault"), Str("Vaults")) < 0);
        Assert.True(Module1.IsLessNoCase(null, Str("alpha"), Str("BETA")));
        Assert.False(Module1.IsLessNoCase(null, Str("Beta"), Str("alpha")));
        fixed (char* text = "Säkerhet €")
        {
            // Eight ASCII characters, plus 2 bytes for ä and 3 bytes for €, make 13 bytes without
            // a NUL.
            Assert.Equal(13, Module1.GetUtf8Length(text));
        }
    }

    [Fact]
    public void LicenseKeyAndActivationState()
    {
        LicenseKey* key = New<LicenseKey>();
        ((int*)key)[22] = 25;
        ((int*)key)[23] = 3;
        // Fields 22 and 23 sit at offsets 88 and 92; 25 and 3 there give 25000.
        Assert.Equal(25000, Module1.ComputeLicenseValue(key));
        Module1.SetActivationStatus(key, (LicenseKey.ActivationStatus)2);
        Assert.Equal((LicenseKey.ActivationStatus)2, Module1.GetActivationStatus(key));

        d.__l37.ShowMessages* messages = New<d.__l37.ShowMessages>();
        sbyte* expiry = Text("2027-03-01");
        Module1.InitShowMessages(messages, expiry, 30);
        // The first field keeps the caller's pointer itself, not a copy.
        Assert.True(*(sbyte**)messages == expiry);

        ActivationVerification* verification = New<ActivationVerification>();
        ActivationVerificationImpl.InitState* state = New<ActivationVerificationImpl.InitState>();
        ActivationVerificationImpl.InitState* empty = New<ActivationVerificationImpl.InitState>();
        *(int*)state = 9;
        // The call fails while the byte at offset 836 is zero. Once it is set, only the first call
        // with a nonzero state succeeds.
        Assert.False(Module1.TryInitializeOnce(verification, state));
        *((byte*)verification + 836) = 1;
        Assert.True(Module1.TryInitializeOnce(verification, state));
        Assert.False(Module1.TryInitializeOnce(verification, empty));
        Assert.False(Module1.TryInitializeOnce(verification, empty));

        isotime* time = New<isotime>();
        isotime* other = New<isotime>();
        Assert.True(Module1.IsPrefixEqual(time, other));
        ((byte*)other)[15] = 1;
        Assert.False(Module1.IsPrefixEqual(time, other));

        ParseActivationFile* parser = New<ParseActivationFile>();
        SystemValues* system = New<SystemValues>();
        ProductInfo* product = Module1.GetProductInfo(verification);
        Module1.InitActivationFile(parser, system, null, null, null, product, true);
        // The six fields hold the system values, three nulls, 1 for the flag, and the address 648
        // bytes into the verification record.
        Assert.Equal(new[] { (int)system, 0, 0, 0, 1, (int)verification + 648 }, Enumerable.Range(0, 6).Select(index => ((int*)parser)[index]));
    }

    [Fact]
    public void LicenceChecksRefuse()
    {
        Replication.CReplicationActivation* replication = New<Replication.CReplicationActivation>();
        Assert.False(Module1.CheckReplicationActivation(replication, New<DataObjects.CustomerDataObject>()));
        Assert.False(Module1.CheckReplicationActivation(replication, New<DataObjects.ComputerDataObject>()));
        Assert.False(Module1.CheckReplicationActivation(replication, New<DataObjects.LocationDataObject>()));
        basic_string* message = Str("");
        Assert.False(Module1.ValidateModule(New<ActivationVerification>(), Str("Replication"), message));
        // The refusal also replaces the message with a reason that is not empty.
        Assert.NotEqual("", new string(Module1.GetStringData(message)));
    }

    [Fact]
    public void PemBlockRoundTripsInWrappedLines()
    {
        // Eight repeats of a 22-character text, including non-ASCII letters, fill more than one
        // wrapped line.
        string plain = string.Concat(Enumerable.Repeat("Licence 42, Säkerhet; ", 8));
        string pem = Module1.EncryptPemBlock(plain, "LICENSE");
        string[] lines = pem.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("-----BEGIN LICENSE-----", lines.First());
        Assert.Equal("-----END LICENSE-----", lines.Last());
        // Every body line except the last is exactly 76 characters. Lines end with CRLF.
        Assert.All(lines.Skip(1).Take(lines.Length - 3), line => Assert.Equal(76, line.Length));
        Assert.Equal(plain, Module1.DecryptPemBlock(pem, "LICENSE"));
        // A label that does not match, or a block with no END line, gives null.
        Assert.Null(Module1.DecryptPemBlock(pem, "KEY"));
        Assert.Null(Module1.DecryptPemBlock(pem.Replace("-----END LICENSE-----", ""), "LICENSE"));
    }

    [Fact]
    public void GuidParameterHoldsTheGuid()
    {
        var expected = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        // ToByteArray yields the 16 bytes in the same order that the _GUID record holds them.
        byte[] bytes = expected.ToByteArray();
        var command = new SqlCommand("SELECT 1 WHERE @id IS NOT NULL");
        fixed (byte* guid = bytes)
        {
            Module1.AddGuidParameter(command, Text("@id"), (_GUID*)guid);
        }
        Assert.Equal(expected, command.Parameters["@id"].Value);
    }

    [Fact]
    public void UpgradeBigIntIsCopiedFromTheRecord()
    {
        VBigInt* stored = New<VBigInt>();
        ((uint*)stored)[0] = 7u;
        ((uint*)stored)[3] = 0x80000000u;
        ActivationDatabaseAccess_Upgrade* upgrade = New<ActivationDatabaseAccess_Upgrade>();
        ((int*)upgrade)[1] = (int)stored;
        VBigInt result;
        // All four words are copied into the caller's buffer, whose address is returned.
        Assert.True(Module1.GetUpgradeBigInt(upgrade, &result) == &result);
        Assert.Equal(new[] { 7u, 0u, 0u, 0x80000000u }, new[] { ((uint*)&result)[0], ((uint*)&result)[1], ((uint*)&result)[2], ((uint*)&result)[3] });
    }
}
