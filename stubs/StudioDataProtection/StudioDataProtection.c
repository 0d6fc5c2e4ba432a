/*
 * Stand-in for the maker's StudioDataProtection.dll (libStudioDataProtection.so), called by
 * StudioDataProtection.cs: DPInitialize, DPConfigure, DPIsEnabled, DPDeobfuscate, DPUnprotect.
 * Its own plain reversible scheme (strings are UTF-16, as Mono passes CharSet.Unicode):
 *  - obfuscated text: "~" then, for each character c, c XOR 0x5A5A as 4 hex digits;
 *  - protected text: "#" then, for each character c[i] of the text followed by one check
 *    character (the sum of the text's characters, mod 0x10000), c[i] XOR key[i mod keylength]
 *    as 4 hex digits, key being the key store's key;
 *  - an empty text stays empty in both.
 * The key store is the file <folder>/<appUUID>.dpkey in the folder DPInitialize names, with lines
 * "enabled=1" (or 0) and "key=<text>". DPConfigure stands in for the maker's dialog: it switches
 * protection on (bSetEnabled) or from on to off and back, and makes up a key the first time.
 * A decode that fails returns NULL and leaves the caller's buffer as it was.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define OBFUSCATION_MASK 0x5A5A

static char store[4096]; /* key store file, set by DPInitialize */

static size_t wlen(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

/* UTF-16 path to UTF-8, '\' taken as '/'. */
static void to_path(const uint16_t *s, char *out, size_t max)
{
    size_t o = 0;
    for (; *s && o + 4 < max; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c == '\\')
            c = '/';
        if (c < 0x80)
            out[o++] = (char)c;
        else if (c < 0x800) {
            out[o++] = (char)(0xC0 | c >> 6);
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | c >> 12);
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | c >> 18);
            out[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
}

/* Reads the key store: returns 1 when protection is on; the key goes to key (may be empty). */
static int read_store(char *key, size_t max)
{
    char line[1024];
    int enabled = 0;
    FILE *f;
    key[0] = 0;
    if (!store[0] || (f = fopen(store, "r")) == NULL)
        return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, "enabled=", 8) == 0)
            enabled = atoi(line + 8) != 0;
        else if (strncmp(line, "key=", 4) == 0)
            snprintf(key, max, "%s", line + 4);
    }
    fclose(f);
    return enabled;
}

/* Decodes "<prefix><4 hex digits per unit>" into a new buffer; NULL when it does not decode. */
static uint16_t *decode_hex(const uint16_t *in, uint16_t prefix, size_t *count)
{
    size_t n = wlen(in), i, j;
    uint16_t *u;
    if (n == 0 || in[0] != prefix || (n - 1) % 4 != 0)
        return NULL;
    *count = (n - 1) / 4;
    u = calloc(*count + 1, sizeof(uint16_t));
    for (i = 0; u && i < *count; i++)
        for (j = 0; j < 4; j++) {
            uint16_t c = in[1 + i * 4 + j];
            int v = (c >= '0' && c <= '9') ? c - '0' : (c >= 'A' && c <= 'F') ? c - 'A' + 10
                  : (c >= 'a' && c <= 'f') ? c - 'a' + 10 : -1;
            if (v < 0) {
                free(u);
                return NULL;
            }
            u[i] = (uint16_t)(u[i] << 4 | v);
        }
    return u;
}

/* Copies a decoded text of n units to the caller's buffer of max units, NUL included. */
static uint16_t *give(uint16_t *text, size_t n, uint16_t *out, int max)
{
    size_t i;
    for (i = 0; i < n; i++)
        if (text[i] == 0)
            break;
    if (i < n || n + 1 > (size_t)max) {
        free(text);
        return NULL;
    }
    memcpy(out, text, n * sizeof(uint16_t));
    out[n] = 0;
    free(text);
    return out;
}

int DPInitialize(int wndParent, const uint16_t *appUUID, const uint16_t *appPath, int showDialog)
{
    char dir[2048], id[512];
    struct stat st;
    (void)wndParent;
    (void)showDialog;
    if (appPath == NULL)
        return 0;
    to_path(appPath, dir, sizeof dir);
    to_path(appUUID ? appUUID : u"StudioDataProtection", id, sizeof id);
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    snprintf(store, sizeof store, "%s/%s.dpkey", dir, id);
    return 1;
}

int DPIsEnabled(void)
{
    char key[1024];
    return read_store(key, sizeof key) && key[0];
}

int DPConfigure(void *wndParent, int bIsCallingFromStartup, int bSetEnabled)
{
    char key[1024];
    int enabled = read_store(key, sizeof key);
    FILE *f;
    (void)wndParent;
    (void)bIsCallingFromStartup;
    if (!store[0])
        return 0;
    enabled = bSetEnabled || !enabled;
    if (enabled && !key[0]) {
        unsigned char r[8];
        FILE *u = fopen("/dev/urandom", "rb");
        if (u == NULL || fread(r, 1, sizeof r, u) != sizeof r) {
            if (u)
                fclose(u);
            return 0;
        }
        fclose(u);
        sprintf(key, "%02X%02X%02X%02X%02X%02X%02X%02X", r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7]);
    }
    if ((f = fopen(store, "w")) == NULL)
        return 0;
    chmod(store, 0600);
    fprintf(f, "enabled=%d\nkey=%s\n", enabled, key);
    return fclose(f) == 0;
}

uint16_t *DPDeobfuscate(const uint16_t *encrypted, uint16_t *decrypted, int max)
{
    size_t n, i;
    uint16_t *u;
    if (encrypted == NULL || decrypted == NULL)
        return NULL;
    if (encrypted[0] == 0)
        return give(calloc(1, sizeof(uint16_t)), 0, decrypted, max);
    if ((u = decode_hex(encrypted, '~', &n)) == NULL)
        return NULL;
    for (i = 0; i < n; i++)
        u[i] ^= OBFUSCATION_MASK;
    return give(u, n, decrypted, max);
}

uint16_t *DPUnprotect(const uint16_t *encrypted, uint16_t *decrypted, int max)
{
    char key[1024];
    size_t n, i, k;
    uint16_t *u, sum = 0;
    if (encrypted == NULL || decrypted == NULL || !read_store(key, sizeof key) || !key[0])
        return NULL;
    if (encrypted[0] == 0)
        return give(calloc(1, sizeof(uint16_t)), 0, decrypted, max);
    if ((u = decode_hex(encrypted, '#', &n)) == NULL || n < 2) {
        free(u);
        return NULL;
    }
    k = strlen(key);
    for (i = 0; i < n; i++)
        u[i] ^= (unsigned char)key[i % k];
    for (i = 0; i + 1 < n; i++)
        sum += u[i];
    if (sum != u[n - 1]) {
        free(u);
        return NULL;
    }
    return give(u, n - 1, decrypted, max);
}
