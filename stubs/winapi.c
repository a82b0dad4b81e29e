/* Stand-in for the two Windows functions the web setup calls, for Mono on
 * Linux: WinVerifyTrust (wintrust.dll) and GetFileInformationByHandle
 * (kernel32.dll). App.config's dllmap points both DLLs here off Windows.
 * The structs follow the C# declarations in src/. */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <sys/wait.h>

extern char **environ;

typedef struct
{
    uint32_t size;
    const uint16_t *path;
    void *file, *subject;
} FileInfo;

typedef struct
{
    uint32_t size;
    void *policy, *sip;
    uint32_t ui, revocation, choice;
    FileInfo *file;
    uint32_t stateAction;
    void *state, *url;
    uint32_t flags, context;
    void *signature;
} TrustData;

typedef struct
{
    uint32_t attributes, creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh, volume,
        sizeHigh, sizeLow, links, indexHigh, indexLow;
} FileLinks;

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

/* UTF-16 to UTF-8; a lone surrogate makes the path unusable. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; out && i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) { free(out); return NULL; }
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    if (out) *o = 0;
    return out;
}

/* Verify (1) hands the file to osslsigncode, which checks the Authenticode
 * digest and the chain against the machine's trusted roots; close (2) has no
 * state to free. */
int32_t WinVerifyTrust(void *window, void *action, TrustData *data)
{
    if (data->stateAction == 2) return 0;
    if (data->stateAction != 1 || data->choice != 1 || !data->file || !data->file->path)
        return TRUST_E_NOSIGNATURE;
    char *path = utf8(data->file->path);
    if (!path) return TRUST_E_NOSIGNATURE;
    char *argv[] = { "osslsigncode", "verify", "-in", path, NULL };
    posix_spawn_file_actions_t quiet;
    posix_spawn_file_actions_init(&quiet);
    posix_spawn_file_actions_addopen(&quiet, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&quiet, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int status = -1;
    if (posix_spawnp(&pid, "osslsigncode", &quiet, NULL, argv, environ) == 0
        && waitpid(pid, &status, 0) != pid) status = -1;
    posix_spawn_file_actions_destroy(&quiet);
    free(path);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_NOSIGNATURE;
}

/* FILETIME counts 100 ns since 1601. */
static uint64_t filetime(struct timespec t)
{
    return (t.tv_sec + 11644473600ULL) * 10000000 + t.tv_nsec / 100;
}

/* Mono's file handles here are file descriptors. */
int32_t GetFileInformationByHandle(intptr_t handle, FileLinks *info)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    uint64_t c = filetime(st.st_ctim), a = filetime(st.st_atim), w = filetime(st.st_mtim);
    info->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80; /* DIRECTORY or NORMAL */
    info->creationLow = (uint32_t)c; info->creationHigh = c >> 32;
    info->accessLow = (uint32_t)a; info->accessHigh = a >> 32;
    info->writeLow = (uint32_t)w; info->writeHigh = w >> 32;
    info->volume = (uint32_t)st.st_dev;
    info->sizeHigh = (uint64_t)st.st_size >> 32; info->sizeLow = (uint32_t)st.st_size;
    info->links = st.st_nlink;
    info->indexHigh = (uint64_t)st.st_ino >> 32; info->indexLow = (uint32_t)st.st_ino;
    return 1;
}
