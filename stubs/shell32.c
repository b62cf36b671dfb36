/* Stand-in for Windows' shell32.dll, built into libshell32.so: ExtractIconEx and SHGetFileInfo
   hand back blank icons of the asked size (16 px small, 32 px large). Each handle is a libgdiplus
   bitmap, which Mono's Icon.FromHandle takes. */
#include <stddef.h>
#include <string.h>

#define PIXEL_FORMAT_32BPP_ARGB 0x26200A
#define SHGFI_SMALLICON 0x001
#define SHGFI_ICON 0x100

#define GDIPLUS_NOT_INITIALIZED 18

struct gdiplus_startup_input {
    unsigned int version;
    void *debug_callback;
    int suppress_background_thread, suppress_external_codecs;
};

int GdiplusStartup(unsigned long *token, const struct gdiplus_startup_input *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);

static void *blank_icon(int size)
{
    void *bitmap = NULL;

    /* libgdiplus refuses work before its start-up, which Mono runs only once System.Drawing is
       first used. */
    if (GdipCreateBitmapFromScan0(size, size, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &bitmap) == GDIPLUS_NOT_INITIALIZED) {
        struct gdiplus_startup_input input = { 1, NULL, 0, 0 };
        unsigned long token;

        GdiplusStartup(&token, &input, NULL);
        GdipCreateBitmapFromScan0(size, size, 0, PIXEL_FORMAT_32BPP_ARGB, NULL, &bitmap);
    }
    return bitmap;
}

unsigned int ExtractIconEx(const char *file, int index, void **large, void **small, unsigned int count)
{
    unsigned int i;

    (void)file;
    (void)index;
    for (i = 0; i < count; i++) {
        if (large != NULL)
            large[i] = blank_icon(32);
        if (small != NULL)
            small[i] = blank_icon(16);
    }
    return count;
}

/* The start of Windows' SHFILEINFO; the rest of the caller's structure is zeroed. */
struct shfileinfo_head {
    void *icon;
};

void *SHGetFileInfo(const char *path, unsigned int attributes, struct shfileinfo_head *info, unsigned int size, unsigned int flags)
{
    (void)path;
    (void)attributes;
    if (info == NULL)
        return NULL;
    memset(info, 0, size);
    if (flags & SHGFI_ICON)
        info->icon = blank_icon((flags & SHGFI_SMALLICON) ? 16 : 32);
    return (void *)1;
}
