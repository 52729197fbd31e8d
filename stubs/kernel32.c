/* Replacement of the kernel32 functions that Form1 imports, for Mono on Linux.
   GetPrivateProfileString/Int read a Windows .INI file; OpenEvent, SetEvent and CloseHandle
   work on named events kept as POSIX named semaphores, which another process can make. */
#include <fcntl.h>
#include <semaphore.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "winpath.h"

static char *trim(char *s)
{
    char *end;

    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* Copies the value of key in section to out, cut to size; returns 1 when it was found. */
static int ini_find(const char *section, const char *key, const char *file, char *out, size_t size)
{
    char path[4096], line[4096], *s, *mark;
    int in_section = 0, found = 0;
    FILE *f;

    win_path(file, path, sizeof path);
    if (!(f = fopen(path, "r")))
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        s = trim(line);
        if (*s == ';')
            continue;
        if (*s == '[' && (mark = strchr(s, ']'))) {
            *mark = 0;
            in_section = !strcasecmp(trim(s + 1), section);
        } else if (in_section && (mark = strchr(s, '='))) {
            *mark = 0;
            if ((found = !strcasecmp(trim(s), key)))
                snprintf(out, size, "%s", trim(mark + 1));
        }
    }
    fclose(f);
    return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *out, int size, const char *file)
{
    if (size <= 0)
        return 0;
    if (!ini_find(section, key, file, out, size))
        snprintf(out, size, "%s", def ? def : "");
    return strlen(out);
}

int GetPrivateProfileInt(const char *section, const char *key, int def, const char *file)
{
    char value[64];

    if (!ini_find(section, key, file, value, sizeof value) || !isdigit((unsigned char)value[0]))
        return def;
    return atoi(value);
}

void *OpenEvent(unsigned int access, int inherit, const char *name)
{
    char sem_name[256];
    sem_t *sem;

    snprintf(sem_name, sizeof sem_name, "/%s", name);
    sem = sem_open(sem_name, 0);
    return sem == SEM_FAILED ? NULL : sem;
}

int SetEvent(void *event)
{
    return sem_post(event) == 0;
}

int CloseHandle(void *event)
{
    return sem_close(event) == 0;
}
