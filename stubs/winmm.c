/* Stand-in for Windows' winmm.dll on Linux, where these machines have no sound device: it tells
 * whether a sound is a RIFF/WAVE image and plays nothing. Built as libwinmm.so by the Makefile
 * beside it. */
#include <stdio.h>
#include <string.h>

static int is_wave(const unsigned char *head)
{
    return memcmp(head, "RIFF", 4) == 0 && memcmp(head + 8, "WAVE", 4) == 0;
}

/* Called with SND_FILENAME: name is the path of the sound file. */
int PlaySound(const char *name, void *module, unsigned int flags)
{
    unsigned char head[12];
    int ok;
    FILE *fp;
    if (name == NULL || (fp = fopen(name, "rb")) == NULL) return 0;
    ok = fread(head, 1, sizeof head, fp) == sizeof head && is_wave(head);
    fclose(fp);
    return ok;
}

/* Called with SND_MEMORY: sound is the sound file's image in memory. */
int sndPlaySound(const unsigned char *sound, unsigned int flags)
{
    return sound != NULL && is_wave(sound);
}
