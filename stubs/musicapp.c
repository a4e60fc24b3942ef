/*
 * Plain stand-in for the external music application, started by the interface library's launch:
 *   musicapp new  <export.wav> <seconds> [marker offset ...]
 *   musicapp copy <export.wav> <source file>
 * After a short pause it exports a 16-bit PCM WAV (new music: silence of the given length with a
 * short tick at each marker offset; copy: the source file under the export name), then broadcasts
 * the registered "SFP: Close Vegas dialog" message to every top-level window, as Mono's X11 driver
 * reads a posted message, until it is stopped.
 */
#include <X11/Xlib.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

unsigned RegisterWindowMessage(const char *name);

enum { kRate = 22050 };

static void put32(FILE *f, uint32_t v) { fwrite(&v, 4, 1, f); }
static void put16(FILE *f, uint16_t v) { fwrite(&v, 2, 1, f); }

static void write_music(FILE *f, double seconds, int markerCount, char **markers)
{
    uint32_t frames = seconds > 0 ? (uint32_t)(seconds * kRate + 0.5) : 0;
    int16_t *samples = calloc(frames + 1, sizeof *samples);
    for (int m = 0; m < markerCount; m++)
    {
        double at = atof(markers[m]) * kRate;
        for (int i = 0; i < kRate / 100; i++)   /* 10 ms of 1 kHz */
            if (at >= 0 && at + i < frames)
                samples[(uint32_t)at + i] = (int16_t)(12000 * sin(2 * M_PI * 1000 * (i + 0.25) / kRate));
    }
    fwrite("RIFF", 4, 1, f); put32(f, 36 + frames * 2); fwrite("WAVE", 4, 1, f);
    fwrite("fmt ", 4, 1, f); put32(f, 16); put16(f, 1); put16(f, 1);
    put32(f, kRate); put32(f, kRate * 2); put16(f, 2); put16(f, 16);
    fwrite("data", 4, 1, f); put32(f, frames * 2);
    fwrite(samples, 2, frames, f);
    free(samples);
}

static int copy_file(FILE *f, const char *source)
{
    char buffer[65536];
    size_t n;
    FILE *in = fopen(source, "rb");
    if (!in)
        return 0;
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, f);
    fclose(in);
    return 1;
}

int main(int argc, char **argv)
{
    if (argc < 4)
        return 2;
    usleep(500000);

    /* Written under a temporary name first, so the export appears whole or not at all. */
    char temp[4200];
    snprintf(temp, sizeof temp, "%s.part", argv[2]);
    FILE *f = fopen(temp, "wb");
    int ok = f != NULL;
    if (ok && strcmp(argv[1], "new") == 0)
        write_music(f, atof(argv[3]), argc - 4, argv + 4);
    else if (ok)
        ok = copy_file(f, argv[3]);
    if (f)
        fclose(f);
    if (ok)
        rename(temp, argv[2]);
    else
        unlink(temp);

    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 1;
    Atom type = XInternAtom(display, "_SWF_PostMessageAtom", False);
    long message = RegisterWindowMessage("SFP: Close Vegas dialog");
    for (;;)
    {
        Window root, parent, *tops, *children;
        unsigned topCount, childCount;
        XQueryTree(display, DefaultRootWindow(display), &root, &parent, &tops, &topCount);
        for (unsigned t = 0; t < topCount; t++)
        {
            if (!XQueryTree(display, tops[t], &root, &parent, &children, &childCount))
                continue;
            for (unsigned c = 0; c < childCount; c++)
            {
                XEvent event;
                memset(&event, 0, sizeof event);
                event.xclient.type = ClientMessage;
                event.xclient.window = children[c];
                event.xclient.message_type = type;
                event.xclient.format = 32;
                event.xclient.data.l[0] = children[c];
                event.xclient.data.l[1] = message;
                XSendEvent(display, children[c], False, NoEventMask, &event);
            }
            if (children)
                XFree(children);
        }
        if (tops)
            XFree(tops);
        XFlush(display);
        usleep(100000);
    }
}
