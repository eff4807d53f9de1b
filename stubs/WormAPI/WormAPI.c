/*
 * Stand-in for the TSE device and its native library WormAPI (a device is not rebuilt).
 * A TSE is a mount point (a folder) whose root holds TSE_INFO.DAT; its WORM store is the
 * file TSE_STORE.DAT beside it, in blocks of 512 bytes. Commands come back as sent.
 * On a real machine the maker's library takes the place of this one.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define BLOCK 512

typedef struct { char path[4096]; } Context;
typedef struct { Context *context; unsigned char *data; int length; } Info;

static FILE *open_file(Context *context, const char *name, const char *mode)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/%s", context->path, name);
    return fopen(path, mode);
}

int worm_init(Context **context, const char *mountPoint)
{
    Context *c = calloc(1, sizeof *c);
    snprintf(c->path, sizeof c->path, "%s", mountPoint);
    FILE *f = open_file(c, "TSE_INFO.DAT", "rb");
    *context = NULL;
    if (!f)
    {
        free(c);
        return 1;
    }
    fclose(f);
    *context = c;
    return 0;
}

int worm_cleanup(Context *context)
{
    free(context);
    return 0;
}

Info *worm_info_new(Context *context)
{
    Info *info = calloc(1, sizeof *info);
    info->context = context;
    return info;
}

void worm_info_free(Info *info)
{
    free(info->data);
    free(info);
}

int worm_info_read(Info *info)
{
    FILE *f = open_file(info->context, "TSE_INFO.DAT", "rb");
    if (!f)
        return 1;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    free(info->data);
    info->data = malloc(size + 1);
    info->length = (int)fread(info->data, 1, size, f);
    fclose(f);
    return 0;
}

void worm_info_raw(Info *info, const unsigned char **data, int *length)
{
    *data = info->data;
    *length = info->length;
}

int worm_info_tseSerialNumber(Info *info, const unsigned char **serialNumber, int *length)
{
    *serialNumber = info->data;
    *length = info->length < 32 ? info->length : 32;
    return 0;
}

int sendCommandWithLength(Context *context, const unsigned char *command, int commandLength,
                          unsigned char *response, int *responseLength)
{
    if (commandLength <= 0 || commandLength > *responseLength)
        return 2;
    memcpy(response, command, commandLength);
    *responseLength = commandLength;
    return 0;
}

int writeWormStore(Context *context, unsigned long long offset, const unsigned char *data,
                   unsigned long long numberOfBlocks)
{
    FILE *f = open_file(context, "TSE_STORE.DAT", "r+b");
    if (!f)
        f = open_file(context, "TSE_STORE.DAT", "w+b");
    if (!f)
        return 1;
    int failed = fseeko(f, offset * BLOCK, SEEK_SET) != 0
                 || fwrite(data, BLOCK, numberOfBlocks, f) != numberOfBlocks;
    return fclose(f) != 0 || failed;
}

int readWormStore(Context *context, unsigned char *data, unsigned long long offset,
                  unsigned long long numberOfBlocks)
{
    memset(data, 0, numberOfBlocks * BLOCK);
    FILE *f = open_file(context, "TSE_STORE.DAT", "rb");
    if (!f)
        return 0;
    if (fseeko(f, offset * BLOCK, SEEK_SET) == 0)
        fread(data, 1, numberOfBlocks * BLOCK, f);
    fclose(f);
    return 0;
}
