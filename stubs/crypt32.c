/* Stands in for crypt32.dll (CryptoAPI) over OpenSSL: a PFX store holding its certificate with its
 * key, certificate contexts, and chain building and the base chain policy against OpenSSL's default
 * trust (SSL_CERT_FILE / SSL_CERT_DIR honoured) and the certificates the peer sent. */
#include "stubs.h"
#include <openssl/pkcs12.h>

typedef struct { uint32_t cbData; unsigned char *pbData; } CRYPT_DATA_BLOB;
typedef struct { CERT_CONTEXT *cert; } STORE;
typedef struct { int error; } CHAIN_CONTEXT;
typedef struct {
	uint32_t cbSize, dwError;
	int32_t lChainIndex, lElementIndex;
	void *pvExtraPolicyStatus;
} CERT_CHAIN_POLICY_STATUS;

CERT_CONTEXT *cert_context(X509 *x, EVP_PKEY *key, STACK_OF(X509) *chain)
{
	CERT_CONTEXT *cert = low_alloc(sizeof *cert);
	unsigned char *der;
	cert->dwCertEncodingType = 0x10001; /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
	cert->cbCertEncoded = i2d_X509(x, NULL);
	cert->pbCertEncoded = der = low_alloc(cert->cbCertEncoded);
	i2d_X509(x, &der);
	cert->x = x;
	cert->key = key;
	cert->chain = chain;
	cert->refs = 1;
	return cert;
}

int CertFreeCertificateContext(CERT_CONTEXT *cert)
{
	if (cert && !--cert->refs) {
		X509_free(cert->x);
		EVP_PKEY_free(cert->key);
		sk_X509_pop_free(cert->chain, X509_free);
		low_free(cert->pbCertEncoded);
		low_free(cert);
	}
	return 1;
}

void *PFXImportCertStore(CRYPT_DATA_BLOB *pfx, const uint16_t *password, uint32_t flags)
{
	const unsigned char *in = pfx->pbData;
	PKCS12 *p12 = d2i_PKCS12(NULL, &in, pfx->cbData);
	char utf8[1024], *out = utf8;
	X509 *x = NULL;
	EVP_PKEY *key = NULL;
	STACK_OF(X509) *ca = NULL;
	STORE *store;
	for (; *password && out < utf8 + sizeof utf8 - 4; password++) {
		unsigned c = *password;
		if (c < 0x80)
			*out++ = c;
		else if (c < 0x800)
			*out++ = 0xC0 | c >> 6, *out++ = 0x80 | (c & 0x3F);
		else
			*out++ = 0xE0 | c >> 12, *out++ = 0x80 | (c >> 6 & 0x3F), *out++ = 0x80 | (c & 0x3F);
	}
	*out = 0;
	if (!p12 || !PKCS12_parse(p12, utf8, &key, &x, &ca)) {
		SetLastError(p12 ? 0x56 /* ERROR_INVALID_PASSWORD */ : 0x80092002 /* CRYPT_E_BAD_ENCODE */);
		PKCS12_free(p12);
		return NULL;
	}
	PKCS12_free(p12);
	store = low_alloc(sizeof *store);
	store->cert = x ? cert_context(x, key, ca) : NULL;
	return store;
}

/* The store holds one certificate, so only a first search finds it. */
CERT_CONTEXT *CertFindCertificateInStore(STORE *store, uint32_t encoding, uint32_t flags, uint32_t type,
	const void *para, CERT_CONTEXT *previous)
{
	CertFreeCertificateContext(previous);
	if (previous || !store->cert) {
		SetLastError(0x80092004); /* CRYPT_E_NOT_FOUND */
		return NULL;
	}
	store->cert->refs++;
	return store->cert;
}

int CertCloseStore(STORE *store, uint32_t flags)
{
	CertFreeCertificateContext(store->cert);
	low_free(store);
	return 1;
}

int CertGetCertificateChain(void *engine, CERT_CONTEXT *cert, void *time, void *additional, void *para,
	uint32_t flags, void *reserved, CHAIN_CONTEXT **chain)
{
	X509_STORE *trust = X509_STORE_new();
	X509_STORE_CTX *verify = X509_STORE_CTX_new();
	X509_STORE_set_default_paths(trust);
	X509_STORE_CTX_init(verify, trust, cert->x, cert->chain);
	*chain = low_alloc(sizeof **chain);
	(*chain)->error = X509_verify_cert(verify) == 1 ? X509_V_OK : X509_STORE_CTX_get_error(verify);
	X509_STORE_CTX_free(verify);
	X509_STORE_free(trust);
	return 1;
}

/* CERT_CHAIN_POLICY_BASE: OpenSSL's verdict as the matching CERT_E_ / TRUST_E_ code. */
int CertVerifyCertificateChainPolicy(const char *policy, CHAIN_CONTEXT *chain, void *para,
	CERT_CHAIN_POLICY_STATUS *status)
{
	switch (chain->error) {
	case X509_V_OK: status->dwError = 0; break;
	case X509_V_ERR_CERT_HAS_EXPIRED:
	case X509_V_ERR_CERT_NOT_YET_VALID: status->dwError = 0x800B0101; break;
	case X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
	case X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN: status->dwError = 0x800B0109; break;
	case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
	case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY: status->dwError = 0x800B010A; break;
	case X509_V_ERR_CERT_REVOKED: status->dwError = 0x800B010C; break;
	case X509_V_ERR_INVALID_PURPOSE: status->dwError = 0x800B0110; break;
	default: status->dwError = 0x800B010B;
	}
	return 1;
}

void CertFreeCertificateChain(CHAIN_CONTEXT *chain) { low_free(chain); }
