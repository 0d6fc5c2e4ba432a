/* Stand-in for StudioToolkit.dll, the native toolkit through which 003_StudioWebService reaches the
 * Studio runtime's tag database (the functions imported by 003_StudioWebService/src/Service.cs only).
 * The runtime cannot be had here, so this library keeps the runtime's state itself, in the file that
 * the environment variable STUDIO_RUNTIME names:
 *   first line:  <address> <port> <DbSpy write: 1 enabled, 0 disabled>   (where the runtime listens)
 *   then:        <TagName>=<value>                                        (one tag a line)
 * The file is read on every call under a shared lock and rewritten under an exclusive one (flock),
 * so requests running in parallel, in one process or several, each see a whole file.
 * Strings come and go as UTF-16 (CharSet.Unicode); the file holds UTF-8. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

typedef struct { short m_nVar; short m_nIndex; int m_nVal1; } CVar;

static __thread char *current;	/* runtime file of the current connection */

static char *conv(const char *to, const char *from, const char *in, size_t len, size_t *outLen)
{
	iconv_t cd = iconv_open(to, from);
	size_t size = len * 2 + 4, left = size;
	char *out = calloc(size, 1), *p = out;
	iconv(cd, (char **)&in, &len, &p, &left);
	iconv_close(cd);
	if (outLen) *outLen = size - left;
	return out;
}

static char *utf8(const uint16_t *s)
{
	size_t n = 0;
	while (s && s[n]) n++;
	return conv("UTF-8", "UTF-16LE", (const char *)s, n * 2, NULL);
}

/* Reads the whole runtime file, holding the lock given (LOCK_SH, or LOCK_EX and the fd kept open) */
static char *load(const char *path, int lock, int *fdOut)
{
	int fd = open(path, lock == LOCK_EX ? O_RDWR : O_RDONLY);
	if (fd < 0) return NULL;
	flock(fd, lock);
	off_t size = lseek(fd, 0, SEEK_END);
	char *text = calloc(size + 1, 1);
	if (pread(fd, text, size, 0) != size) { free(text); text = NULL; }
	if (fdOut && text) *fdOut = fd; else close(fd);
	return text;
}

static int header(const char *path, char *address, int *port, int *write)
{
	char *text = load(path, LOCK_SH, NULL);
	int ok = text && sscanf(text, "%63s %d %d", address, port, write) == 3;
	free(text);
	return ok;
}

/* Start of line number nLine (1 = first tag) in text, NULL past the end */
static char *line(char *text, int nLine)
{
	for (int i = 0; i < nLine && text; i++)
		if ((text = strchr(text, '\n'))) text++;
	return text && *text ? text : NULL;
}

int StudioEnableContainer(void) { return 0; }

void StudioCleanup(void) {}

int StudioConnect2(const uint16_t *remoteAddress, int remotePort, const uint16_t *proxyAddress, int proxyPort,
	const uint16_t *gatewayAddress, int httpPolling, void **handleConnection)
{
	const char *path = getenv("STUDIO_RUNTIME");
	char address[64], *remote = utf8(remoteAddress);
	int port, write, result = ECONNREFUSED;
	*handleConnection = NULL;
	if (!path || !header(path, address, &port, &write))
		result = ENOENT;
	else if (!strcmp(address, remote) && port == remotePort) {
		*handleConnection = strdup(path);
		result = 0;
	}
	free(remote);
	return result;
}

int StudioSetCurrentConnection(void *handleConnection)
{
	current = handleConnection;
	return 0;
}

void StudioDisconnect(void)
{
	free(current);
	current = NULL;
}

int SEGetDbSpyWrite(void)
{
	char address[64];
	int port, write = 0;
	return current && header(current, address, &port, &write) ? write : 0;
}

/* Finds the tag: returns nonzero and its line in tag->m_nVar, 0 when the runtime has no such tag */
int DBGetVar(CVar *tag, const uint16_t *name)
{
	char *text = current ? load(current, LOCK_SH, NULL) : NULL, *key = utf8(name), *p;
	size_t len = strlen(key);
	int found = 0;
	for (int n = 1; !found && len && (p = line(text, n)); n++)
		if (!strncmp(p, key, len) && p[len] == '=') {
			tag->m_nVar = n;
			found = 1;
		}
	free(key);
	free(text);
	return found;
}

uint16_t *UNReadString(CVar *tag, uint16_t *retValue, int numMaxSize)
{
	char *text = current ? load(current, LOCK_SH, NULL) : NULL, *p = line(text, tag->m_nVar);
	char *value = p ? strchr(p, '=') : NULL;
	size_t len = 0;
	uint16_t *result = NULL;
	if (value && value < strchrnul(p, '\n')) {
		value++;
		result = (uint16_t *)conv("UTF-16LE", "UTF-8", value, strcspn(value, "\r\n"), &len);
		len = len / 2 < (size_t)numMaxSize ? len / 2 : (size_t)numMaxSize - 1;
		memcpy(retValue, result, len * 2);
	}
	if (numMaxSize > 0) retValue[len] = 0;
	free(text);
	free(result);
	return retValue;
}

void UNWriteString(CVar *tag, const uint16_t *value, int numTask)
{
	int fd;
	char *text = current ? load(current, LOCK_EX, &fd) : NULL, *p = line(text, tag->m_nVar);
	char *eq = p ? strchr(p, '=') : NULL, *v = utf8(value);
	if (eq && eq < strchrnul(p, '\n')) {
		char *rest = strchrnul(eq, '\n');
		size_t head = eq + 1 - text, lv = strlen(v), lr = strlen(rest);
		char *out = malloc(head + lv + lr);
		memcpy(out, text, head);
		memcpy(out + head, v, lv);
		memcpy(out + head + lv, rest, lr);
		if (ftruncate(fd, 0) == 0 && pwrite(fd, out, head + lv + lr, 0) < 0) perror("StudioToolkit");
		free(out);
	}
	if (text) close(fd);
	free(v);
	free(text);
}
