/*
 * Stand-in for shell32.dll's ShellExecuteExW, for Mono on Linux (built into libshell32.so,
 * which Mono loads for "shell32.dll"). There is no Windows shell here: it prints the verb
 * and the file, and fails with errno ENOENT when the file does not exist.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

typedef struct
{
    int cbSize;
    unsigned int fMask;
    void *hwnd;
    const uint16_t *lpVerb;
    const uint16_t *lpFile;
    /* the remaining members are not read */
} SHELLEXECUTEINFOW;

/* UTF-16 to UTF-8 (characters of the Basic Multilingual Plane) */
static void narrow(const uint16_t *source, char *target, size_t size)
{
    size_t n = 0;
    for (; source != NULL && *source != 0; source++)
    {
        unsigned int c = *source;
        size_t length = c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
        if (n + length >= size)
        {
            break;
        }
        if (length == 1)
        {
            target[n++] = (char)c;
        }
        else if (length == 2)
        {
            target[n++] = (char)(0xC0 | c >> 6);
            target[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            target[n++] = (char)(0xE0 | c >> 12);
            target[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            target[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    target[n] = 0;
}

int ShellExecuteExW(SHELLEXECUTEINFOW *info)
{
    char verb[64];
    char file[4096];
    narrow(info->lpVerb, verb, sizeof verb);
    narrow(info->lpFile, file, sizeof file);
    printf("ShellExecuteExW: %s %s\n", verb, file);
    fflush(stdout);

    if (access(file, F_OK) != 0)
    {
        errno = ENOENT;
        return 0;
    }
    return 1;
}
