/*
 * These helpers work on raw native memory for logging, locking and license or activation records,
 * and a managed pair of methods wraps text in an encrypted PEM-style block. Most helpers read or
 * write fixed byte offsets in native structures, so they depend on those layouts. A log writer
 * holds two ints and then a string stream at offset 8. Each lockable keeps its handle or critical
 * section at offset 4. A scoped lock stores its lockable in its first slot and takes the lock when
 * built with a non-null pointer; the matching unlock or destroy releases it. EncryptPemBlock and
 * DecryptPemBlock share one key and one payload layout: an 8-byte IV, then the ciphertext.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal partial class Module1 {
    internal static unsafe int GetUtf8Length(char* pszSource) {
        // Code page 65001 is UTF-8, and a length of -1 makes the count include the terminating
        // null, so 1 is subtracted. For example, "héllo" needs 6 bytes plus the null, so the call
        // returns 7 and this returns 6. A failed call returns 0, so the result is -1.
        return WideCharToMultiByte(65001u, 0u, pszSource, -1, 0, 0, 0, 0) - 1;
    }

    /// <summary>
    /// Writes into the stream at offset 8 and returns self so writes can be chained, as
    /// WriteLogNumber and WriteLogText also do.
    /// </summary>
    internal static unsafe Util.LogWriter* WriteLogMessage(Util.LogWriter* self, std.basic_string* msg) {
        WriteString((std.basic_ostream*)((nint)self + 8), msg);
        return self;
    }

    /// <summary>
    /// Layout: category at offset 0, module at offset 4, and the string stream from offset 8, set
    /// up with the arguments 2 and 1.
    /// </summary>
    internal static unsafe Util.LogWriter* InitLogWriter(Util.LogWriter* self, int category, int module) {
        *(int*)self = category;
        *(int*)((nint)self + 4) = module;
        InitStringStream((std.basic_ostringstream*)((nint)self + 8), 2, 1);
        return self;
    }

    /// <summary>
    /// Releases the handle at offset 4, the same handle LockMutex waits on.
    /// </summary>
    internal static unsafe void UnlockMutex(SharedMemSingleton.CLockable* self) {
        ReleaseMutex(*(int*)((nint)self + 4));
    }

    /// <summary>
    /// The critical section is entered right away. With a null lockable, the scoped lock does
    /// nothing on destroy, lock or unlock.
    /// </summary>
    internal static unsafe StaticSingleton.ScopedLock* InitStaticScopedLock(StaticSingleton.ScopedLock* self, StaticSingleton.CLockable* pLockable) {
        *(StaticSingleton.CLockable**)self = pLockable;
        if (pLockable != null) {
            EnterCriticalSection((_RTL_CRITICAL_SECTION*)((nint)pLockable + 4));
        }
        return self;
    }

    /// <summary>
    /// Leaves the section once, so each enter (from init or LockStaticScopedLock) needs exactly one
    /// matching leave.
    /// </summary>
    internal static unsafe void DestroyStaticScopedLock(StaticSingleton.ScopedLock* self) {
        StaticSingleton.CLockable* lockable = *(StaticSingleton.CLockable**)self;
        if (lockable != null) {
            LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((nint)lockable + 4));
        }
    }

    /// <summary>
    /// Same scheme as the static scoped lock, but it takes the mutex through LockMutex.
    /// </summary>
    internal static unsafe SharedMemSingleton.ScopedLock* InitSharedMemScopedLock(SharedMemSingleton.ScopedLock* self, SharedMemSingleton.CLockable* pLockable) {
        *(SharedMemSingleton.CLockable**)self = pLockable;
        if (pLockable != null) {
            LockMutex(pLockable);
        }
        return self;
    }

    internal static unsafe void LockStaticScopedLock(StaticSingleton.ScopedLock* self) {
        StaticSingleton.CLockable* lockable = *(StaticSingleton.CLockable**)self;
        if (lockable != null) {
            EnterCriticalSection((_RTL_CRITICAL_SECTION*)((nint)lockable + 4));
        }
    }

    internal static unsafe void UnlockStaticScopedLock(StaticSingleton.ScopedLock* self) {
        StaticSingleton.CLockable* lockable = *(StaticSingleton.CLockable**)self;
        if (lockable != null) {
            LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((nint)lockable + 4));
        }
    }

    /// <summary>
    /// Releases the mutex only when a lockable was stored at construction.
    /// </summary>
    internal static unsafe void UnlockSharedMemScopedLock(SharedMemSingleton.ScopedLock* self) {
        SharedMemSingleton.CLockable* lockable = *(SharedMemSingleton.CLockable**)self;
        if (lockable != null) {
            UnlockMutex(lockable);
        }
    }

    internal static unsafe void UnlockCriticalSection(StaticSingleton.CLockable* self) {
        LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((nint)self + 4));
    }

    internal static unsafe void LockCriticalSection(StaticSingleton.CLockable* self) {
        EnterCriticalSection((_RTL_CRITICAL_SECTION*)((nint)self + 4));
    }

    /// <summary>
    /// _stricmp compares the two C strings ignoring ASCII case and returns a negative, zero or
    /// positive value.
    /// </summary>
    internal static unsafe int CompareNoCase(std.basic_string* s1, std.basic_string* s2) => _stricmp(GetStringData(s1), GetStringData(s2));

    /// <summary>
    /// Used as a less-than ordering, this makes "ABC" and "abc" count as the same key.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsLessNoCase(DataObjects.CaseInsensitiveLessString* self, std.basic_string* s1, std.basic_string* s2) {
        return _stricmp(GetStringData(s1), GetStringData(s2)) < 0;
    }

    /// <summary>
    /// All three overloads forward to gfu with OperatingMode.Normal, differing only in the data
    /// object passed.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CheckReplicationActivation(Replication.CReplicationActivation* self, DataObjects.CustomerDataObject* cust) {
        return gfu(self, cust, DataObjects.TaskDataObject.OperatingMode.Normal);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CheckReplicationActivation(Replication.CReplicationActivation* self, DataObjects.ComputerDataObject* comp) {
        return gfu(self, comp, DataObjects.TaskDataObject.OperatingMode.Normal);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CheckReplicationActivation(Replication.CReplicationActivation* self, DataObjects.LocationDataObject* custLocation) {
        return gfu(self, custLocation, DataObjects.TaskDataObject.OperatingMode.Normal);
    }

    /// <summary>
    /// Zeroes the three ints at offsets 0, 4 and 8.
    /// </summary>
    internal static unsafe ActivationExpiry* InitActivationExpiry(ActivationExpiry* self) {
        *(int*)self = 0;
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
        return self;
    }

    /// <summary>
    /// Returns a pointer into self, not a copy, so it stays usable only while self does.
    /// </summary>
    internal static unsafe ProductInfo* GetProductInfo(ActivationVerification* self) {
        return (ProductInfo*)((nint)self + 648);
    }

    /// <summary>
    /// Forwards to giz with VALIDATION_ALL.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ValidateModule(ActivationVerification* self, std.basic_string* moduleOption, std.basic_string* message) {
        return giz(self, moduleOption, ValidationTypes.VALIDATION_ALL, message);
    }

    /// <summary>
    /// The expiry pointer comes first and the day count right after it, at offset 4 or 8 depending
    /// on pointer size.
    /// </summary>
    internal static unsafe d.__l37.ShowMessages* InitShowMessages(d.__l37.ShowMessages* self, sbyte* expiry, int expiryDays) {
        *(sbyte**)self = expiry;
        *(int*)((nint)self + sizeof(sbyte*)) = expiryDays;
        return self;
    }

    /// <summary>
    /// Returns true only when the flag byte at 836 is set and the state stored at 840 matches the
    /// new state byte for byte and is not all zero; nothing is written then. In every other case
    /// the new state overwrites the stored one and false is returned. This method never changes the
    /// flag byte itself.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool TryInitializeOnce(ActivationVerification* self, ActivationVerificationImpl.InitState* state) {
        bool alreadyInitialized = false;
        if (*(byte*)((nint)self + 836) != 0) {
            ActivationVerificationImpl.InitState* current = (ActivationVerificationImpl.InitState*)((nint)self + 840);
            alreadyInitialized = InitStatesEqual(current, state) && !IsEmptyInitState(current);
        }
        if (!alreadyInitialized) {
            AssignInitState((ActivationVerificationImpl.InitState*)((nint)self + 840), state);
        }
        return alreadyInitialized;
    }

    /// <summary>
    /// The mode is stored as an int at offset 1080.
    /// </summary>
    internal static unsafe void SetLockingMode(ActivationVerification* self, ActivationVerification.LockingMode mode) {
        *(int*)((nint)self + 1080) = (int)mode;
    }

    internal static unsafe Util.LogWriter* WriteLogNumber(Util.LogWriter* self, uint value) {
        WriteNumber((std.basic_ostream*)((nint)self + 8), value);
        return self;
    }

    internal static unsafe Util.LogWriter* WriteLogText(Util.LogWriter* self, sbyte* text) {
        WriteText((std.basic_ostream*)((nint)self + 8), text);
        return self;
    }

    /// <summary>
    /// Only the first 16 bytes are compared, so differences in any later bytes are ignored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPrefixEqual(isotime* self, isotime* other) {
        byte* left = (byte*)self;
        byte* right = (byte*)other;
        for (int index = 0; index < 16; index++) {
            if (left[index] != right[index]) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The status int at offset 112 is the one GetActivationStatus reads.
    /// </summary>
    internal static unsafe void SetActivationStatus(LicenseKey* self, LicenseKey.ActivationStatus activated) {
        *(int*)((nint)self + 112) = (int)activated;
    }

    /// <summary>
    /// Raw int getters for offsets 76 to 104, in steps of 4.
    /// </summary>
    internal static unsafe int GetField76(LicenseKey* self) => *(int*)((nint)self + 76);

    internal static unsafe int GetField80(LicenseKey* self) => *(int*)((nint)self + 80);

    internal static unsafe int GetField84(LicenseKey* self) => *(int*)((nint)self + 84);

    internal static unsafe int GetField88(LicenseKey* self) => *(int*)((nint)self + 88);

    internal static unsafe int GetField92(LicenseKey* self) => *(int*)((nint)self + 92);

    internal static unsafe int GetField96(LicenseKey* self) => *(int*)((nint)self + 96);

    internal static unsafe int GetField100(LicenseKey* self) => *(int*)((nint)self + 100);

    internal static unsafe int GetField104(LicenseKey* self) => *(int*)((nint)self + 104);

    internal static unsafe LicenseKey.ActivationStatus GetActivationStatus(LicenseKey* self) => (LicenseKey.ActivationStatus)(*(int*)((nint)self + 112));

    /// <summary>
    /// Computes 10 raised to the int at offset 92, times the int at offset 88. For example, 3 and 5
    /// give 1000 * 5 = 5000. The power is truncated to int before the multiply, so an exponent of
    /// -1 gives 0.1, which becomes 0, and the result is 0.
    /// </summary>
    internal static unsafe int ComputeLicenseValue(LicenseKey* self) => (int)System.Math.Pow(10d, *(int*)((nint)self + 92)) * *(int*)((nint)self + 88);

    /// <summary>
    /// Turns the text into UTF-8 and encrypts it with TripleDES in CBC mode with PKCS7 padding. A
    /// new random IV is made on each call, so the same input gives different output each time.
    /// </summary>
    internal static string EncryptPemBlock(string plainText, string sTitle) {
        string header = string.Format("-----BEGIN {0}-----", sTitle);
        string footer = string.Format("-----END {0}-----", sTitle);
        UTF8Encoding encoding = new UTF8Encoding();
        byte[] plainBytes = encoding.GetBytes(plainText);
        byte[] key = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY_24_BYTES");
        TripleDES tripleDes = new TripleDESCryptoServiceProvider();
        tripleDes.Key = key;
        tripleDes.GenerateIV();
        tripleDes.Mode = CipherMode.CBC;
        tripleDes.Padding = PaddingMode.PKCS7;
        ICryptoTransform encryptor = tripleDes.CreateEncryptor();
        byte[] cipherBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
        // The IV comes before the ciphertext so the decryptor can recover it. For example, 20
        // plaintext bytes pad to 24 cipher bytes, giving a 32-byte payload and 44 base64
        // characters.
        byte[] payload = new byte[cipherBytes.Length + 8];
        tripleDes.IV.CopyTo(payload, 0);
        cipherBytes.CopyTo(payload, 8);
        string encoded = Convert.ToBase64String(payload);
        // Header, body wrapped at 76 characters, and footer, each followed by CRLF.
        return string.Format("{0}\r\n{1}\r\n{2}\r\n", header, WrapBase64Lines(encoded, 76), footer);
    }

    /// <summary>
    /// Returns null when the header or the footer is missing. The footer is searched from the start
    /// of the text, not from after the header.
    /// </summary>
    internal static string DecryptPemBlock(string pemText, string sTitle) {
        UTF8Encoding encoding = new UTF8Encoding();
        byte[] key = Encoding.ASCII.GetBytes("PLACEHOLDER_KEY_24_BYTES");
        string header = string.Format("-----BEGIN {0}-----", sTitle);
        string footer = string.Format("-----END {0}-----", sTitle);
        int start = pemText.IndexOf(header);
        if (start < 0) {
            return null;
        }
        start = header.Length + start;
        int end = pemText.IndexOf(footer);
        if (end < 0) {
            return null;
        }
        // The substring ends one character before the footer, which drops the "\n" of the CRLF
        // before it. The leftover "\r" and the line breaks are whitespace, which
        // Convert.FromBase64String skips.
        byte[] payload = Convert.FromBase64String(pemText.Substring(start, end - start - 1));
        System.Security.Cryptography.TripleDES tripleDes = new TripleDESCryptoServiceProvider();
        // The first 8 bytes are the IV. A payload shorter than 8 bytes throws
        // IndexOutOfRangeException here.
        byte[] iv = new byte[8];
        int index = 0;
        do {
            iv[index] = payload[index];
            index = index + 1;
        } while (index < 8);
        tripleDes.Mode = CipherMode.CBC;
        byte[] plainBytes = tripleDes.CreateDecryptor(key, iv).TransformFinalBlock(payload, 8, payload.Length - 8);
        return encoding.GetString(plainBytes);
    }

    /// <summary>
    /// Inserts CRLF after every lineLength characters but never after the last one. For example,
    /// "ABCDEFGHIJ" with 4 gives "ABCD\r\nEFGH\r\nIJ", and "ABCDEFGH" gives no trailing break.
    /// Empty text returns an empty string, and a lineLength of 0 with non-empty text throws
    /// DivideByZeroException.
    /// </summary>
    internal static string WrapBase64Lines(string text, int lineLength) {
        StringBuilder builder = new StringBuilder();
        int position = 0;
        if (0 < text.Length) {
            do {
                builder.Append(text[position]);
                int next = position + 1;
                // The position > 0 test means that with lineLength 1, "ABC" becomes "AB\r\nC",
                // since no break follows the first character.
                if (next % lineLength == 0 && position > 0 && position != text.Length - 1) {
                    builder.Append("\r\n");
                }
                position = next;
            } while (position < text.Length);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The mode is the first field of the struct.
    /// </summary>
    internal static unsafe ActivationDatabaseAccessMode.Mode GetAccessMode(ActivationDatabaseAccessMode* self) => *(ActivationDatabaseAccessMode.Mode*)self;

    internal static unsafe ValidationStatus ValidateOptions(ActivationOptions* self, ActivationSettings* compareValues, std.basic_string* message) {
        return ValidationStatus.VALIDATION_SUCCEEDED;
    }

    internal static unsafe ValidationStatus ValidateSoftwareInfo(SoftwareInfo* self, SoftwareValues* compareValues, std.basic_string* warningMsg) {
        return ValidationStatus.VALIDATION_SUCCEEDED;
    }

    /// <summary>
    /// Rebuilds a System.Guid from the native layout: a uint at offset 0, ushorts at 4 and 6, then
    /// 8 single bytes at 8 to 15. The parameter name is read from the null-terminated string
    /// strParam.
    /// </summary>
    internal static unsafe void AddGuidParameter(System.Data.SqlClient.SqlCommand cmd, sbyte* strParam, _GUID* guid) {
        Guid value = new System.Guid((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
        cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter(new string(strParam), value));
    }

    internal static unsafe VBigInt* GetUpgradeBigInt(ActivationDatabaseAccess_Upgrade* self, VBigInt* result) {
        // Copies the value the shared pointer at offset 4 refers to into result and returns
        // result.
        CopyBigInt(GetPointer((boost.shared_ptr*)((nint)self + 4)), result);
        return result;
    }

    internal static unsafe void LockMutex(SharedMemSingleton.CLockable* self) {
        // 0xFFFFFFFF is INFINITE, so the call blocks until the mutex is acquired.
        WaitForSingleObject(*(int*)((nint)self + 4), 0xFFFFFFFFu);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool InitStatesEqual(ActivationVerificationImpl.InitState* self, ActivationVerificationImpl.InitState* other) {
        // Compares every byte of the struct, padding included, so two states match only if their
        // raw memory is identical.
        for (int index = 0; index < sizeof(ActivationVerificationImpl.InitState); index++) {
            if (((byte*)self)[index] != ((byte*)other)[index]) {
                return false;
            }
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEmptyInitState(ActivationVerificationImpl.InitState* self) {
        // A default instance is all zero bytes, so this is true only when every byte of self is
        // zero.
        ActivationVerificationImpl.InitState empty = default;
        return InitStatesEqual(self, &empty);
    }

    /// <summary>
    /// Copies the whole struct by value, so later changes to other do not affect self.
    /// </summary>
    internal static unsafe void AssignInitState(ActivationVerificationImpl.InitState* self, ActivationVerificationImpl.InitState* other) {
        *self = *other;
    }

    /// <summary>
    /// Copies the whole value into result.
    /// </summary>
    internal static unsafe void CopyBigInt(VBigInt* value, VBigInt* result) {
        *result = *value;
    }
}
