/* Shared by the stand-ins in this folder (one library, libSecurityStubs.so, that Security.dll.config
 * maps the Windows DLL names onto): the low allocator and the certificate context. */
#include <stdint.h>
#include <stddef.h>
#include <openssl/ssl.h>

/* Memory below 2 GiB: the library keeps addresses in 32-bit fields. */
void *low_alloc(size_t size);
void low_free(void *memory);
void SetLastError(uint32_t error);

/* CERT_CONTEXT, then what the stand-in keeps beside it. */
typedef struct {
	uint32_t dwCertEncodingType;
	unsigned char *pbCertEncoded;
	uint32_t cbCertEncoded;
	void *pCertInfo, *hCertStore;
	X509 *x;
	EVP_PKEY *key;
	STACK_OF(X509) *chain;
	int refs;
} CERT_CONTEXT;

CERT_CONTEXT *cert_context(X509 *x, EVP_PKEY *key, STACK_OF(X509) *chain);
int CertFreeCertificateContext(CERT_CONTEXT *cert);
