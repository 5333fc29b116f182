/* Stands in for secur32.dll, SSPI with the SChannel provider: the server side of TLS in OpenSSL over
 * memory BIOs, fed one whole record at a time. Buffers, handles and the function table lie below
 * 2 GiB, and SecBuffer and SecHandle hold 32-bit fields, as the library lays them out. */
#include "stubs.h"
#include <pthread.h>
#include <string.h>

#define SEC_E_OK 0
#define SEC_I_CONTINUE_NEEDED 0x00090312
#define SEC_I_CONTEXT_EXPIRED 0x00090317
#define SEC_E_INVALID_HANDLE 0x80090301
#define SEC_E_UNSUPPORTED_FUNCTION 0x80090302
#define SEC_E_SECPKG_NOT_FOUND 0x80090305
#define SEC_E_INVALID_TOKEN 0x80090308
#define SEC_E_NO_CREDENTIALS 0x8009030E
#define SEC_E_INCOMPLETE_MESSAGE 0x80090318
#define SEC_E_ENCRYPT_FAILURE 0x80090329
#define SEC_E_DECRYPT_FAILURE 0x80090330
#define SEC_E_ALGORITHM_MISMATCH 0x80090331

typedef struct { uint32_t dwLower, dwUpper; } SecHandle;
typedef struct { uint32_t cbBuffer, BufferType, pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion, cBuffers, pBuffers; } SecBufferDesc;
/* SCHANNEL_CRED up to the last field read. */
typedef struct {
	uint32_t dwVersion, cCreds;
	CERT_CONTEXT **paCred;
	void *hRootStore;
	uint32_t cMappers;
	void **aphMappers;
	uint32_t cSupportedAlgs;
	uint32_t *palgSupportedAlgs;
	uint32_t grbitEnabledProtocols;
} SCHANNEL_CRED;

#define BUF(desc, i) ((SecBuffer *)(uintptr_t)(desc)->pBuffers + (i))
#define PTR(buf) ((unsigned char *)(uintptr_t)(buf)->pvBuffer)

typedef struct context { struct context *next; SSL *ssl; int shutdown; } context;

static context *contexts; /* the live ones, so that a stale or made-up handle is refused */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static context *find(SecHandle *handle)
{
	context *c = NULL;
	if (handle) {
		pthread_mutex_lock(&lock);
		for (c = contexts; c && (uintptr_t)c != handle->dwLower; c = c->next)
			;
		pthread_mutex_unlock(&lock);
	}
	return c;
}

/* The length of the first TLS record in the buffer, or 0 while it is not whole. */
static uint32_t record(SecBuffer *buf)
{
	uint32_t n = buf->cbBuffer < 5 ? 0 : 5 + (PTR(buf)[3] << 8 | PTR(buf)[4]);
	return n <= buf->cbBuffer ? n : 0;
}

static void set(SecBuffer *buf, uint32_t type, unsigned char *data, uint32_t length)
{
	buf->BufferType = type;
	buf->pvBuffer = (uintptr_t)data;
	buf->cbBuffer = length;
}

/* All that OpenSSL wrote, in a buffer for FreeContextBuffer (none when it wrote nothing). */
static void token(context *c, SecBuffer *out)
{
	int n = BIO_pending(SSL_get_wbio(c->ssl));
	set(out, 2, n ? low_alloc(n) : NULL, n); /* SECBUFFER_TOKEN */
	if (n)
		BIO_read(SSL_get_wbio(c->ssl), PTR(out), n);
}

static int accept_any(int ok, X509_STORE_CTX *store) { return 1; }

uint32_t AcquireCredentialsHandleA(const char *principal, const char *package, uint32_t use, void *logon,
	SCHANNEL_CRED *cred, void *getKey, void *getKeyArgument, SecHandle *handle, void *expiry)
{
	uint32_t protocols = cred->grbitEnabledProtocols;
	SSL_CTX *ctx;
	if (strcmp(package, "Microsoft Unified Security Protocol Provider"))
		return SEC_E_SECPKG_NOT_FOUND;
	if (protocols && !(protocols & 0xC0)) /* SP_PROT_SSL3 alone: this OpenSSL has no SSL 3.0 */
		return SEC_E_ALGORITHM_MISMATCH;
	ctx = SSL_CTX_new(TLS_server_method());
	if (protocols) { /* SP_PROT_TLS1: TLS 1.0 alone */
		SSL_CTX_set_min_proto_version(ctx, TLS1_VERSION);
		SSL_CTX_set_max_proto_version(ctx, TLS1_VERSION);
		SSL_CTX_set_security_level(ctx, 0);
	}
	if (!cred->cCreds || !SSL_CTX_use_certificate(ctx, cred->paCred[0]->x)
		|| !SSL_CTX_use_PrivateKey(ctx, cred->paCred[0]->key)) {
		SSL_CTX_free(ctx);
		return SEC_E_NO_CREDENTIALS;
	}
	handle->dwLower = (uintptr_t)memcpy(low_alloc(sizeof ctx), &ctx, sizeof ctx);
	handle->dwUpper = 0;
	return SEC_E_OK;
}

uint32_t AcceptSecurityContext(SecHandle *cred, SecHandle *handle, SecBufferDesc *in, uint32_t request,
	uint32_t representation, SecHandle *newHandle, SecBufferDesc *out, uint32_t *attributes, void *expiry)
{
	context *c = find(handle);
	uint32_t n, status;
	int r;
	if (handle && !c)
		return SEC_E_INVALID_HANDLE;
	if (c && c->shutdown) {
		SSL_shutdown(c->ssl);
		token(c, BUF(out, 0));
		return SEC_E_OK;
	}
	if (!(n = record(BUF(in, 0))))
		return SEC_E_INCOMPLETE_MESSAGE;
	if (!c) {
		c = low_alloc(sizeof *c);
		c->ssl = SSL_new(*(SSL_CTX **)(uintptr_t)cred->dwLower);
		SSL_set_bio(c->ssl, BIO_new(BIO_s_mem()), BIO_new(BIO_s_mem()));
		SSL_set_accept_state(c->ssl);
		if (request & 2) /* ASC_REQ_MUTUAL_AUTH: ask for a certificate, the chain policy judges it */
			SSL_set_verify(c->ssl, SSL_VERIFY_PEER, accept_any);
		pthread_mutex_lock(&lock);
		c->next = contexts;
		contexts = c;
		pthread_mutex_unlock(&lock);
		newHandle->dwLower = (uintptr_t)c;
		newHandle->dwUpper = 0;
	}
	BIO_write(SSL_get_rbio(c->ssl), PTR(BUF(in, 0)), n);
	r = SSL_do_handshake(c->ssl);
	status = r == 1 ? SEC_E_OK
		: SSL_get_error(c->ssl, r) == SSL_ERROR_WANT_READ ? SEC_I_CONTINUE_NEEDED : SEC_E_INVALID_TOKEN;
	token(c, BUF(out, 0));
	if (n < BUF(in, 0)->cbBuffer) /* SECBUFFER_EXTRA */
		set(BUF(in, 1), 5, NULL, BUF(in, 0)->cbBuffer - n);
	*attributes = request;
	return status;
}

uint32_t DeleteSecurityContext(SecHandle *handle)
{
	context *c = find(handle), **p;
	if (!c)
		return SEC_E_INVALID_HANDLE;
	pthread_mutex_lock(&lock);
	for (p = &contexts; *p != c; p = &(*p)->next)
		;
	*p = c->next;
	pthread_mutex_unlock(&lock);
	SSL_free(c->ssl);
	low_free(c);
	return SEC_E_OK;
}

uint32_t ApplyControlToken(SecHandle *handle, SecBufferDesc *in)
{
	context *c = find(handle);
	if (!c)
		return SEC_E_INVALID_HANDLE;
	if (*(uint32_t *)PTR(BUF(in, 0)) != 1) /* SCHANNEL_SHUTDOWN */
		return SEC_E_UNSUPPORTED_FUNCTION;
	c->shutdown = 1;
	return SEC_E_OK;
}

uint32_t QueryContextAttributesA(SecHandle *handle, uint32_t attribute, void *buffer)
{
	/* SECPKG_ATTR_STREAM_SIZES: room for any cipher's header and trailer */
	static const uint32_t sizes[5] = { 5 + EVP_MAX_IV_LENGTH, EVP_MAX_MD_SIZE + EVP_MAX_BLOCK_LENGTH, 16384, 4, 16 };
	context *c = find(handle);
	X509 *x;
	if (!c)
		return SEC_E_INVALID_HANDLE;
	if (attribute == 4) {
		memcpy(buffer, sizes, sizeof sizes);
		return SEC_E_OK;
	}
	if (attribute != 0x53) /* SECPKG_ATTR_REMOTE_CERT_CONTEXT */
		return SEC_E_UNSUPPORTED_FUNCTION;
	if (!(x = SSL_get1_peer_certificate(c->ssl)))
		return SEC_E_NO_CREDENTIALS;
	*(CERT_CONTEXT **)buffer = cert_context(x, NULL, X509_chain_up_ref(SSL_get_peer_cert_chain(c->ssl)));
	return SEC_E_OK;
}

uint32_t FreeContextBuffer(void *buffer)
{
	low_free(buffer);
	return SEC_E_OK;
}

/* One record, written from the header buffer on. */
uint32_t EncryptMessage(SecHandle *handle, uint32_t qop, SecBufferDesc *message, uint32_t sequence)
{
	context *c = find(handle);
	SecBuffer *header = BUF(message, 0), *data = BUF(message, 1);
	int n;
	if (!c)
		return SEC_E_INVALID_HANDLE;
	if (SSL_write(c->ssl, PTR(data), data->cbBuffer) <= 0)
		return SEC_E_ENCRYPT_FAILURE;
	n = BIO_read(SSL_get_wbio(c->ssl), PTR(header), BIO_pending(SSL_get_wbio(c->ssl)));
	header->cbBuffer = 5;
	BUF(message, 2)->cbBuffer = n - 5 - data->cbBuffer;
	return SEC_E_OK;
}

/* The first whole record, decrypted in place. */
uint32_t DecryptMessage(SecHandle *handle, SecBufferDesc *message, uint32_t sequence, uint32_t *qop)
{
	context *c = find(handle);
	SecBuffer *buf = BUF(message, 0);
	unsigned char *data = PTR(buf);
	uint32_t n = record(buf), total = buf->cbBuffer;
	int r, error;
	if (!c)
		return SEC_E_INVALID_HANDLE;
	if (!n)
		return SEC_E_INCOMPLETE_MESSAGE;
	BIO_write(SSL_get_rbio(c->ssl), data, n);
	r = SSL_read(c->ssl, data + 5, n - 5);
	error = r > 0 ? SSL_ERROR_NONE : SSL_get_error(c->ssl, r);
	if (error == SSL_ERROR_ZERO_RETURN) /* close_notify */
		return SEC_I_CONTEXT_EXPIRED;
	if (error != SSL_ERROR_NONE && error != SSL_ERROR_WANT_READ)
		return SEC_E_DECRYPT_FAILURE;
	r = r > 0 ? r : 0;
	set(buf, 7, data, 5); /* SECBUFFER_STREAM_HEADER */
	set(BUF(message, 1), r ? 1 : 0, data + 5, r); /* SECBUFFER_DATA, if the record held any */
	set(BUF(message, 2), 6, data + 5 + r, n - 5 - r); /* SECBUFFER_STREAM_TRAILER */
	set(BUF(message, 3), n < total ? 5 : 0, data + n, total - n); /* SECBUFFER_EXTRA */
	return SEC_E_OK;
}

/* SecurityFunctionTableA up to DecryptMessage, with the entries this stand-in has. */
static struct {
	uint32_t dwVersion;
	void *EnumerateSecurityPackagesA, *QueryCredentialsAttributesA, *AcquireCredentialsHandleA,
		*FreeCredentialsHandle, *Reserved2, *InitializeSecurityContextA, *AcceptSecurityContext,
		*CompleteAuthToken, *DeleteSecurityContext, *ApplyControlToken, *QueryContextAttributesA,
		*ImpersonateSecurityContext, *RevertSecurityContext, *MakeSignature, *VerifySignature,
		*FreeContextBuffer, *QuerySecurityPackageInfoA, *Reserved3, *Reserved4, *ExportSecurityContext,
		*ImportSecurityContextA, *AddCredentialsA, *Reserved8, *QuerySecurityContextToken,
		*EncryptMessage, *DecryptMessage;
} table = {
	1, .AcquireCredentialsHandleA = AcquireCredentialsHandleA, .AcceptSecurityContext = AcceptSecurityContext,
	.DeleteSecurityContext = DeleteSecurityContext, .ApplyControlToken = ApplyControlToken,
	.QueryContextAttributesA = QueryContextAttributesA, .FreeContextBuffer = FreeContextBuffer,
	.EncryptMessage = EncryptMessage, .DecryptMessage = DecryptMessage,
};

void *InitSecurityInterfaceA(void)
{
	static void *low;
	if (!low)
		low = memcpy(low_alloc(sizeof table), &table, sizeof table);
	return low;
}
