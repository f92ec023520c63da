/*
 * Stand-in for mscoree.dll's StrongNameSignatureVerificationFromImage, which Linux lacks.
 * The contract is the one TalmeRo.ApplicationManager.ProcessHost's NativeMethods declares:
 * returns 0 once the check ran (an HRESULT error when it could not run) and sets *pfWasVerified.
 * The image is written to a temporary file and verified by Mono's `sn -q -vf`, which exits 0
 * only for a validly strong-named assembly. Built by build.sh as mscoree.dll.so beside the host.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>
#include <fcntl.h>
#include <spawn.h>
#include <sys/wait.h>

#define E_FAIL ((int32_t)0x80004005)
#define E_POINTER ((int32_t)0x80004003)

int32_t StrongNameSignatureVerificationFromImage(const uint8_t *pbBase, uint32_t cbImage,
                                                 uint32_t dwInFlags, int32_t *pfWasVerified)
{
    (void)dwInFlags; /* sn -vf always forces verification */
    if (pfWasVerified == NULL || pbBase == NULL)
        return E_POINTER;
    *pfWasVerified = 0;

    const char *dir = getenv("TMPDIR");
    char path[4096];
    int n = snprintf(path, sizeof path, "%s/snverify-XXXXXX.dll", dir && *dir ? dir : "/tmp");
    if (n < 0 || n >= (int)sizeof path)
        return E_FAIL;
    int fd = mkstemps(path, 4);
    if (fd < 0)
        return E_FAIL;

    uint32_t written = 0;
    while (written < cbImage)
    {
        ssize_t w = write(fd, pbBase + written, cbImage - written);
        if (w <= 0)
        {
            close(fd);
            unlink(path);
            return E_FAIL;
        }
        written += (uint32_t)w;
    }
    close(fd);

    /* posix_spawnp rather than fork: the caller is a multithreaded .NET process. */
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    for (int stdfd = 0; stdfd <= 2; stdfd++)
        posix_spawn_file_actions_addopen(&actions, stdfd, "/dev/null", O_RDWR, 0);
    char *argv[] = {"sn", "-q", "-vf", path, NULL};
    extern char **environ;
    pid_t pid = -1;
    int spawned = posix_spawnp(&pid, "sn", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);

    int status = 0;
    int32_t hr = 0;
    if (spawned != 0 || waitpid(pid, &status, 0) < 0 || !WIFEXITED(status) || WEXITSTATUS(status) == 127)
        hr = E_FAIL; /* sn could not be run: the check did not happen */
    else
        *pfWasVerified = WEXITSTATUS(status) == 0;

    unlink(path);
    return hr;
}
