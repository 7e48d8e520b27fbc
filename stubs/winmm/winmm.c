/*
 * Stand-in for the Windows winmm.dll on Linux (loaded as libwinmm.dll.so): the MCI string
 * interface for one device, waveOutSetVolume and PlaySoundW. It reads RIFF/WAVE files only and
 * has no speakers: each command it carries out (status queries aside) and each sound it plays is
 * printed on stderr. Position comes from the clock while a track plays.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint16_t WCHAR;

/* MCI error codes, as in the Windows SDK */
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296

enum { STOPPED, PLAYING, PAUSED };

static struct
{
    int open;
    char alias[64];
    long length_ms;
    int mode;
    long position_ms;  /* while not playing */
    double started;    /* clock seconds at which position 0 would have played */
} dev;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* UTF-16 to UTF-8 */
static void narrow(const WCHAR *in, char *out, size_t cap)
{
    size_t n = 0;
    for (; in && *in && n + 4 < cap; in++)
    {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static void widen(const char *in, WCHAR *out, int cap)
{
    int n = 0;
    if (!out || cap <= 0) return;
    for (; *in && n < cap - 1; in++) out[n++] = (unsigned char)*in;
    out[n] = 0;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t le16(const unsigned char *p) { return p[0] | p[1] << 8; }

/*
 * Reads a RIFF/WAVE header: 0 and the format tag, bits, channels, byte rate and data size, or an
 * MCI error code.
 */
static int read_wav(const char *path, int *format, int *bits, int *channels, uint32_t *byte_rate, uint32_t *data_len)
{
    unsigned char h[12], c[8], fmt[16];
    int have_fmt = 0, rc = MCIERR_INVALID_FILE;
    FILE *f = fopen(path, "rb");
    if (!f) return MCIERR_FILE_NOT_FOUND;
    if (fread(h, 1, 12, f) == 12 && !memcmp(h, "RIFF", 4) && !memcmp(h + 8, "WAVE", 4))
    {
        while (fread(c, 1, 8, f) == 8)
        {
            uint32_t size = le32(c + 4);
            if (!memcmp(c, "fmt ", 4) && size >= 16 && fread(fmt, 1, 16, f) == 16)
            {
                *format = le16(fmt);
                *channels = le16(fmt + 2);
                *byte_rate = le32(fmt + 8);
                *bits = le16(fmt + 14);
                have_fmt = 1;
                size -= 16;
            }
            else if (!memcmp(c, "data", 4))
            {
                if (have_fmt && *byte_rate > 0)
                {
                    *data_len = size;
                    rc = 0;
                }
                break;
            }
            if (fseek(f, size + (size & 1), SEEK_CUR) != 0) break;
        }
    }
    fclose(f);
    return rc;
}

static long position(void)
{
    if (dev.mode == PLAYING)
    {
        long p = (long)((now() - dev.started) * 1000.0);
        if (p < dev.length_ms) return p;
        dev.mode = STOPPED;   /* played to the end */
        dev.position_ms = dev.length_ms;
    }
    return dev.position_ms;
}

/* open "PATH" [type TYPE] alias ALIAS */
static int mci_open(const char *args)
{
    char path[4096], type[32] = "auto", alias[64];
    const char *q, *rest;
    int format = 0, bits = 0, channels = 0, rc;
    uint32_t byte_rate = 0, data_len = 0;
    size_t n;

    if (*args != '"' || !(q = strchr(args + 1, '"'))) return MCIERR_UNRECOGNIZED_COMMAND;
    n = (size_t)(q - args - 1);
    if (n >= sizeof path) return MCIERR_FILE_NOT_FOUND;
    memcpy(path, args + 1, n);
    path[n] = 0;
    rest = q + 1;
    if (sscanf(rest, " type %31s alias %63s", type, alias) != 2 && sscanf(rest, " alias %63s", alias) != 1)
        return MCIERR_UNRECOGNIZED_COMMAND;
    if (dev.open) return MCIERR_DUPLICATE_ALIAS;

    rc = read_wav(path, &format, &bits, &channels, &byte_rate, &data_len);
    if (rc) return rc;
    /* the waveaudio driver takes 8 or 16-bit PCM in one or two channels only */
    if (!strcasecmp(type, "waveaudio") && !(format == 1 && (bits == 8 || bits == 16) && (channels == 1 || channels == 2)))
        return MCIERR_INVALID_FILE;

    memset(&dev, 0, sizeof dev);
    dev.open = 1;
    strcpy(dev.alias, alias);
    dev.length_ms = (long)((double)data_len * 1000.0 / byte_rate);
    dev.mode = STOPPED;
    return 0;
}

static int reply(WCHAR *ret, int len, const char *text)
{
    widen(text, ret, len);
    return 0;
}

static int mci_command(const char *cmd, WCHAR *ret, int len)
{
    char verb[32], alias[64], extra[128] = "";
    char num[32];
    int level;

    if (sscanf(cmd, "%31s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    if (!strcasecmp(verb, "open"))
        return mci_open(cmd + 5 + strspn(cmd + 5, " "));
    if (sscanf(cmd, "%*s %63s %127[^\n]", alias, extra) < 1) return MCIERR_UNRECOGNIZED_COMMAND;
    if (!dev.open || strcasecmp(alias, dev.alias)) return MCIERR_INVALID_DEVICE_NAME;

    if (!strcasecmp(verb, "close"))
    {
        dev.open = 0;
        return 0;
    }
    if (!strcasecmp(verb, "set") && !strcasecmp(extra, "time format milliseconds"))
        return 0;
    if (!strcasecmp(verb, "status"))
    {
        if (!strcasecmp(extra, "length")) snprintf(num, sizeof num, "%ld", dev.length_ms);
        else if (!strcasecmp(extra, "position")) snprintf(num, sizeof num, "%ld", position());
        else if (!strcasecmp(extra, "mode"))
        {
            position();
            return reply(ret, len, dev.mode == PLAYING ? "playing" : dev.mode == PAUSED ? "paused" : "stopped");
        }
        else return MCIERR_UNRECOGNIZED_COMMAND;
        return reply(ret, len, num);
    }
    if (!strcasecmp(verb, "play"))
    {
        long from = position();
        if (from >= dev.length_ms) from = 0;
        dev.started = now() - from / 1000.0;
        dev.mode = PLAYING;
        return 0;
    }
    if (!strcasecmp(verb, "pause") || !strcasecmp(verb, "stop"))
    {
        dev.position_ms = position();
        dev.mode = strcasecmp(verb, "pause") ? STOPPED : PAUSED;
        return 0;
    }
    if (!strcasecmp(verb, "resume"))
    {
        if (dev.mode != PAUSED) return 0;
        dev.started = now() - dev.position_ms / 1000.0;
        dev.mode = PLAYING;
        return 0;
    }
    if (!strcasecmp(verb, "seek") && !strcasecmp(extra, "to start"))
    {
        dev.mode = STOPPED;
        dev.position_ms = 0;
        return 0;
    }
    if (!strcasecmp(verb, "setaudio") && sscanf(extra, "volume to %d", &level) == 1 && level >= 0 && level <= 1000)
        return 0;
    return MCIERR_UNRECOGNIZED_COMMAND;
}

int mciSendStringW(const WCHAR *command, WCHAR *ret, int retLen, void *hwnd)
{
    char cmd[4600];
    int rc;
    (void)hwnd;
    if (ret && retLen > 0) ret[0] = 0;
    narrow(command, cmd, sizeof cmd);
    rc = mci_command(cmd, ret, retLen);
    if (strncasecmp(cmd, "status", 6) != 0)
        fprintf(stderr, "[winmm] %s -> %d\n", cmd, rc);
    return rc;
}

int mciGetErrorStringW(int error, WCHAR *buf, int len)
{
    const char *text;
    switch (error)
    {
    case MCIERR_UNRECOGNIZED_COMMAND: text = "The driver cannot recognize the specified command."; break;
    case MCIERR_INVALID_DEVICE_NAME: text = "The specified device is not open or is not recognized by MCI."; break;
    case MCIERR_FILE_NOT_FOUND: text = "The specified file cannot be found."; break;
    case MCIERR_DUPLICATE_ALIAS: text = "The specified alias is already being used in this application."; break;
    case MCIERR_INVALID_FILE: text = "The file cannot be played on the specified MCI device."; break;
    default: widen("", buf, len); return 0;
    }
    widen(text, buf, len);
    return 1;
}

int waveOutSetVolume(void *hwo, uint32_t volume)
{
    (void)hwo;
    (void)volume;
    return 0;
}

/* Plays a WAV file by name; the speaker here is a line on stderr. */
int PlaySoundW(const WCHAR *sound, void *hmod, uint32_t flags)
{
    char path[4096];
    const char *name;
    int format, bits, channels;
    uint32_t byte_rate, data_len;
    (void)hmod;
    (void)flags;
    narrow(sound, path, sizeof path);
    if (read_wav(path, &format, &bits, &channels, &byte_rate, &data_len) != 0) return 0;
    name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    fprintf(stderr, "[winmm] sound %s (%.3f s)\n", name, (double)data_len / byte_rate);
    return 1;
}
