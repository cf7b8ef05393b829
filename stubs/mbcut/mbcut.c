/*
 * Stand-in for the vendor's native mbcut.dll / mbcut32.dll, which can't be had here. Callers:
 * EACommon FileVerifier (MbVerifyFile, MbVerifyProcess), the engine's MachineId
 * (GetUniqueMachineId) and PluginFactory (CreateProcessWithSamePPL). It does the host's part
 * plainly: there are no vendor signatures on Linux, so a file passes when it is an existing
 * readable file and anything else is refused; a process passes when its executable does; the
 * machine id is the machine's own (/etc/machine-id). 010_IxleRel/IxleRel.csproj builds it with gcc
 * into out/ as libmbcut.so, mbcut.dll and mbcut32.dll (the names the DllImports and the file
 * checks use).
 */
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

extern char **environ;

/* A regular file this process can open for reading. */
static int readable_file(const char *path)
{
    struct stat st;
    int fd;
    if (path == NULL || stat(path, &st) != 0 || !S_ISREG(st.st_mode))
        return 0;
    fd = open(path, O_RDONLY);
    if (fd < 0)
        return 0;
    close(fd);
    return 1;
}

int MbVerifyFile(const char *filePath)
{
    return readable_file(filePath);
}

int MbVerifyProcess(uint32_t processId)
{
    char exe[64];
    snprintf(exe, sizeof exe, "/proc/%u/exe", processId);
    return readable_file(exe);
}

/* Writes the machine id into the caller's buffer of uSize characters and returns uSize, the
   length MachineId checks for; 0 when there is no id. */
uint32_t GetUniqueMachineId(char *sbBuffer, uint32_t uSize)
{
    char id[128] = "";
    FILE *f = fopen("/etc/machine-id", "r");
    if (f == NULL)
        return 0;
    if (fgets(id, sizeof id, f) == NULL)
        id[0] = '\0';
    fclose(f);
    id[strcspn(id, "\r\n")] = '\0';
    if (id[0] == '\0' || sbBuffer == NULL || uSize == 0)
        return 0;
    snprintf(sbBuffer, uSize, "%s", id);
    return uSize;
}

typedef struct
{
    void *hProcess;
    void *hThread;
    int32_t dwProcessId;
    int32_t dwThreadId;
} PROCESS_INFORMATION;

/* UTF-16 (the DllImport's CharSet.Unicode) to a new UTF-8 string. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0, i = 0;
    char *out;
    while (s[n])
        n++;
    out = malloc(n * 3 + 1);
    for (size_t k = 0; k < n; k++)
    {
        uint32_t c = s[k];
        if (c >= 0xD800 && c < 0xDC00 && k + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++k] - 0xDC00);
        if (c < 0x80)
            out[i++] = (char)c;
        else if (c < 0x800)
        {
            out[i++] = (char)(0xC0 | c >> 6);
            out[i++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            out[i++] = (char)(0xE0 | c >> 12);
            out[i++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[i++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[i++] = (char)(0xF0 | c >> 18);
            out[i++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[i++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[i++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[i] = '\0';
    return out;
}

/* Starts binaryPath (a .NET executable, so under mono) with the Windows-style argument string,
   which the shell splits; there are no protection levels on Linux and the flags only concern
   windows and handles. */
int CreateProcessWithSamePPL(const uint16_t *binaryPath, const uint16_t *arguments, uint32_t flags, PROCESS_INFORMATION *processInformation)
{
    char *binary = utf8(binaryPath);
    static const uint16_t none[1] = { 0 };
    char *args = utf8(arguments ? arguments : none);
    size_t len = strlen(binary) + strlen(args) + 32;
    char *command = malloc(len);
    char *argv[] = { "sh", "-c", command, NULL };
    pid_t pid;
    int ok;
    (void)flags;
    snprintf(command, len, "exec mono \"%s\" %s", binary, args);
    ok = posix_spawn(&pid, "/bin/sh", NULL, NULL, argv, environ) == 0;
    memset(processInformation, 0, sizeof *processInformation);
    if (ok)
    {
        processInformation->hProcess = (void *)(intptr_t)pid;
        processInformation->dwProcessId = pid;
    }
    free(binary);
    free(args);
    free(command);
    return ok;
}
