/* Stand-in for the Windows CryptoAPI library crypt32 (on Linux a CSP's library): only the functions
 * Allabex.Cryptography's CApi declares, with their Windows signatures, done with OpenSSL's libcrypto.
 * Decodes a DER PKCS#7/CMS message (its type and certificates), builds a certificate context with
 * its CERT_INFO (version, serial, algorithms, issuer, validity, subject, public key; no unique ids
 * or extensions) and turns a name into X.500 text. Errors go to errno, which .NET hands out as the
 * last error of a DllImport with SetLastError. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/cms.h>
#include <openssl/x509.h>

typedef uint32_t DWORD;
typedef int BOOL;
typedef struct { DWORD cbData; const uint8_t *pbData; } BLOB;
typedef struct { char *pszObjId; BLOB Parameters; } ALGID;
typedef struct { DWORD cbData; const uint8_t *pbData; DWORD cUnusedBits; } BITBLOB;
typedef struct { DWORD lo, hi; } FILETIME;
typedef struct {
    DWORD dwVersion; BLOB SerialNumber; ALGID SignatureAlgorithm; BLOB Issuer;
    FILETIME NotBefore, NotAfter; BLOB Subject;
    struct { ALGID Algorithm; BITBLOB PublicKey; } SubjectPublicKeyInfo;
    BITBLOB IssuerUniqueId, SubjectUniqueId; DWORD cExtension; void *rgExtension;
} CERT_INFO;
typedef struct {
    DWORD dwCertEncodingType; uint8_t *pbCertEncoded; DWORD cbCertEncoded;
    CERT_INFO *pCertInfo; void *hCertStore;
} CERT_CONTEXT;

#define E_INVALIDARG 0x80070057u
#define E_OUTOFMEMORY 0x8007000Eu
#define ERROR_MORE_DATA 234u
#define CRYPT_E_INVALID_MSG_TYPE 0x80091004u
#define CRYPT_E_INVALID_INDEX 0x80091008u
#define CRYPT_E_STREAM_MSG_NOT_READY 0x80091010u
#define CRYPT_E_ASN1_BADTAG 0x8009310Bu
#define CMSG_SIGNED 2
#define CMSG_TYPE_PARAM 1
#define CMSG_CERT_COUNT_PARAM 11
#define CMSG_CERT_PARAM 12
#define CERT_OID_NAME_STR 2
#define CERT_X500_NAME_STR 3
#define CERT_NAME_STR_REVERSE_FLAG 0x02000000u

typedef struct { uint8_t *data; size_t len; CMS_ContentInfo *cms; STACK_OF(X509) *certs; DWORD type; } MSG;
typedef struct { CERT_CONTEXT ctx; CERT_INFO info; X509 *x; uint8_t serial[64]; char oid[2][80]; } CTX;

static BOOL fail(DWORD err) { errno = (int)err; return 0; }

static BOOL put(const void *src, DWORD n, void *pv, DWORD *pcb)
{
    DWORD room = *pcb;
    *pcb = n;
    if (!pv) return 1;
    if (room < n) return fail(ERROR_MORE_DATA);
    memcpy(pv, src, n);
    return 1;
}

MSG *CryptMsgOpenToDecode(DWORD enc, DWORD flags, DWORD type, void *prov, void *recipient, void *stream)
{
    MSG *m = type || stream ? NULL : calloc(1, sizeof *m); /* only a whole message of any type */
    if (!m) errno = (int)(type || stream ? E_INVALIDARG : E_OUTOFMEMORY);
    return m;
}

BOOL CryptMsgUpdate(MSG *m, const uint8_t *data, DWORD len, BOOL final)
{
    const uint8_t *p;
    uint8_t *n;
    int nid;
    if (!m || m->cms) return fail(E_INVALIDARG);
    if (!(n = realloc(m->data, m->len + len + 1))) return fail(E_OUTOFMEMORY);
    memcpy(n + m->len, data, len);
    m->data = n;
    m->len += len;
    if (!final) return 1;
    p = m->data;
    if (!(m->cms = d2i_CMS_ContentInfo(NULL, &p, (long)m->len))) return fail(CRYPT_E_ASN1_BADTAG);
    nid = OBJ_obj2nid(CMS_get0_type(m->cms));
    m->type = nid == NID_pkcs7_data ? 1 : nid == NID_pkcs7_signed ? 2 : nid == NID_pkcs7_enveloped ? 3
        : nid == NID_pkcs7_signedAndEnveloped ? 4 : nid == NID_pkcs7_digest ? 5 : nid == NID_pkcs7_encrypted ? 6 : 0;
    if (!m->type) return fail(CRYPT_E_INVALID_MSG_TYPE);
    if (m->type == CMSG_SIGNED) m->certs = CMS_get1_certs(m->cms);
    return 1;
}

BOOL CryptMsgGetParam(MSG *m, DWORD param, DWORD index, void *pv, DWORD *pcb)
{
    DWORD count;
    uint8_t *der = NULL;
    int n;
    BOOL ok;
    if (!m || !pcb) return fail(E_INVALIDARG);
    if (!m->cms) return fail(CRYPT_E_STREAM_MSG_NOT_READY);
    if (param == CMSG_TYPE_PARAM) return put(&m->type, sizeof m->type, pv, pcb);
    if (param != CMSG_CERT_COUNT_PARAM && param != CMSG_CERT_PARAM) return fail(E_INVALIDARG);
    if (m->type != CMSG_SIGNED) return fail(CRYPT_E_INVALID_MSG_TYPE);
    count = m->certs ? (DWORD)sk_X509_num(m->certs) : 0;
    if (param == CMSG_CERT_COUNT_PARAM) return put(&count, sizeof count, pv, pcb);
    if (index >= count) return fail(CRYPT_E_INVALID_INDEX);
    if ((n = i2d_X509(sk_X509_value(m->certs, (int)index), &der)) < 0) return fail(CRYPT_E_ASN1_BADTAG);
    ok = put(der, (DWORD)n, pv, pcb);
    OPENSSL_free(der);
    return ok;
}

BOOL CryptMsgClose(MSG *m)
{
    if (!m) return 1;
    sk_X509_pop_free(m->certs, X509_free);
    CMS_ContentInfo_free(m->cms);
    free(m->data);
    free(m);
    return 1;
}

static FILETIME filetime(const ASN1_TIME *t)
{
    struct tm tm;
    uint64_t v = 0;
    if (ASN1_TIME_to_tm(t, &tm)) v = ((uint64_t)timegm(&tm) + 11644473600u) * 10000000u;
    return (FILETIME){ (DWORD)v, (DWORD)(v >> 32) };
}

const CERT_CONTEXT *CertCreateCertificateContext(DWORD enc, const uint8_t *der, DWORD len)
{
    const uint8_t *p = der;
    const ASN1_INTEGER *sn;
    const ASN1_OBJECT *obj;
    const unsigned char *key;
    const uint8_t *name;
    size_t nlen;
    int klen, i;
    CTX *c = calloc(1, sizeof *c);
    if (!c || !(c->ctx.pbCertEncoded = malloc(len ? len : 1))) { free(c); errno = (int)E_OUTOFMEMORY; return NULL; }
    if (!(c->x = d2i_X509(NULL, &p, (long)len))) {
        free(c->ctx.pbCertEncoded); free(c); errno = (int)CRYPT_E_ASN1_BADTAG; return NULL;
    }
    memcpy(c->ctx.pbCertEncoded, der, len);
    c->ctx.dwCertEncodingType = enc;
    c->ctx.cbCertEncoded = len;
    c->ctx.pCertInfo = &c->info;
    c->info.dwVersion = (DWORD)X509_get_version(c->x);
    sn = X509_get0_serialNumber(c->x); /* Windows keeps the serial little-endian */
    for (i = 0; i < sn->length && i < (int)sizeof c->serial; i++) c->serial[i] = sn->data[sn->length - 1 - i];
    c->info.SerialNumber = (BLOB){ (DWORD)i, c->serial };
    X509_ALGOR_get0(&obj, NULL, NULL, X509_get0_tbs_sigalg(c->x));
    OBJ_obj2txt(c->oid[0], sizeof c->oid[0], obj, 1);
    c->info.SignatureAlgorithm.pszObjId = c->oid[0];
    X509_NAME_get0_der(X509_get_issuer_name(c->x), &name, &nlen);
    c->info.Issuer = (BLOB){ (DWORD)nlen, name };
    c->info.NotBefore = filetime(X509_get0_notBefore(c->x));
    c->info.NotAfter = filetime(X509_get0_notAfter(c->x));
    X509_NAME_get0_der(X509_get_subject_name(c->x), &name, &nlen);
    c->info.Subject = (BLOB){ (DWORD)nlen, name };
    X509_PUBKEY_get0_param((ASN1_OBJECT **)&obj, &key, &klen, NULL, X509_get_X509_PUBKEY(c->x));
    OBJ_obj2txt(c->oid[1], sizeof c->oid[1], obj, 1);
    c->info.SubjectPublicKeyInfo.Algorithm.pszObjId = c->oid[1];
    c->info.SubjectPublicKeyInfo.PublicKey = (BITBLOB){ (DWORD)klen, key, 0 };
    return &c->ctx;
}

BOOL CertFreeCertificateContext(const CERT_CONTEXT *ctx)
{
    CTX *c = (CTX *)ctx;
    if (!c) return 1;
    X509_free(c->x);
    free(c->ctx.pbCertEncoded);
    free(c);
    return 1;
}

static const char *x500_key(int nid)
{
    switch (nid) {
    case NID_commonName: return "CN";
    case NID_surname: return "SN";
    case NID_givenName: return "G";
    case NID_initials: return "I";
    case NID_title: return "T";
    case NID_serialNumber: return "SERIALNUMBER";
    case NID_streetAddress: return "STREET";
    case NID_localityName: return "L";
    case NID_stateOrProvinceName: return "S";
    case NID_organizationName: return "O";
    case NID_organizationalUnitName: return "OU";
    case NID_countryName: return "C";
    case NID_pkcs9_emailAddress: return "E";
    case NID_domainComponent: return "DC";
    }
    return NULL;
}

static void put_value(BIO *b, const ASN1_STRING *d)
{
    unsigned char *u = NULL;
    int n = ASN1_STRING_to_UTF8(&u, d), i, quote;
    if (n < 0) { /* not a string type: its bytes in hex */
        BIO_puts(b, "#");
        for (i = 0; i < ASN1_STRING_length(d); i++) BIO_printf(b, "%02X", ASN1_STRING_get0_data(d)[i]);
        return;
    }
    quote = n > 0 && (u[0] == ' ' || u[n - 1] == ' ');
    for (i = 0; i < n && !quote; i++) quote = strchr(",+=\"\r\n<>#;", u[i]) != NULL;
    if (quote) BIO_puts(b, "\"");
    for (i = 0; i < n; i++) BIO_write(b, u[i] == '"' && quote ? "\"\"" : (char *)u + i, u[i] == '"' && quote ? 2 : 1);
    if (quote) BIO_puts(b, "\"");
    OPENSSL_free(u);
}

static void put_entry(BIO *b, const X509_NAME_ENTRY *e, DWORD type)
{
    const ASN1_OBJECT *o = X509_NAME_ENTRY_get_object(e);
    const char *key = x500_key(OBJ_obj2nid(o));
    char oid[80];
    OBJ_obj2txt(oid, sizeof oid, o, 1);
    if ((type & 0xFF) == CERT_X500_NAME_STR) BIO_printf(b, key ? "%s=" : "OID.%s=", key ? key : oid);
    else if ((type & 0xFF) == CERT_OID_NAME_STR) BIO_printf(b, "%s=", oid);
    put_value(b, X509_NAME_ENTRY_get_data(e));
}

#define SET(i) X509_NAME_ENTRY_set(X509_NAME_get_entry(nm, i))

/* The name as X.500 text in UTF-16, its RDNs in encoded order or reversed; returns the characters
 * written including the terminating zero (the needed size when psz is NULL). */
DWORD CertNameToStrW(DWORD enc, const BLOB *pName, DWORD type, uint16_t *psz, DWORD csz)
{
    const uint8_t *p = pName->pbData;
    X509_NAME *nm = d2i_X509_NAME(NULL, &p, (long)pName->cbData);
    BIO *b = BIO_new(BIO_s_mem());
    int n = nm ? X509_NAME_entry_count(nm) : 0, rev = (type & CERT_NAME_STR_REVERSE_FLAG) != 0;
    int pos = rev ? n - 1 : 0, lo, hi, i;
    char *s;
    long len, j;
    DWORD k = 0, c;
    for (; pos >= 0 && pos < n; pos = rev ? lo - 1 : hi + 1) { /* one RDN: entries lo..hi */
        for (lo = pos; lo > 0 && SET(lo - 1) == SET(pos); lo--);
        for (hi = pos; hi + 1 < n && SET(hi + 1) == SET(pos); hi++);
        for (i = lo; i <= hi; i++) {
            if (i > lo) BIO_puts(b, " + ");
            else if (rev ? hi < n - 1 : lo > 0) BIO_puts(b, ", ");
            put_entry(b, X509_NAME_get_entry(nm, i), type);
        }
    }
    if (!nm) errno = (int)CRYPT_E_ASN1_BADTAG;
    X509_NAME_free(nm);
    len = BIO_get_mem_data(b, &s);
    for (j = 0; j < len; ) { /* UTF-8 to UTF-16 */
        uint8_t ch = (uint8_t)s[j++];
        int more = ch >= 0xF0 ? 3 : ch >= 0xE0 ? 2 : ch >= 0xC0 ? 1 : 0;
        for (c = ch & (0x7F >> more); more-- > 0 && j < len; j++) c = c << 6 | ((uint8_t)s[j] & 0x3F);
        if (c >= 0x10000) {
            if (psz && k + 1 < csz) psz[k] = (uint16_t)(0xD800 | (c - 0x10000) >> 10);
            k++;
            c = 0xDC00 | (c & 0x3FF);
        }
        if (psz && k + 1 < csz) psz[k] = (uint16_t)c;
        k++;
    }
    BIO_free(b);
    if (!psz || !csz) return k + 1;
    if (k + 1 > csz) k = csz - 1;
    psz[k] = 0;
    return k + 1;
}
