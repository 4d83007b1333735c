// The licence and activation manager's own records, in their 32-bit native layouts: each is only as
// big as the offsets that Module1 reads and writes in it.
internal unsafe struct _GUID { fixed byte b[16]; }
/// <summary>
/// Twenty-four bytes, the size of a 32-bit Windows CRITICAL_SECTION. EnterCriticalSection keys its
/// monitor on this record's address, so the record must not move between entering and leaving.
/// </summary>
internal unsafe struct _RTL_CRITICAL_SECTION { fixed byte b[24]; }
internal unsafe struct ProductInfo { fixed byte b[188]; }
/// <summary>
/// These records have no fields here; C# still gives each a size of 1, so code handles them only
/// through pointers.
/// </summary>
internal struct SoftwareValues { }
internal struct ActivationSettings { }
internal struct ActivationOptions { }
internal struct SoftwareInfo { }
internal unsafe struct ActivationExpiry { fixed byte b[12]; }
internal unsafe struct isotime { fixed byte b[16]; }
/// <summary>
/// Four 32-bit words, copied whole from the record that an upgrade points at.
/// </summary>
internal unsafe struct VBigInt { fixed uint words[4]; }
/// <summary>
/// The 32-bit field at offset 4 holds the address of a VBigInt.
/// </summary>
internal unsafe struct ActivationDatabaseAccess_Upgrade { fixed byte b[12]; }
internal enum ValidationTypes { VALIDATION_ALL }
internal enum ValidationStatus { VALIDATION_SUCCEEDED }

internal unsafe struct LicenseKey
{
    fixed byte b[116];
    /// <summary>
    /// The enum has no named members. Statuses are plain integers cast to it, such as 2.
    /// </summary>
    internal enum ActivationStatus { }
}

internal unsafe struct ActivationDatabaseAccessMode
{
    fixed byte b[4];
    internal enum Mode { }
}

/// <summary>
/// TryInitializeOnce refuses while the byte at offset 836 is zero.
/// </summary>
internal unsafe struct ActivationVerification
{
    fixed byte b[1084];
    internal enum LockingMode { }
}

namespace ActivationVerificationImpl
{
    internal unsafe struct InitState { fixed byte b[16]; }
}

namespace d.__l37
{
    internal unsafe struct ShowMessages { fixed byte b[16]; }
}

namespace Util
{
    internal unsafe struct LogWriter { fixed byte b[36]; }
}

namespace SharedMemSingleton
{
    /// <summary>
    /// The 32-bit field at offset 4 is the mutex handle that the shared-memory scoped lock waits
    /// on.
    /// </summary>
    internal unsafe struct CLockable { fixed byte b[8]; }
    internal unsafe struct ScopedLock { fixed byte b[4]; }
}

namespace StaticSingleton
{
    internal unsafe struct CLockable { fixed byte b[28]; }
    internal unsafe struct ScopedLock { fixed byte b[4]; }
}

namespace Replication
{
    internal struct CReplicationActivation { }
}

namespace DataObjects
{
    internal struct CaseInsensitiveLessString { }
    internal struct CustomerDataObject { }
    internal struct ComputerDataObject { }
    internal struct LocationDataObject { }
    internal struct TaskDataObject
    {
        internal enum OperatingMode { Normal }
    }
}

namespace VLManager_External
{
    internal unsafe struct AccessAcePtr { fixed byte b[4]; }
    internal unsafe struct AuditAcePtr { fixed byte b[4]; }
    internal unsafe struct FileMappingPtr { fixed byte b[4]; }
    internal unsafe struct AccessAceArray { fixed byte b[16]; }
    internal unsafe struct AuditAceArray { fixed byte b[16]; }
    internal unsafe struct _LUID { fixed byte b[8]; }

    internal unsafe struct LuidMap
    {
        fixed byte b[48];
        /// <summary>
        /// Each 20-byte node holds its 8-byte _LUID key at offset 0, its next-node link at 12 and
        /// its stored hash at 16.
        /// </summary>
        internal unsafe struct CNode { fixed byte b[20]; }
    }

    internal unsafe struct SidMap
    {
        fixed byte b[48];
        /// <summary>
        /// A node holds its own CSid copy in its first 100 bytes, its link at 100 and its hash at
        /// 104.
        /// </summary>
        internal unsafe struct CNode { fixed byte b[108]; }
        internal unsafe struct CPair { fixed byte b[104]; }
    }

    internal unsafe struct StringMap
    {
        fixed byte b[48];
        /// <summary>
        /// A node holds a pointer to its own copy of the key at offset 0, its link at 8 and its
        /// hash at 12.
        /// </summary>
        internal unsafe struct CNode { fixed byte b[16]; }
        /// <summary>
        /// The first field is the key pointer that DestroyStringPairContents frees and zeroes.
        /// </summary>
        internal unsafe struct CPair { fixed byte b[8]; }
    }

    /// <summary>
    /// Six 32-bit fields, all of which InitActivationFile fills.
    /// </summary>
    internal unsafe struct ParseActivationFile { fixed byte b[24]; }
    internal struct SystemValues { }
    internal struct LicenseValues { }
    internal unsafe struct SubProduct { fixed byte b[64]; }
    internal unsafe struct Product { fixed byte b[48]; }
    internal unsafe struct iw { fixed byte b[12]; }
    internal unsafe struct ActivationSubProduct { fixed byte b[36]; }
    internal unsafe struct NetworkAdaptorValues { fixed byte b[32]; }
    internal unsafe struct zb { fixed byte b[52]; }
    internal unsafe struct amg { fixed byte b[12]; }
    internal unsafe struct amh { fixed byte b[12]; }
    internal unsafe struct amk { fixed byte b[12]; }
    internal unsafe struct aml { fixed byte b[12]; }
    internal unsafe struct amm { fixed byte b[12]; }
    internal unsafe struct amx { fixed byte b[12]; }
    internal unsafe struct amr { fixed byte b[12]; }
    internal unsafe struct amv { fixed byte b[12]; }
    internal unsafe struct amw { fixed byte b[12]; }
    internal unsafe struct amy { fixed byte b[12]; }
}
