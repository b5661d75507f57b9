/*
 * Stand-in for the maker's credential security DLL (CredentialSecurity64.dll): the algorithms the broker and the
 * VDA agree on to hash logon tickets and to protect the password sent with a ticket. Mono finds it as
 * libCredentialSecurity64.so for "CredentialSecurity64.dll" (64-bit process).
 * Exports what the service calls through Obrotro.Portica.Interop.CredentialSecurity (no code calls its SelectVersion
 * and EncryptPassword wrappers). Strings are UTF-16 (CharSet.Unicode). Two algorithm versions, both real:
 *   version 1: ticket hash FNV-1a 64; password cipher: xorshift64* keystream keyed by FNV-1a(ticket, nonce)
 *   version 2: ticket hash SHA-256;   password cipher: SHA-256 counter-mode keystream keyed by SHA-256(ticket, nonce)
 * Encrypted password: [version:1][nonce:16][ciphertext of UTF-16 password without terminator][tag:8],
 * tag = first 8 bytes of the version's hash over (key, plaintext); decryption with another ticket or version fails.
 */
#include <stdbool.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_VERSION 2
#define NONCE_SIZE 16
#define TAG_SIZE 8

/* ---------- SHA-256 (FIPS 180-4) ---------- */

typedef struct
{
    uint32_t h[8];
    uint64_t length;
    unsigned char block[64];
    size_t used;
} sha256_ctx;

static const uint32_t K[64] = {
    0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
    0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
    0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
    0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
    0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
    0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
    0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
    0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2};

#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void sha256_compress(sha256_ctx *c, const unsigned char *p)
{
    uint32_t w[64], a, b, d, e, f, g, h, cc, t1, t2;
    for (int i = 0; i < 16; i++)
        w[i] = (uint32_t)p[4 * i] << 24 | (uint32_t)p[4 * i + 1] << 16 | (uint32_t)p[4 * i + 2] << 8 | p[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10)) + w[i - 7] +
               (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 16];
    a = c->h[0]; b = c->h[1]; cc = c->h[2]; d = c->h[3]; e = c->h[4]; f = c->h[5]; g = c->h[6]; h = c->h[7];
    for (int i = 0; i < 64; i++)
    {
        t1 = h + (ROR(e, 6) ^ ROR(e, 11) ^ ROR(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
        t2 = (ROR(a, 2) ^ ROR(a, 13) ^ ROR(a, 22)) + ((a & b) ^ (a & cc) ^ (b & cc));
        h = g; g = f; f = e; e = d + t1; d = cc; cc = b; b = a; a = t1 + t2;
    }
    c->h[0] += a; c->h[1] += b; c->h[2] += cc; c->h[3] += d; c->h[4] += e; c->h[5] += f; c->h[6] += g; c->h[7] += h;
}

static void sha256_init(sha256_ctx *c)
{
    static const uint32_t init[8] = {0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a,
                                     0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19};
    memcpy(c->h, init, sizeof(init));
    c->length = 0;
    c->used = 0;
}

static void sha256_update(sha256_ctx *c, const void *data, size_t size)
{
    const unsigned char *p = data;
    c->length += size;
    while (size > 0)
    {
        size_t n = 64 - c->used < size ? 64 - c->used : size;
        memcpy(c->block + c->used, p, n);
        c->used += n;
        p += n;
        size -= n;
        if (c->used == 64)
        {
            sha256_compress(c, c->block);
            c->used = 0;
        }
    }
}

static void sha256_final(sha256_ctx *c, unsigned char out[32])
{
    uint64_t bits = c->length * 8;
    unsigned char pad = 0x80, zero = 0, len[8];
    sha256_update(c, &pad, 1);
    while (c->used != 56)
        sha256_update(c, &zero, 1);
    for (int i = 0; i < 8; i++)
        len[i] = (unsigned char)(bits >> (56 - 8 * i));
    sha256_update(c, len, 8);
    for (int i = 0; i < 8; i++)
    {
        out[4 * i] = (unsigned char)(c->h[i] >> 24);
        out[4 * i + 1] = (unsigned char)(c->h[i] >> 16);
        out[4 * i + 2] = (unsigned char)(c->h[i] >> 8);
        out[4 * i + 3] = (unsigned char)c->h[i];
    }
}

/* ---------- FNV-1a 64 ---------- */

static uint64_t fnv1a(uint64_t h, const void *data, size_t size)
{
    const unsigned char *p = data;
    for (size_t i = 0; i < size; i++)
    {
        h ^= p[i];
        h *= 0x100000001b3ULL;
    }
    return h;
}
#define FNV_OFFSET 0xcbf29ce484222325ULL

/* ---------- helpers ---------- */

static size_t wide_length(const uint16_t *s)
{
    size_t n = 0;
    if (s != NULL)
        while (s[n] != 0)
            n++;
    return n;
}

static void secure_zero(void *p, size_t n)
{
    volatile unsigned char *v = p;
    while (n--)
        *v++ = 0;
}

/* The keystream of a version, keyed by (ticket, nonce), XORed over data in place. Also gives the tag. */
typedef struct
{
    int version;
    unsigned char key[32];
} cipher;

static void cipher_init(cipher *c, int version, const uint16_t *ticket, const unsigned char nonce[NONCE_SIZE])
{
    size_t ticket_bytes = wide_length(ticket) * 2;
    c->version = version;
    memset(c->key, 0, sizeof(c->key));
    if (version == 1)
    {
        uint64_t h = fnv1a(FNV_OFFSET, ticket, ticket_bytes);
        h = fnv1a(h, nonce, NONCE_SIZE);
        memcpy(c->key, &h, sizeof(h));
    }
    else
    {
        sha256_ctx s;
        sha256_init(&s);
        sha256_update(&s, "CredSec2", 8);
        sha256_update(&s, ticket, ticket_bytes);
        sha256_update(&s, nonce, NONCE_SIZE);
        sha256_final(&s, c->key);
    }
}

static void cipher_apply(const cipher *c, unsigned char *data, size_t size)
{
    if (c->version == 1)
    {
        uint64_t state;
        memcpy(&state, c->key, sizeof(state));
        if (state == 0)
            state = FNV_OFFSET;
        for (size_t i = 0; i < size; i++)
        {
            state ^= state >> 12; state ^= state << 25; state ^= state >> 27;
            data[i] ^= (unsigned char)((state * 0x2545F4914F6CDD1DULL) >> 56);
        }
    }
    else
    {
        unsigned char block[32];
        for (size_t offset = 0; offset < size; offset += 32)
        {
            uint64_t counter = offset / 32;
            sha256_ctx s;
            sha256_init(&s);
            sha256_update(&s, c->key, 32);
            sha256_update(&s, &counter, sizeof(counter));
            sha256_final(&s, block);
            for (size_t i = 0; i < 32 && offset + i < size; i++)
                data[offset + i] ^= block[i];
        }
        secure_zero(block, sizeof(block));
    }
}

static void cipher_tag(const cipher *c, const unsigned char *plain, size_t size, unsigned char tag[TAG_SIZE])
{
    if (c->version == 1)
    {
        uint64_t h = fnv1a(FNV_OFFSET, c->key, sizeof(c->key));
        h = fnv1a(h, plain, size);
        memcpy(tag, &h, TAG_SIZE);
    }
    else
    {
        unsigned char digest[32];
        sha256_ctx s;
        sha256_init(&s);
        sha256_update(&s, "tag", 3);
        sha256_update(&s, c->key, 32);
        sha256_update(&s, plain, size);
        sha256_final(&s, digest);
        memcpy(tag, digest, TAG_SIZE);
    }
}

static bool valid_version(int32_t version)
{
    return version >= 1 && version <= MAX_VERSION;
}

/* ---------- exports ---------- */

int32_t CredSec_QueryMaxVersion(void)
{
    return MAX_VERSION;
}

int32_t CredSec_HashTicket(int32_t version, const uint16_t *ticket, unsigned char **hash, int32_t *length)
{
    *hash = NULL;
    *length = 0;
    if (!valid_version(version) || ticket == NULL)
        return 0;

    size_t ticket_bytes = wide_length(ticket) * 2;
    size_t size = version == 1 ? 8 : 32;
    unsigned char *out = malloc(size);
    if (out == NULL)
        return 0;

    if (version == 1)
    {
        uint64_t h = fnv1a(FNV_OFFSET, ticket, ticket_bytes);
        for (int i = 0; i < 8; i++)
            out[i] = (unsigned char)(h >> (56 - 8 * i));
    }
    else
    {
        sha256_ctx s;
        sha256_init(&s);
        sha256_update(&s, ticket, ticket_bytes);
        sha256_final(&s, out);
    }
    *hash = out;
    *length = (int32_t)size;
    return 1;
}

int32_t CredSec_DecryptPassword(int32_t version, const unsigned char *encrypted, int32_t length,
                                const uint16_t *ticket, uint16_t **password)
{
    *password = NULL;
    if (!valid_version(version) || encrypted == NULL || ticket == NULL || length < 1 + NONCE_SIZE + TAG_SIZE)
        return 0;
    if (encrypted[0] != version)
        return 0;

    size_t plain_size = (size_t)length - 1 - NONCE_SIZE - TAG_SIZE;
    if (plain_size % 2 != 0)
        return 0;

    uint16_t *out = calloc(plain_size / 2 + 1, sizeof(uint16_t));
    if (out == NULL)
        return 0;
    memcpy(out, encrypted + 1 + NONCE_SIZE, plain_size);

    cipher c;
    unsigned char tag[TAG_SIZE];
    cipher_init(&c, version, ticket, encrypted + 1);
    cipher_apply(&c, (unsigned char *)out, plain_size);
    cipher_tag(&c, (unsigned char *)out, plain_size, tag);
    secure_zero(&c, sizeof(c));

    if (memcmp(tag, encrypted + 1 + NONCE_SIZE + plain_size, TAG_SIZE) != 0)
    {
        secure_zero(out, plain_size);
        free(out);
        return 0;
    }
    *password = out;
    return 1;
}

int32_t CredSec_FreeMemory(void *memory, int32_t length)
{
    if (memory == NULL)
        return 0;
    if (length > 0)
        secure_zero(memory, (size_t)length);
    free(memory);
    return 1;
}

int32_t CredSec_FreePassword(uint16_t *password)
{
    if (password == NULL)
        return 0;
    secure_zero(password, wide_length(password) * 2);
    free(password);
    return 1;
}
