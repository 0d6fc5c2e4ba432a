/*
 * Stand-in for kernel32.dll under Mono on Linux (mapped by the exe's config to libkernel32.so).
 * Holds only the members the gateway calls:
 *  - GetPrivateProfileString/Int, WritePrivateProfileString (Miscellaneous/IniFile.cs): a plain
 *    INI file reader/writer; sections and keys match without regard to case; strings arrive as
 *    UTF-8; '\' in a path is taken as '/'.
 *  - CreateMutexW, WaitForSingleObject, ReleaseMutex, CloseHandle (MainFrm.cs): a named mutex
 *    shared between processes, kept as an flock()ed file under $TMPDIR (or /tmp).
 *  - LoadLibraryW (StudioDataProtection.cs): dlopen() of the given path.
 */
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0x00000000
#define WAIT_TIMEOUT 0x00000102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF

static pthread_mutex_t ini_lock = PTHREAD_MUTEX_INITIALIZER;

/* UTF-16 (as Mono passes a Unicode string) to a malloc'ed UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0, outlen;
    char *out, *in, *o;
    iconv_t cd;
    if (s == NULL)
        return NULL;
    while (s[n])
        n++;
    outlen = n * 3 + 1;
    out = calloc(1, outlen);
    cd = iconv_open("UTF-8", "UTF-16LE");
    if (out == NULL || cd == (iconv_t)-1) {
        free(out);
        return NULL;
    }
    in = (char *)s;
    o = out;
    n *= 2;
    iconv(cd, &in, &n, &o, &outlen);
    iconv_close(cd);
    return out;
}

/* Windows paths may hold backslashes: native code sees them as they are. */
static char *unix_path(const char *p)
{
    char *s = strdup(p), *c;
    for (c = s; c && *c; c++)
        if (*c == '\\')
            *c = '/';
    return s;
}

/* ---------------------------------------------------------------- INI files */

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s))
        s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

/* Reads the whole file; returns NULL when it cannot be read. */
static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n;
    char *buf;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    if (buf)
        buf[fread(buf, 1, n, f)] = 0;
    fclose(f);
    return buf;
}

/* Section name of a "[name]" line, or NULL; the line is a trimmed copy. */
static char *section_of(char *line)
{
    char *e;
    if (*line != '[' || (e = strchr(line, ']')) == NULL)
        return NULL;
    *e = 0;
    return trim(line + 1);
}

/* Looks the key up; returns a malloc'ed value or NULL when the section or key is absent. */
static char *ini_lookup(const char *file, const char *section, const char *key)
{
    char *text, *line, *save = NULL, *found = NULL;
    int in_section = 0;
    if (section == NULL || key == NULL || (text = read_file(file)) == NULL)
        return NULL;
    for (line = strtok_r(text, "\r\n", &save); line && !found; line = strtok_r(NULL, "\r\n", &save)) {
        char *l = trim(line), *name, *eq;
        if ((name = section_of(l)) != NULL) {
            in_section = strcasecmp(name, section) == 0;
            continue;
        }
        if (!in_section || *l == ';' || (eq = strchr(l, '=')) == NULL)
            continue;
        *eq = 0;
        if (strcasecmp(trim(l), key) == 0) {
            char *v = trim(eq + 1);
            size_t n = strlen(v);
            if (n >= 2 && (v[0] == '"' || v[0] == '\'') && v[n - 1] == v[0]) {
                v[n - 1] = 0;
                v++;
            }
            found = strdup(v);
        }
    }
    free(text);
    return found;
}

int GetPrivateProfileString(const char *lpAppName, const char *lpKeyName, const char *lpDefault,
                            char *lpReturnedString, int nSize, const char *lpFileName)
{
    char *path, *value;
    const char *src;
    int n;
    if (lpReturnedString == NULL || nSize <= 0)
        return 0;
    path = unix_path(lpFileName ? lpFileName : "");
    pthread_mutex_lock(&ini_lock);
    value = ini_lookup(path, lpAppName, lpKeyName);
    pthread_mutex_unlock(&ini_lock);
    src = value ? value : (lpDefault ? lpDefault : "");
    n = (int)strlen(src);
    if (n > nSize - 1)
        n = nSize - 1;
    memcpy(lpReturnedString, src, n);
    lpReturnedString[n] = 0;
    free(value);
    free(path);
    return n;
}

int GetPrivateProfileInt(const char *lpAppName, const char *lpKeyName, int nDefault, const char *lpFileName)
{
    char *path = unix_path(lpFileName ? lpFileName : ""), *value;
    int result = nDefault;
    pthread_mutex_lock(&ini_lock);
    value = ini_lookup(path, lpAppName, lpKeyName);
    pthread_mutex_unlock(&ini_lock);
    if (value)
        result = (int)strtol(value, NULL, (strncasecmp(value, "0x", 2) == 0) ? 16 : 10);
    free(value);
    free(path);
    return result;
}

/* Sets key=value in the section, adding the key or the section as needed. */
int WritePrivateProfileString(const char *lpAppName, const char *lpKeyName, const char *lpString,
                              const char *lpFileName)
{
    char *path, *text, **lines = NULL, *p;
    const char *eol;
    int n = 0, i, sec = -1, sec_end = -1, last = -1, key = -1, ok;
    FILE *f;

    if (lpAppName == NULL || lpKeyName == NULL || lpString == NULL || lpFileName == NULL)
        return 0;
    path = unix_path(lpFileName);
    pthread_mutex_lock(&ini_lock);
    if ((text = read_file(path)) == NULL)
        text = strdup("");
    eol = strstr(text, "\r\n") ? "\r\n" : "\n";
    for (p = text; *p; n++) {
        size_t len = strcspn(p, "\r\n");
        lines = realloc(lines, (n + 1) * sizeof(char *));
        lines[n] = strndup(p, len);
        p += len;
        p += (*p == '\r');
        p += (*p == '\n');
    }
    /* the first matching section: its header, end, last non-blank line and the key's line */
    for (i = 0; i < n; i++) {
        char *copy = strdup(lines[i]), *l = trim(copy), *name = section_of(l), *eq;
        if (name && sec >= 0 && sec_end < 0)
            sec_end = i;
        else if (name && sec < 0 && strcasecmp(name, lpAppName) == 0)
            sec = last = i;
        else if (sec >= 0 && sec_end < 0 && *l) {
            last = i;
            if (key < 0 && *l != ';' && (eq = strchr(l, '=')) != NULL) {
                *eq = 0;
                if (strcasecmp(trim(l), lpKeyName) == 0)
                    key = i;
            }
        }
        free(copy);
    }
    f = fopen(path, "wb");
    ok = f != NULL;
    for (i = 0; ok && i < n; i++) {
        if (i == key)
            fprintf(f, "%s=%s%s", lpKeyName, lpString, eol);
        else
            fprintf(f, "%s%s", lines[i], eol);
        if (i == last && key < 0)
            fprintf(f, "%s=%s%s", lpKeyName, lpString, eol);
    }
    if (ok && sec < 0)
        fprintf(f, "[%s]%s%s=%s%s", lpAppName, eol, lpKeyName, lpString, eol);
    if (f)
        ok = fclose(f) == 0 && ok;
    pthread_mutex_unlock(&ini_lock);
    for (i = 0; i < n; i++)
        free(lines[i]);
    free(lines);
    free(text);
    free(path);
    return ok;
}

/* ---------------------------------------------------------------- named mutex */

#define MUTEX_MAGIC 0x4D555458

typedef struct {
    int magic;
    int fd;
    int owned; /* recursion count of this handle's ownership */
} named_mutex;

static int try_lock(named_mutex *m)
{
    return flock(m->fd, LOCK_EX | LOCK_NB) == 0;
}

void *CreateMutexW(void *lpMutexAttributes, int bInitialOwner, const uint16_t *lpName)
{
    const char *dir = getenv("TMPDIR");
    char *name = utf16_to_utf8(lpName), *c, *path;
    named_mutex *m;
    (void)lpMutexAttributes;
    if (name == NULL)
        name = strdup("unnamed");
    for (c = name; *c; c++)
        if (*c == '/' || *c == '\\')
            *c = '_';
    if (dir == NULL || *dir == 0)
        dir = "/tmp";
    path = malloc(strlen(dir) + strlen(name) + 8);
    sprintf(path, "%s/%s.lock", dir, name);
    m = calloc(1, sizeof(*m));
    m->magic = MUTEX_MAGIC;
    m->fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    free(path);
    free(name);
    if (m->fd < 0) {
        free(m);
        return NULL;
    }
    if (bInitialOwner && try_lock(m))
        m->owned = 1;
    return m;
}

int WaitForSingleObject(void *hHandle, int dwMilliseconds)
{
    named_mutex *m = hHandle;
    struct timespec start, now, pause = {0, 10 * 1000 * 1000};
    if (m == NULL || m->magic != MUTEX_MAGIC)
        return (int)WAIT_FAILED;
    if (m->owned) {
        m->owned++;
        return WAIT_OBJECT_0;
    }
    if ((unsigned)dwMilliseconds == INFINITE) {
        while (flock(m->fd, LOCK_EX) != 0)
            if (errno != EINTR)
                return (int)WAIT_FAILED;
        m->owned = 1;
        return WAIT_OBJECT_0;
    }
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        if (try_lock(m)) {
            m->owned = 1;
            return WAIT_OBJECT_0;
        }
        clock_gettime(CLOCK_MONOTONIC, &now);
        if ((now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000 >= dwMilliseconds)
            return WAIT_TIMEOUT;
        nanosleep(&pause, NULL);
    }
}

int ReleaseMutex(void *hMutex)
{
    named_mutex *m = hMutex;
    if (m == NULL || m->magic != MUTEX_MAGIC || m->owned == 0)
        return 0;
    if (--m->owned == 0)
        flock(m->fd, LOCK_UN);
    return 1;
}

int CloseHandle(void *hObject)
{
    named_mutex *m = hObject;
    if (m == NULL || m->magic != MUTEX_MAGIC)
        return 0;
    close(m->fd); /* also gives up a lock still held */
    m->magic = 0;
    free(m);
    return 1;
}

/* ---------------------------------------------------------------- libraries */

void *LoadLibraryW(const uint16_t *lpFileName)
{
    char *name = utf16_to_utf8(lpFileName), *path;
    void *h;
    if (name == NULL)
        return NULL;
    path = unix_path(name);
    h = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    free(path);
    free(name);
    return h;
}
