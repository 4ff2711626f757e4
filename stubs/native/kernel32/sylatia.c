/*
 * Stand-in for the kernel32 calls that sylatia makes:
 * - SetConsoleCtrlHandler: Ctrl-C (SIGINT), a closed terminal (SIGHUP) and shutdown (SIGTERM)
 *   call the handler on a thread of its own with CTRL_C_EVENT, CTRL_CLOSE_EVENT and
 *   CTRL_SHUTDOWN_EVENT, as Windows does; one handler is kept.
 * - GetFileInformationByHandle: the handle that Mono gives is the file descriptor; the file's
 *   device, inode, size, link count and times fill the Windows record, so that the file index
 *   identifies a file whatever path reaches it.
 */
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine ctrlHandler;
static int ctrlPipe[2] = { -1, -1 };

static void onSignal(int sig)
{
    char type = sig == SIGINT ? 0 : sig == SIGHUP ? 2 : 6;
    if (write(ctrlPipe[1], &type, 1) < 0) { /* nothing to do in a signal handler */ }
}

static void *ctrlThread(void *arg)
{
    char type;
    while (read(ctrlPipe[0], &type, 1) == 1) {
        if (ctrlHandler != NULL) ctrlHandler(type);
    }
    return NULL;
}

int SetConsoleCtrlHandler(HandlerRoutine handler, int add)
{
    pthread_t thread;
    struct sigaction sa;

    if (ctrlPipe[0] < 0) {
        if (pipe(ctrlPipe) != 0 || pthread_create(&thread, NULL, ctrlThread, NULL) != 0) return 0;
        pthread_detach(thread);
        memset(&sa, 0, sizeof sa);
        sa.sa_handler = onSignal;
        sigaction(SIGINT, &sa, NULL);
        sigaction(SIGHUP, &sa, NULL);
        sigaction(SIGTERM, &sa, NULL);
    }
    ctrlHandler = add ? handler : NULL;
    return 1;
}

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t FileAttributes;
    FILETIME CreationTime, LastAccessTime, LastWriteTime;
    uint32_t VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
} BY_HANDLE_FILE_INFORMATION;

/* Seconds since 1970 to 100 ns units since 1601. */
static FILETIME fileTime(time_t t)
{
    uint64_t v = ((uint64_t)t + 11644473600ULL) * 10000000ULL;
    FILETIME f = { (uint32_t)v, (uint32_t)(v >> 32) };
    return f;
}

int GetFileInformationByHandle(intptr_t hFile, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (fstat((int)hFile, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->FileAttributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    info->CreationTime = fileTime(st.st_ctime);
    info->LastAccessTime = fileTime(st.st_atime);
    info->LastWriteTime = fileTime(st.st_mtime);
    info->VolumeSerialNumber = (uint32_t)st.st_dev;
    info->FileSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    info->FileSizeLow = (uint32_t)st.st_size;
    info->NumberOfLinks = (uint32_t)st.st_nlink;
    info->FileIndexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->FileIndexLow = (uint32_t)st.st_ino;
    return 1;
}
