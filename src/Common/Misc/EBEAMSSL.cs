/*
 * Writes native Windows and C runtime structures at fixed byte offsets, using P/Invoke entry
 * points into kernel32, crypt32, secur32, ws2_32 and the C/C++ runtime libraries. Static helpers
 * fill in SSPI buffer descriptors, a per-client record, a mutex guard and runtime string, locale
 * and allocator objects. Each descriptor must go through its Init helper first: that call writes
 * the header and points it at the entry array that the Set, Clear and Get helpers then index.
 * Every pointer is stored through an int, so all layouts assume 4-byte pointers. A small managed
 * struct at the end carries certificate bytes with a chain-policy status.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.VisualC;

#pragma warning disable 1591, 0028
#pragma warning disable 3021, 3005
                                                  
internal class Module
{
	/// <summary>
	/// Every import uses PreserveSig, so native results such as BOOL ints, status codes and handles
	/// come back unchanged and are never turned into exceptions; callers must test the return value
	/// and, where the API sets it, read GetLastError.
	/// </summary>
	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int FreeLibrary (HINSTANCE__ * module);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern HINSTANCE__ * LoadLibraryA (sbyte* fileName);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int GetVersionExA (_OSVERSIONINFOA* versionInfo);

	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int CertVerifyCertificateChainPolicy (sbyte* policyOid, _CERT_CHAIN_CONTEXT* chainContext, _CERT_CHAIN_POLICY_PARA* policyPara, _CERT_CHAIN_POLICY_STATUS* policyStatus);

	/// <summary>
	/// Releases a chain context that CertGetCertificateChain wrote through its double-pointer
	/// output, so each successful get needs exactly one matching free.
	/// </summary>
	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void CertFreeCertificateChain (_CERT_CHAIN_CONTEXT* chainContext);

	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int CertGetCertificateChain (void* chainEngine, _CERT_CONTEXT* certContext, _FILETIME* time, void* additionalStore, _CERT_CHAIN_PARA* chainPara, uint flags, void* reserved, _CERT_CHAIN_CONTEXT** chainContext);

	[DllImport("secur32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int QuerySecurityPackageInfoA (sbyte* packageName, _SecPkgInfoA** packageInfo);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void free (void* memory);

	/// <summary>
	/// InitMutexLock calls this with 0xffffffff, the Win32 INFINITE value, so it has no timeout.
	/// </summary>
	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern uint WaitForSingleObject (void* handle, uint milliseconds);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int ReleaseMutex (void* mutex);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* CreateMutexA (_SECURITY_ATTRIBUTES* attributes, int initialOwner, sbyte* name);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void InitializeCriticalSection (_RTL_CRITICAL_SECTION* criticalSection);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void __CxxUnregisterExceptionObject (void* exceptionObject, int rethrow);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int __CxxRegisterExceptionObject (void* exceptionPointers, void* storage);

	/// <summary>
	/// AllocateChars and AllocateRaw use this, and DeallocateChars pairs it with delete, so memory
	/// from these helpers must not go to free.
	/// </summary>
	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* @new (uint size);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int __CxxQueryExceptionSize ();

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void delete (void* memory);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int __CxxDetectRethrow (void* exceptionPointers);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int __CxxExceptionFilter (void* exceptionPointers, void* type, int adjectives, void* buildObject);

	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* PFXImportCertStore (_CRYPTOAPI_BLOB* pfx, ushort* password, uint flags);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void fw (void* memory);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int ReadFile (void* file, void* buffer, uint bytesToRead, uint* bytesRead, _OVERLAPPED* overlapped);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int CloseHandle (void* handle);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* fx (uint size);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern uint GetFileSize (void* file, uint* fileSizeHigh);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void OutputDebugStringA (sbyte* text);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* CreateFileA (sbyte* fileName, uint desiredAccess, uint shareMode, _SECURITY_ATTRIBUTES* attributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void _makepath (sbyte* path, sbyte* drive, sbyte* dir, sbyte* fname, sbyte* ext);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void _splitpath (sbyte* path, sbyte* drive, sbyte* dir, sbyte* fname, sbyte* ext);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern uint GetModuleFileNameA (HINSTANCE__* module, sbyte* fileName, uint size);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* malloc (uint size);

	/// <summary>
	/// MoveChars relies on memmove rather than a plain copy because source and destination may
	/// overlap.
	/// </summary>
	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* memmove (void* destination, void* source, uint count);

	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int CertFreeCertificateContext (_CERT_CONTEXT* certContext);

	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int CertCloseStore (void* store, uint flags);

	/// <summary>
	/// When previousContext is not null the search continues after that certificate and the API
	/// releases it, so a loop must not free it a second time.
	/// </summary>
	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern _CERT_CONTEXT* CertFindCertificateInStore (void* store, uint encodingType, uint findFlags, uint findType, void* findPara, _CERT_CONTEXT* previousContext);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern uint strlen (sbyte* text);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static extern void SetLastError (uint errorCode);

	[DllImport("WS2_32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int gethostname (sbyte* name, int length);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static extern uint GetLastError ();

	[DllImport("crypt32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void* CertOpenStore (sbyte* storeProvider, uint encodingType, uint cryptProvider, uint flags, void* para);

	[DllImport("KERNEL32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void DeleteCriticalSection (_RTL_CRITICAL_SECTION* criticalSection);

	[DllImport("MSVCP90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void fy (std._Lockit* lockit);

	[DllImport("MSVCP90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SpecialName, SuppressUnmanagedCodeSecurity]
	public static unsafe extern std._Lockit* fz (std._Lockit* lockit, int kind);

	[DllImport("MSVCP90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void ga (std._String_base* stringBase);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void _CxxThrowException (void* exceptionObject, _s__ThrowInfo* throwInfo);

	[DllImport("MSVCP90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern void gb (std._String_base* stringBase);

	[DllImport("MSVCR90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern int gc (void* destination, uint size, void* source);

	[DllImport("MSVCP90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static extern void fe (int value);

	[DllImport("MSVCP90.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern std.aj* fi (std.aj* target, std.aj* source, uint position, uint count);

	/// <summary>
	/// The table returned here is the pointer that InitClientData and the InitBufferDesc helpers
	/// store at their offsets 24 and 12.
	/// </summary>
	[DllImport("secur32.dll")]
	[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity]
	public static unsafe extern _SECURITY_FUNCTION_TABLE_A* InitSecurityInterfaceA ();

	/// <summary>
	/// Sets up a client record in place and returns the same pointer so it can be chained. The byte
	/// at offset 20 becomes 1 and the security function table goes into offset 24. The ints at
	/// offsets 0, 4 and 12 become -1, and those at 8 and 16 become 0. The record must be at least
	/// 28 bytes long.
	/// </summary>
	[SpecialName]
	public static unsafe ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer.SSLServer.CLIENTDATA* InitClientData (ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer.SSLServer.CLIENTDATA* h, _SECURITY_FUNCTION_TABLE_A* pSecFunc)
	{
		*((sbyte*)h + 20) = 1;
		*(int*)((byte*)h + 24) = (int)pSecFunc;
		*(int*)h = -1;
		*(int*)((byte*)h + 4) = -1;
		*(int*)((byte*)h + 12) = -1;
		*(int*)((byte*)h + 8) = 0;
		*(int*)((byte*)h + 16) = 0;
		return h;
	}

	/// <summary>
	/// Stores the mutex handle in the guard's first int and blocks until the calling thread owns
	/// the mutex. Because Win32 mutexes belong to a thread, ReleaseMutexLock must run on this same
	/// thread later.
	/// </summary>
	[SpecialName]
	public static unsafe ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer.MutexLock* InitMutexLock (ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer.MutexLock* h, void* hMutex)
	{
		*(int*)h = (int)hMutex;
		WaitForSingleObject(hMutex, 0xffffffff);
		return h;
	}

	/// <summary>
	/// Releases the handle saved by InitMutexLock; it needs no argument other than the guard
	/// because the handle is read back from offset 0.
	/// </summary>
	public static unsafe void ReleaseMutexLock (ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer.MutexLock* h)
	{
		ReleaseMutex((void*)*(int*)h);
	}
	
	/// <summary>
	/// Lays out an SSPI SecBufferDesc header followed by two SecBuffer entries of 12 bytes each.
	/// Offset 0 gets version 0, offset 4 the count 2, and offset 8 a pointer to the entries at
	/// offset 16. The function table goes in the gap at 12, and the release flag goes after the
	/// entries at 16 + 2*12 = 40.
	/// </summary>
	[SpecialName]
	public static unsafe BufferDesc2* InitBufferDesc2 (BufferDesc2* h, _SECURITY_FUNCTION_TABLE_A* pSecurityFunc, [MarshalAs(UnmanagedType.U1)] bool bRelease)
	{
		*(int*)((byte*)h + 12) = (int)pSecurityFunc;
		*(bool*)((byte*)h + 40) = bRelease;
		*(int*)((byte*)h + 4) = 2;
		*(int*)((byte*)h + 8) = (int)((byte*)h + 16);
		*(int*)h = 0;
		return h;
	}

	/// <summary>
	/// Each entry holds cbBuffer, BufferType and pvBuffer in that order. For nBuff = 1 the length
	/// goes to 28, type 2 (SECBUFFER_TOKEN) to 32, and the pointer to (1+2)*12 = 36, which is the
	/// same as 16 + 12*1 + 8.
	/// </summary>
	public static unsafe void SetTokenBuffer2 (BufferDesc2* h, int nBuff, void* pvBuffer, int nLen)
	{
		*(int*)((byte*)h + nBuff * 12 + 20) = 2;
		*(int*)((byte*)h + nBuff * 12 + 16) = nLen;
		*(int*)((byte*)h + (nBuff + 2) * 12) = (int)pvBuffer;
	}

	/// <summary>
	/// Zeroes the type, the length and the pointer of one entry, so SSPI sees an empty
	/// SECBUFFER_EMPTY slot there.
	/// </summary>
	public static unsafe void ClearBuffer2 (BufferDesc2* h, int nBuff)
	{
		*(int*)((byte*)h + nBuff * 12 + 20) = 0;
		*(int*)((byte*)h + nBuff * 12 + 16) = 0;
		*(int*)((byte*)h + (nBuff + 2) * 12) = 0;
	}

	/// <summary>
	/// Returns the address of entry i with no bounds check, so i must be 0 or 1 to stay below the
	/// count of 2 that InitBufferDesc2 set.
	/// </summary>
	public static unsafe _SecBuffer* GetBuffer2 (BufferDesc2* h, uint i)
	{
		return (_SecBuffer*)((byte*)h + (int)(i * 12u) + 16);
	}

	/// <summary>
	/// Works like InitBufferDesc2 but with a single entry, so the count is 1 and the release flag
	/// sits at 16 + 12 = 28.
	/// </summary>
	[SpecialName]
	public static unsafe BufferDesc1* InitBufferDesc1 (BufferDesc1* h, _SECURITY_FUNCTION_TABLE_A* pSecurityFunc, [MarshalAs(UnmanagedType.U1)] bool bRelease)
	{
		*(int*)((byte*)h + 12) = (int)pSecurityFunc;
		*(bool*)((byte*)h + 28) = bRelease;
		*(int*)((byte*)h + 4) = 1;
		*(int*)((byte*)h + 8) = (int)((byte*)h + 16);
		*(int*)h = 0;
		return h;
	}

	/// <summary>
	/// Uses the same offset arithmetic as SetTokenBuffer2, and nBuff must be 0 because the
	/// descriptor has one entry; with 0 the fields land at 16, 20 and 24.
	/// </summary>
	public static unsafe void SetTokenBuffer1 (BufferDesc1* h, int nBuff, void* pvBuffer, int nLen)
	{
		*(int*)((byte*)h + nBuff * 12 + 20) = 2;
		*(int*)((byte*)h + nBuff * 12 + 16) = nLen;
		*(int*)((byte*)h + (nBuff + 2) * 12) = (int)pvBuffer;
	}

	/// <summary>
	/// Only i = 0 lies inside the single-entry array.
	/// </summary>
	public static unsafe _SecBuffer* GetBuffer1 (BufferDesc1* h, uint i)
	{
		return (_SecBuffer*)((byte*)h + (int)(i * 12u) + 16);
	}

	/// <summary>
	/// Builds a four-entry descriptor: the count is 4, the entries run from offset 16 to 63, and
	/// the release flag sits at 16 + 4*12 = 64. This shape suits stream encryption, with header,
	/// data and trailer entries in separate slots.
	/// </summary>
	[SpecialName]
	public static unsafe BufferDesc4* InitBufferDesc4 (BufferDesc4* h, _SECURITY_FUNCTION_TABLE_A* pSecurityFunc, [MarshalAs(UnmanagedType.U1)] bool bRelease)
	{
		*(int*)((byte*)h + 12) = (int)pSecurityFunc;
		*(bool*)((byte*)h + 64) = bRelease;
		*(int*)((byte*)h + 4) = 4;
		*(int*)((byte*)h + 8) = (int)((byte*)h + 16);
		*(int*)h = 0;
		return h;
	}

	/// <summary>
	/// Marks the entry as SSPI type 1, SECBUFFER_DATA, holding nLen bytes at pvBuffer.
	/// </summary>
	public static unsafe void SetDataBuffer4 (BufferDesc4* h, int nBuff, void* pvBuffer, int nLen)
	{
		*(int*)((byte*)h + nBuff * 12 + 20) = 1;
		*(int*)((byte*)h + nBuff * 12 + 16) = nLen;
		*(int*)((byte*)h + (nBuff + 2) * 12) = (int)pvBuffer;
	}

	/// <summary>
	/// Type 7 is SECBUFFER_STREAM_HEADER; nLen should be large enough for the header size the
	/// security package needs.
	/// </summary>
	public static unsafe void SetStreamHeaderBuffer4 (BufferDesc4* h, int nBuff, void* pvBuffer, int nLen)
	{
		*(int*)((byte*)h + nBuff * 12 + 20) = 7;
		*(int*)((byte*)h + nBuff * 12 + 16) = nLen;
		*(int*)((byte*)h + (nBuff + 2) * 12) = (int)pvBuffer;
	}

	/// <summary>
	/// Type 6 is SECBUFFER_STREAM_TRAILER. Apart from the type value, the offsets match the data
	/// and header setters.
	/// </summary>
	public static unsafe void SetStreamTrailerBuffer4 (BufferDesc4* h, int nBuff, void* pvBuffer, int nLen)
	{
		*(int*)((byte*)h + nBuff * 12 + 20) = 6;
		*(int*)((byte*)h + nBuff * 12 + 16) = nLen;
		*(int*)((byte*)h + (nBuff + 2) * 12) = (int)pvBuffer;
	}

	/// <summary>
	/// Empties one of the four entries in the same way as ClearBuffer2.
	/// </summary>
	public static unsafe void ClearBuffer4 (BufferDesc4* h, int nBuff)
	{
		*(int*)((byte*)h + nBuff * 12 + 20) = 0;
		*(int*)((byte*)h + nBuff * 12 + 16) = 0;
		*(int*)((byte*)h + (nBuff + 2) * 12) = 0;
	}

	/// <summary>
	/// Valid for i from 0 to 3; the address math is i*12 + 16, done in unsigned arithmetic before
	/// the cast.
	/// </summary>
	public static unsafe _SecBuffer* GetBuffer4 (BufferDesc4* h, uint i)
	{
		return (_SecBuffer*)((byte*)h + (int)(i * 12u) + 16);
	}

	public static unsafe void AssignChar (sbyte*_Left, sbyte*_Right)
	{
		*_Left = *_Right;
	}

	/// <summary>
	/// Returns the destination pointer that memmove hands back, so the result equals _First1.
	/// </summary>
	public static unsafe sbyte* MoveChars (sbyte*_First1, sbyte*_First2, uint _Count)
	{
		return (sbyte*)memmove(_First1, _First2, _Count);
	}

	/// <summary>
	/// Returns h unchanged and ignores source, because the object holds no state that needs
	/// copying.
	/// </summary>
	[SpecialName]
	public static unsafe std.ai* CopyAllocator (std.ai* h, std.ai* source)
	{
		return h;
	}

	/// <summary>
	/// Moves the single int from _Right into h and zeroes _Right, so only h holds the value
	/// afterward.
	/// </summary>
	[SpecialName]
	public static unsafe std._Timevec* MoveConstructTimevec (std._Timevec*h, std._Timevec*_Right)
	{
		*(int*)h = *(int*)_Right;
		*(int*)_Right = 0;
		return h;
	}

	/// <summary>
	/// Makes the same two writes as MoveConstructTimevec: it copies the int and clears the source.
	/// </summary>
	public static unsafe std._Timevec* AssignTimevec (std._Timevec*h, std._Timevec*_Right)
	{
		*(int*)h = *(int*)_Right;
		*(int*)_Right = 0;
		return h;
	}

	/// <summary>
	/// Copies the first int of _Right into h and passes that same value to fe.
	/// </summary>
	[SpecialName]
	public static unsafe std.locale* CopyLocale (std.locale* h, std.locale* _Right)
	{
		int i = *(int*)_Right;
		*(int*)h = i;
		fe(i);
		return h;
	}

	/// <summary>
	/// Sets the object at h to an empty state first: the word at index 6 becomes 15, the word at
	/// index 5 becomes 0, and a zero byte goes at offset 4. Only then is _Right handed to fi.
	/// </summary>
	[SpecialName]
	public static unsafe std.aj* CopyString (std.aj*h, std.aj*_Right)
	{
		*((uint*)h + 6) = 15;
		*((uint*)h + 5) = 0;
		*((sbyte*)h + 4) = 0;
		// Position 0 and count 0xffffffff cover the whole of _Right.
		fi(h, _Right, 0, 0xffffffffU);
		return h;
	}

	/// <summary>
	/// Returns the word at byte offset 20, which CopyString sets to 0 before filling.
	/// </summary>
	public static unsafe uint StringSize (std.aj*h)
	{
		return ((uint*)h)[5];
	}

	/// <summary>
	/// When the word at index 6 is below 16, as with the 15 set by CopyString, the characters start
	/// at offset 4 itself. Otherwise offset 4 holds a pointer to them. For example, a capacity of
	/// 15 returns h+4, and 31 returns the stored pointer.
	/// </summary>
	public static unsafe sbyte* StringCStr (std.aj*h)
	{
		if (((uint*)h)[6] < 16)
			return (sbyte*)h + 4;
		else
			return (sbyte*)(*((int*)h + 1));
	}

	/// <summary>
	/// Writes nothing and ignores _Al; the pointer comes back as is.
	/// </summary>
	[SpecialName]
	public static unsafe std.ay* ConstructStringValue (std.ay*h, std.ar* _Al)
	{
		return h;
	}

	/// <summary>
	/// Like CopyAllocator, it does no copying and returns h.
	/// </summary>
	[SpecialName]
	public static unsafe std.ar* CopyCharAllocator (std.ar*h, std.ar* source)
	{
		return h;
	}
	
	/// <summary>
	/// Returns the same addresses as StringCStr, since (int*)h + 1 is byte offset 4.
	/// </summary>
	public static unsafe sbyte* StringData (std.aj*h)
	{
		if (((uint*)h)[6] < 16)
			return (sbyte*)((int*)h + 1);
		else
			return (sbyte*)(*((int*)h + 1));
	}

	/// <summary>
	/// Ignores both h and count and passes only _Ptr to delete, so _Ptr must come from
	/// AllocateChars or AllocateRaw.
	/// </summary>
	public static unsafe void DeallocateChars (std.ar*h, sbyte* _Ptr, uint count)
	{
		delete(_Ptr);
	}

	/// <summary>
	/// A fixed limit of 0xFFFFFFFE that does not depend on h.
	/// </summary>
	public static unsafe uint StringMaxSize (std.aj*h)
	{
		return 4294967294u;
	}

	public static unsafe sbyte* AllocateChars (std.ar*h, uint _Count)
	{
		return (sbyte*)@new(_Count);
	}

	/// <summary>
	/// Returns the full unsigned 32-bit range, which is one more than StringMaxSize.
	/// </summary>
	public static unsafe uint AllocatorMaxSize (std.ar*h)
	{
		return 0xffffffff;
	}

	/// <summary>
	/// The hint is ignored, and the result is the same as AllocateChars.
	/// </summary>
	public static unsafe sbyte* AllocateRaw (uint _Count, sbyte* hint)
	{
		return (sbyte*)@new(_Count);
	}
}

namespace ELVENO.eBeam.eBeamServer2.eBeamSSL.Common.Misc
{
	/// <summary>
	/// Carries a certificate in managed form: its chain-policy status, its encoding type and its
	/// raw bytes. Copying the struct copies the CertData reference, so both copies share the same
	/// byte array.
	/// </summary>
	[MiscellaneousBits(1)]
	public struct CeriticateInfo
	{
		public ServerCertChainPolicyStatus PolStatus;
		public int CertEncodingType;
		public byte[] CertData;
	}
}
