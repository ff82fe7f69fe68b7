/*
 * Stand-in, not a real emulator: the session state that the stand-in 3270 emulator (emulator.c)
 * and its stand-in HLLAPI library (whllapi.c) share. A session is a file named by its short name
 * in $HLLAPI_DIR (default /tmp/hllapi), locked while it is read or changed.
 */
#ifndef HLLAPI_H
#define HLLAPI_H

#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/file.h>
#include <unistd.h>

#define ROWS 24
#define COLS 80
#define PS (ROWS * COLS)
#define UNPROTECTED 0xC0
#define PROTECTED 0xE0

struct session {
    int pid;                    /* emulator process */
    char name[8];               /* long name, blank padded */
    int cursor;                 /* PS position, 0-based */
    int busy;                   /* an AID key waits for the host */
    int locked;                 /* keyboard locked until @R */
    unsigned updates;           /* host updates so far */
    unsigned char ps[PS];       /* characters; a blank at an attribute position */
    unsigned char attr[PS];     /* the field attribute byte at an attribute position, else 0 */
    char title[64];             /* window */
    int state, x, y, cx, cy, z;
};

static const char *session_dir(void)
{
    const char *dir = getenv("HLLAPI_DIR");
    return dir && *dir ? dir : "/tmp/hllapi";
}

static void session_path(char *path, size_t size, int id)
{
    snprintf(path, size, "%s/%c", session_dir(), id);
}

/* Opens and locks session id; -1 when there is no such session or its emulator is gone. */
static int session_open(int id, struct session *s)
{
    char path[512];
    session_path(path, sizeof path, id);
    int fd = open(path, O_RDWR);
    if (fd < 0)
        return -1;
    flock(fd, LOCK_EX);
    if (pread(fd, s, sizeof *s, 0) != (ssize_t)sizeof *s || (kill(s->pid, 0) && errno == ESRCH)) {
        close(fd);
        return -1;
    }
    return fd;
}

/* Writes s back, when given, and unlocks. */
static void session_close(int fd, const struct session *s)
{
    if (s && pwrite(fd, s, sizeof *s, 0) != (ssize_t)sizeof *s)
        perror("session");
    close(fd);
}

#endif
