/*
 * Working stand-in for the music application's native interface library (cdecl exports, UTF-16
 * strings). It collects the session's settings and markers, starts the music application's
 * stand-in (musicapp, installed beside this library) and reports the file that it exported.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

static char s_mode[8], s_source[4096], s_dir[4096], s_export[4200], s_length[32];
static char **s_markers;
static int64_t s_markerCount;
static pid_t s_app;

/* UTF-16 to UTF-8, within size bytes. */
static void to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static void reset(const char *mode)
{
    for (int64_t i = 0; i < s_markerCount; i++)
        free(s_markers[i]);
    s_markerCount = 0;
    strcpy(s_mode, mode);
    s_export[0] = 0;
}

void VegasInterface_Init(const uint16_t *projectPath, double length, double frameRate)
{
    char path[4096];
    reset("new");
    to_utf8(projectPath, path, sizeof path);
    if (path[0])
        strcpy(s_dir, dirname(path));
    else
        snprintf(s_dir, sizeof s_dir, "%s", getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp");
    snprintf(s_length, sizeof s_length, "%f", length);
}

void VegasInterface_InitRoundtrip(const uint16_t *musicPath, double frameRate)
{
    char path[4096];
    reset("copy");
    to_utf8(musicPath, s_source, sizeof s_source);
    strcpy(path, s_source);
    strcpy(s_dir, dirname(path));
}

/* Collects a marker's offset in seconds; the name is not needed by the application. */
int64_t VegasInterface_AddMarker(double position, const uint16_t *name)
{
    s_markers = realloc(s_markers, (s_markerCount + 1) * sizeof *s_markers);
    s_markers[s_markerCount] = malloc(32);
    snprintf(s_markers[s_markerCount], 32, "%f", position);
    return ++s_markerCount;
}

/* Opens the session: picks a new name under which the application will export. */
void VegasInterface_Connect(void)
{
    int n = 0;
    do
        snprintf(s_export, sizeof s_export, "%s/TorbeRio Music %d.wav", s_dir, ++n);
    while (access(s_export, F_OK) == 0);
}

int VegasInterface_LaunchSFPApp(void)
{
    Dl_info info;
    char self[4096], app[4200];
    dladdr((void *)VegasInterface_LaunchSFPApp, &info);
    snprintf(self, sizeof self, "%s", info.dli_fname);
    snprintf(app, sizeof app, "%s/musicapp", dirname(self));

    char *argv[s_markerCount + 5];
    int argc = 0;
    argv[argc++] = app;
    argv[argc++] = s_mode;
    argv[argc++] = s_export;
    argv[argc++] = strcmp(s_mode, "new") == 0 ? s_length : s_source;
    for (int64_t i = 0; i < s_markerCount; i++)
        argv[argc++] = s_markers[i];
    argv[argc] = NULL;
    return posix_spawn(&s_app, app, NULL, NULL, argv, environ) == 0;
}

/* The exported file's path, or "Default" when the application exported none. */
void VegasInterface_GetPath(uint16_t *buffer, int64_t bufferLength)
{
    const unsigned char *path = (const unsigned char *)(access(s_export, F_OK) == 0 ? s_export : "Default");
    int64_t n = 0;
    while (*path && n + 2 < bufferLength)
    {
        uint32_t c = *path++;
        if (c >= 0xF0) { c = (c & 0x07) << 18 | (path[0] & 0x3F) << 12 | (path[1] & 0x3F) << 6 | (path[2] & 0x3F); path += 3; }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12 | (path[0] & 0x3F) << 6 | (path[1] & 0x3F); path += 2; }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6 | (path[0] & 0x3F); path += 1; }
        if (c >= 0x10000) { buffer[n++] = 0xD800 + ((c - 0x10000) >> 10); c = 0xDC00 + (c & 0x3FF); }
        buffer[n++] = c;
    }
    buffer[n] = 0;
}

void VegasInterface_Disconnect(void)
{
    if (s_app > 0)
    {
        kill(s_app, SIGTERM);
        waitpid(s_app, NULL, 0);
    }
    s_app = 0;
}
