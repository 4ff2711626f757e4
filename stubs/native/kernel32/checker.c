/*
 * Stand-in for the kernel32 call that the checker window (MtChecker) makes:
 * - FreeConsole: detaches the process from its console. On Linux the standard streams are
 *   pointed at /dev/null, so that nothing more is written to the terminal it was started from.
 */
#include <fcntl.h>
#include <unistd.h>

int FreeConsole(void)
{
    int fd = open("/dev/null", O_RDWR);
    if (fd < 0) {
        return 0;
    }
    dup2(fd, 0);
    dup2(fd, 1);
    dup2(fd, 2);
    if (fd > 2) {
        close(fd);
    }
    return 1;
}
