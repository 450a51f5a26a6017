/*
 * Stand-in for the Windows credential store in advapi32.dll (CredWriteW, CredReadW, CredFree,
 * CredDeleteW) over the CREDENTIALW layout. Each credential is kept in a file named after its
 * target under $XDG_DATA_HOME/nordadex-credentials (default ~/.local/share), so it survives a
 * restart. Only generic credentials and their blob are kept.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

static size_t wlen(const WCHAR *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

/* The store's folder, made when missing; the file name is the target's UTF-16 code units in hex. */
static int credential_path(const WCHAR *target, uint32_t type, char *path, size_t size) {
    const char *data = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    char dir[4096];
    if (data && *data) snprintf(dir, sizeof dir, "%s/nordadex-credentials", data);
    else snprintf(dir, sizeof dir, "%s/.local/share/nordadex-credentials", home ? home : "/tmp");
    char parent[4096];
    snprintf(parent, sizeof parent, "%s", dir);
    for (char *p = parent + 1; *p; p++) {
        if (*p == '/') { *p = 0; mkdir(parent, 0700); *p = '/'; }
    }
    mkdir(dir, 0700);
    size_t n = wlen(target);
    if (n == 0 || strlen(dir) + 16 + n * 4 >= size) return 0;
    int used = snprintf(path, size, "%s/%u-", dir, type);
    for (size_t i = 0; i < n; i++) used += snprintf(path + used, size - used, "%04x", target[i]);
    return 1;
}

int CredWriteW(CREDENTIALW *credential, uint32_t flags) {
    char path[8192];
    (void)flags;
    if (!credential || !credential_path(credential->TargetName, credential->Type, path, sizeof path)) return 0;
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    size_t written = credential->CredentialBlobSize ? fwrite(credential->CredentialBlob, 1, credential->CredentialBlobSize, file) : 0;
    int ok = fclose(file) == 0 && written == credential->CredentialBlobSize;
    chmod(path, 0600);
    return ok;
}

int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential) {
    char path[8192];
    (void)flags;
    *credential = NULL;
    if (!credential_path(target, type, path, sizeof path)) return 0;
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    size_t n = wlen(target);
    /* One block: the structure, the blob, then a copy of the target name. */
    CREDENTIALW *result = calloc(1, sizeof(CREDENTIALW) + size + (n + 1) * sizeof(WCHAR));
    if (!result) { fclose(file); return 0; }
    result->Type = type;
    result->Persist = 2;
    result->CredentialBlobSize = (uint32_t)size;
    result->CredentialBlob = (uint8_t *)(result + 1);
    result->TargetName = (WCHAR *)(result->CredentialBlob + size);
    memcpy(result->TargetName, target, n * sizeof(WCHAR));
    if (fread(result->CredentialBlob, 1, size, file) != (size_t)size) { fclose(file); free(result); return 0; }
    fclose(file);
    *credential = result;
    return 1;
}

void CredFree(void *buffer) {
    free(buffer);
}

int CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags) {
    char path[8192];
    (void)flags;
    return credential_path(target, type, path, sizeof path) && remove(path) == 0;
}
