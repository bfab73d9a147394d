/* Stand-in for Windows' wintrust.dll (WinVerifyTrust) on Linux: checks a file's Authenticode
 * signature for real with Debian's osslsigncode against the trusted roots named by the setting
 * TALRERIA_TRUSTED_ROOTS (a PEM bundle; the system's CA bundle by default).
 * Returns 0 for a valid signature chaining to a trusted root, TRUST_E_NOSIGNATURE for a file
 * without one, TRUST_E_SUBJECT_NOT_TRUSTED otherwise. The close call is accepted. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>
#include "utf16.h"

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u

typedef struct { uint32_t cbStruct; const uint16_t *path; void *file; void *subject; } FileInfo;
typedef struct {
    uint32_t cbStruct; void *policy; void *sip; uint32_t ui, revocation, unionChoice;
    FileInfo *file; uint32_t stateAction;
} TrustData;

int32_t WinVerifyTrust(void *hwnd, void *action, TrustData *data)
{
    (void)hwnd; (void)action;
    if (data->stateAction == 2 || !data->file || !data->file->path) return 0;

    char report[4096], *path = utf8(data->file->path);
    if (!path) return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    const char *roots = getenv("TALRERIA_TRUSTED_ROOTS");
    if (!roots || !*roots) roots = "/etc/ssl/certs/ca-certificates.crt";

    int pipefd[2];
    if (pipe(pipefd) != 0) { free(path); return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED; }
    pid_t pid = fork();
    if (pid == 0) {
        dup2(pipefd[1], 1); dup2(pipefd[1], 2); close(pipefd[0]); close(pipefd[1]);
        execlp("osslsigncode", "osslsigncode", "verify", "-in", path, "-CAfile", roots, (char *)NULL);
        _exit(127);
    }
    close(pipefd[1]);
    free(path);
    size_t len = 0; ssize_t r; char rest[512];
    while ((r = len < sizeof report - 1 ? read(pipefd[0], report + len, sizeof report - 1 - len)
                                        : read(pipefd[0], rest, sizeof rest)) > 0)
        if (len < sizeof report - 1) len += (size_t)r;
    report[len] = 0;
    close(pipefd[0]);
    int status = 0;
    if (pid < 0 || waitpid(pid, &status, 0) < 0) return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
    if (WIFEXITED(status) && WEXITSTATUS(status) == 0) return 0;
    if (strstr(report, "Unable to extract existing signature") || strstr(report, "No signature found"))
        return (int32_t)TRUST_E_NOSIGNATURE;
    return (int32_t)TRUST_E_SUBJECT_NOT_TRUSTED;
}
