/* Stand-in for Windows' user32.dll, for running the background server under Mono on Linux.
 * Only the three calls that Form1 makes: RegisterWindowMessage, FindWindow, PostMessage.
 * Built by stubs/build.sh into libuser32.so, found through LD_LIBRARY_PATH. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define FIRST_ID 0xC000u
#define ID_COUNT 0x4000u

static const char *names[ID_COUNT];

/* The same string gives the same id in every process: a hash of it, in 0xC000-0xFFFF. */
unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int hash = 5381;
    for (const char *c = name; *c; c++)
        hash = hash * 33 + (unsigned char)*c;
    hash %= ID_COUNT;
    if (!names[hash])
        names[hash] = strdup(name);
    return FIRST_ID + hash;
}

/* No companion window exists here. */
void *FindWindow(const char *className, const char *windowName)
{
    (void)className;
    (void)windowName;
    return 0;
}

/* Prints the post on stderr, so that a run shows it. */
int64_t PostMessage(void *window, unsigned int message, unsigned int wParam, void *lParam)
{
    const char *name = message >= FIRST_ID ? names[message - FIRST_ID] : 0;
    (void)lParam;
    fprintf(stderr, "PostMessage %s (0x%X) to window %p, wParam %u\n",
            name ? name : "?", message, window, wParam);
    fflush(stderr);
    return 1;
}
