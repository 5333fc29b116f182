using System.Runtime.InteropServices;

#pragma warning disable 0169, 0649

// The native types that Module and SSLServer use. Sized ones follow the 32-bit layouts that Module's
// helpers write; the others keep their natural (pointer-sized) fields; those only passed by pointer
// stay opaque.

internal struct HINSTANCE__ { }
internal struct _OSVERSIONINFOA { }
internal struct _FILETIME { }
internal struct _SecPkgInfoA { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _RTL_CRITICAL_SECTION { }
internal struct _OVERLAPPED { }
internal struct _s__ThrowInfo { }
internal struct _CERT_CHAIN_CONTEXT { }

/// <summary>
/// An SSPI handle as on 32-bit Windows: two 32-bit halves, -1 in both meaning none.
/// </summary>
internal struct _SecHandle
{
	public int dwLower;
	public int dwUpper;
}

/// <summary>
/// cbBuffer, BufferType and a 32-bit pvBuffer, as Module's Set*Buffer helpers write them.
/// </summary>
internal struct _SecBuffer
{
	public uint cbBuffer;
	public uint BufferType;
	public int pvBuffer;
}

// SecBufferDesc followed by 2, 1 or 4 SecBuffers, the function table and the release flag.
[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct BufferDesc2 { }
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct BufferDesc1 { }
[StructLayout(LayoutKind.Sequential, Size = 68)]
internal struct BufferDesc4 { }

internal struct _SecPkgContext_StreamSizes
{
	public uint cbHeader;
	public uint cbTrailer;
	public uint cbMaximumMessage;
	public uint cBuffers;
	public uint cbBlockSize;
}

internal unsafe struct _CRYPTOAPI_BLOB
{
	public uint cbData;
	public byte* pbData;
}

internal unsafe struct _CERT_CONTEXT
{
	public uint dwCertEncodingType;
	public byte* pbCertEncoded;
	public uint cbCertEncoded;
}

internal unsafe struct _CERT_CHAIN_PARA
{
	public uint cbSize;
	public uint dwType;
	public uint cUsageIdentifier;
	public sbyte** rgpszUsageIdentifier;
}

internal unsafe struct _CERT_CHAIN_POLICY_PARA
{
	public uint cbSize;
	public uint dwFlags;
	public void* pvExtraPolicyPara;
}

internal unsafe struct _CERT_CHAIN_POLICY_STATUS
{
	public uint cbSize;
	public uint dwError;
	public int lChainIndex;
	public int lElementIndex;
	public void* pvExtraPolicyStatus;
}

internal unsafe struct _SCHANNEL_CRED
{
	public uint dwVersion;
	public uint cCreds;
	public _CERT_CONTEXT** paCred;
	public void* hRootStore;
	public uint cMappers;
	public void** aphMappers;
	public uint cSupportedAlgs;
	public uint* palgSupportedAlgs;
	public uint grbitEnabledProtocols;
	public uint dwMinimumCipherStrength;
	public uint dwMaximumCipherStrength;
	public uint dwSessionLifespan;
	public uint dwFlags;
	public uint dwCredFormat;
}

/// <summary>
/// SSPI's SecurityFunctionTableA, up to DecryptMessage. The entries are called through casts to
/// unmanaged function pointers (Mono cannot load a struct with function pointer fields).
/// </summary>
internal unsafe struct _SECURITY_FUNCTION_TABLE_A
{
	public uint dwVersion;
	public void* EnumerateSecurityPackagesA;
	public void* QueryCredentialsAttributesA;
	public void* AcquireCredentialsHandleA;
	public void* FreeCredentialsHandle;
	public void* Reserved2;
	public void* InitializeSecurityContextA;
	public void* AcceptSecurityContext;
	public void* CompleteAuthToken;
	public void* DeleteSecurityContext;
	public void* ApplyControlToken;
	public void* QueryContextAttributesA;
	public void* ImpersonateSecurityContext;
	public void* RevertSecurityContext;
	public void* MakeSignature;
	public void* VerifySignature;
	public void* FreeContextBuffer;
	public void* QuerySecurityPackageInfoA;
	public void* Reserved3;
	public void* Reserved4;
	public void* ExportSecurityContext;
	public void* ImportSecurityContextA;
	public void* AddCredentialsA;
	public void* Reserved8;
	public void* QuerySecurityContextToken;
	public void* EncryptMessage;
	public void* DecryptMessage;
}

namespace std
{
	internal struct _Lockit { }
	internal struct _String_base { }
	internal struct ai { }
	internal struct aj { }
	internal struct ar { }
	internal struct ay { }
	internal struct _Timevec { }
	internal struct locale { }
}

namespace ELVENO.eBeam.eBeamServer2.eBeamSSL.SSLServer
{
	/// <summary>
	/// Holds the mutex handle while it is owned.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct MutexLock { }

	unsafe public sealed partial class SSLServer
	{
		/// <summary>
		/// As InitClientData lays it out: the context handle, then the received bytes not yet
		/// processed (pointer at 8, length at 16).
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 28)]
		internal struct CLIENTDATA
		{
			[FieldOffset(0)] public _SecHandle hContext;
			[FieldOffset(8)] public int pPending;
			[FieldOffset(16)] public int nPending;
		}
	}
}
