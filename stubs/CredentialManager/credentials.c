/* Stand-in for Windows Credential Manager (advapi32.dll CredReadW, CredWriteW, CredDeleteW,
 * CredFree) on Linux, for WindowsCredentialStore. Not built on Windows, where the real one is used.
 * Each target's blob is one file (named from the type and the hex of the target name) in
 * $LANVIMEX_CREDENTIALS_DIR, else $XDG_DATA_HOME/LanviMex/credentials, else
 * ~/.local/share/LanviMex/credentials. The last error is errno, which .NET reads on Linux. */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_PARAMETER 87

typedef struct {           /* CREDENTIALW, as WindowsCredentialStore.NativeCredential */
    int32_t Flags, Type;
    uint16_t *TargetName, *Comment;
    int64_t LastWritten;   /* FILETIME */
    int32_t CredentialBlobSize;
    void *CredentialBlob;
    int32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias, *UserName;
} CREDENTIALW;

static size_t wlen(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

static int fail(int error) { errno = error; return 0; }

/* Makes the folder (and its parents) and returns the file path for a target, or NULL. */
static char *target_path(const uint16_t *target, int type, int create)
{
    const char *dir = getenv("LANVIMEX_CREDENTIALS_DIR"), *base = getenv("XDG_DATA_HOME");
    char folder[4096], *path, *p;
    if (dir && *dir) snprintf(folder, sizeof folder, "%s", dir);
    else if (base && *base) snprintf(folder, sizeof folder, "%s/LanviMex/credentials", base);
    else snprintf(folder, sizeof folder, "%s/.local/share/LanviMex/credentials",
                  getenv("HOME") ? getenv("HOME") : ".");
    if (create)
        for (p = folder + 1;; p++)
            if (*p == '/' || !*p) {
                char c = *p;
                *p = 0;
                mkdir(folder, 0700);
                if (!(*p = c)) break;
            }
    size_t n = wlen(target), len = 0;
    uint64_t hash = 14695981039346656037ULL;    /* FNV-1a, for names too long for a file */
    if (n == 0 || !(path = malloc(strlen(folder) + 230))) return NULL;
    p = path + sprintf(path, "%s/%d-", folder, type);
    for (size_t i = 0; i < n; i++) {            /* ASCII as 2 hex digits, others as uXXXX */
        hash = (hash ^ target[i]) * 1099511628211ULL;
        if (len < 184) len += sprintf(p + len, target[i] < 0x80 ? "%02x" : "u%04x", target[i]);
        else len = 200;
    }
    if (len > 184) sprintf(p + 184, "-%016llx", (unsigned long long)hash);
    return path;
}

int CredReadW(const uint16_t *target, int type, int flags, CREDENTIALW **credential)
{
    (void)flags;
    if (!target || !credential) return fail(ERROR_INVALID_PARAMETER);
    *credential = NULL;
    char *path = target_path(target, type, 0);
    FILE *f = path ? fopen(path, "rb") : NULL;
    struct stat st;
    free(path);
    if (!f || fstat(fileno(f), &st) != 0) {
        if (f) fclose(f);
        return fail(ERROR_NOT_FOUND);
    }
    size_t tsize = (wlen(target) + 1) * 2, bsize = (size_t)st.st_size;
    CREDENTIALW *c = calloc(1, sizeof *c + tsize + bsize + 1);
    if (!c || fread((char *)(c + 1) + tsize, 1, bsize, f) != bsize) {
        fclose(f);
        free(c);
        return fail(ERROR_NOT_FOUND);
    }
    fclose(f);
    c->Type = type;
    c->TargetName = (uint16_t *)(c + 1);
    memcpy(c->TargetName, target, tsize);
    c->LastWritten = ((int64_t)st.st_mtime + 11644473600LL) * 10000000LL;
    c->CredentialBlobSize = (int32_t)bsize;
    c->CredentialBlob = (char *)(c + 1) + tsize;
    c->Persist = 2;
    *credential = c;
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, int flags)
{
    (void)flags;
    if (!credential || !credential->TargetName || credential->CredentialBlobSize < 0
        || (credential->CredentialBlobSize > 0 && !credential->CredentialBlob))
        return fail(ERROR_INVALID_PARAMETER);
    char *path = target_path(credential->TargetName, credential->Type, 1), *tmp;
    if (!path) return fail(ERROR_INVALID_PARAMETER);
    tmp = malloc(strlen(path) + 5);
    if (!tmp) { free(path); return fail(ENOMEM); }
    sprintf(tmp, "%s.tmp", path);
    mode_t old = umask(077);                    /* only this user can read the keys */
    FILE *f = fopen(tmp, "wb");
    umask(old);
    size_t n = (size_t)credential->CredentialBlobSize;
    int ok = f && fwrite(credential->CredentialBlob, 1, n, f) == n;
    if (f && fclose(f) != 0) ok = 0;
    ok = ok && rename(tmp, path) == 0;          /* replaces the stored entry in one step */
    int error = errno;
    if (!ok) remove(tmp);
    free(tmp);
    free(path);
    return ok ? 1 : fail(error ? error : ERROR_INVALID_PARAMETER);
}

int CredDeleteW(const uint16_t *target, int type, int flags)
{
    (void)flags;
    if (!target) return fail(ERROR_INVALID_PARAMETER);
    char *path = target_path(target, type, 0);
    int ok = path && remove(path) == 0, error = errno;
    free(path);
    if (ok) return 1;
    return fail(!path || error == ENOENT ? ERROR_NOT_FOUND : error);
}

void CredFree(void *buffer) { free(buffer); }
