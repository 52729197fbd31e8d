/* Replacement of shell32's ShellExecute on Linux, for the verb "open": a program found on PATH,
   or named by its path, is started with the parameters and not waited for; any other file is
   handed to xdg-open. Returns more than 32 when something was started, else 2 (not found). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include "winpath.h"

static int is_program(const char *path)
{
    struct stat st;

    return stat(path, &st) == 0 && S_ISREG(st.st_mode) && access(path, X_OK) == 0;
}

static int on_path(const char *name)
{
    char dirs[8192], path[8192], *dir, *rest;

    strncpy(dirs, getenv("PATH") ? getenv("PATH") : "", sizeof dirs - 1);
    dirs[sizeof dirs - 1] = 0;
    for (dir = strtok_r(dirs, ":", &rest); dir; dir = strtok_r(NULL, ":", &rest)) {
        snprintf(path, sizeof path, "%s/%s", dir, name);
        if (is_program(path))
            return 1;
    }
    return 0;
}

void *ShellExecute(void *hwnd, const char *operation, const char *file, const char *params,
                   const char *directory, int show)
{
    char path[4096], *argv[3] = { path, NULL, NULL };
    pid_t pid;

    if (operation && strcmp(operation, "open"))
        return (void *)31;   /* SE_ERR_NOASSOC */
    win_path(file, path, sizeof path);
    if (strchr(path, '/') ? is_program(path) : on_path(path)) {
        if (params && *params)
            argv[1] = (char *)params;
    } else if (access(path, F_OK) == 0) {
        argv[0] = "xdg-open";
        argv[1] = path;
    } else
        return (void *)2;    /* ERROR_FILE_NOT_FOUND */

    /* The program is started by a grandchild, so that nothing waits for it. */
    if ((pid = fork()) == 0) {
        if (fork() == 0)
            execvp(argv[0], argv);
        _exit(0);
    }
    if (pid < 0)
        return (void *)8;    /* SE_ERR_OOM */
    waitpid(pid, NULL, 0);
    return (void *)42;
}
