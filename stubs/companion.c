/* Stand-in for the companion programs that the background server starts and kills
 * (BRIVERIAWirelessMediaPlayer.exe, BRIVERIAInterServer.exe, BRIVERIAStreamPlayer.exe).
 * A native program, so that Mono reports its file name as the process name.
 * It stays alive until it is killed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
