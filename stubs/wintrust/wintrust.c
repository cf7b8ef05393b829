/*
 * Stand-in for Windows' Wintrust.dll, which Linux lacks. Caller: EACommon FileVerifier.Verify
 * (WinVerifyTrust with a WINTRUST_DATA naming a file), used by EACmd's uninstall check. It does
 * the host's part plainly: there are no Authenticode signatures on Linux, so a file passes (0)
 * when it is an existing readable regular file, and anything else is reported as not signed
 * (TRUST_E_NOSIGNATURE). 004_EACmd/EACmd.csproj builds it with gcc into out/ as libWintrust.so
 * and Wintrust.dll.
 */
#include <fcntl.h>
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define WTD_CHOICE_FILE 1u

/* The layouts FileVerifier marshals. Its path is an LPTStr, which Mono passes as UTF-8 on Linux. */
typedef struct {
    uint32_t cbStruct;
    const char *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPCallbackData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

uint32_t WinVerifyTrust(void *hWnd, const void *pgActionID, const WINTRUST_DATA *data)
{
    struct stat st;
    const char *path;
    int fd, ok = 0;
    (void)hWnd;
    (void)pgActionID;
    if (data == NULL || data->dwUnionChoice != WTD_CHOICE_FILE || data->pFile == NULL || data->pFile->pcwszFilePath == NULL)
        return TRUST_E_NOSIGNATURE;
    path = data->pFile->pcwszFilePath;
    if (stat(path, &st) == 0 && S_ISREG(st.st_mode) && (fd = open(path, O_RDONLY)) >= 0) {
        close(fd);
        ok = 1;
    }
    return ok ? 0 : TRUST_E_NOSIGNATURE;
}
