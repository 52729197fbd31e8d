/* Maps a Windows path onto this machine for the stand-ins: a drive letter stands for
   the root and backslashes for slashes, so "C:\tmp\job\info.ini" is /tmp/job/info.ini. */
#include <ctype.h>
#include <stddef.h>

static void win_path(const char *in, char *out, size_t size)
{
    size_t i = 0;

    if (isalpha((unsigned char)in[0]) && in[1] == ':')
        in += 2;
    for (; *in && i + 1 < size; in++)
        out[i++] = *in == '\\' ? '/' : *in;
    out[i] = 0;
}
