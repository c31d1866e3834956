/* Stand-in for user32.dll (the pointer API), loaded by Mono as libuser32.so in its place.
 * Only GetCursorInfo, CopyIcon, GetIconInfo and DestroyIcon, as MouseCapture.getPointer calls them.
 * The pointer always shows; its icon is a libgdiplus bitmap, as Mono takes an HICON to be.
 * Its 32x32 picture is read from the raw BGRA file named by USER32_CURSOR, else a triangle. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int cbSize, flags; void *hCursor; int x, y; } CURSORINFO;
typedef struct { int fIcon, xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;

int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
int GdipCloneImage(void *image, void **clone);
int GdipDisposeImage(void *image);

#define SIDE 32
#define ARGB32 0x26200A

int GetCursorInfo(CURSORINFO *info)
{
	static unsigned char pixels[SIDE * SIDE * 4];
	static void *cursor; /* the shared cursor handle, valid until the next call */
	const char *name = getenv("USER32_CURSOR");
	FILE *file = name && *name ? fopen(name, "rb") : NULL;
	int x, y;
	if (!file || fread(pixels, 1, sizeof pixels, file) != sizeof pixels)
		for (y = 0; y < SIDE; y++)
			for (x = 0; x < SIDE; x++) {
				unsigned char *p = pixels + (y * SIDE + x) * 4;
				int edge = x == 0 || x == y || y == SIDE - 1;
				memset(p, x <= y && !edge ? 255 : 0, 3);
				p[3] = x <= y ? 255 : 0;
			}
	if (file)
		fclose(file);
	if (cursor)
		GdipDisposeImage(cursor);
	cursor = NULL;
	GdipCreateBitmapFromScan0(SIDE, SIDE, SIDE * 4, ARGB32, pixels, &cursor);
	info->flags = 1; /* CURSOR_SHOWING */
	info->hCursor = cursor;
	info->x = info->y = 0;
	return cursor != NULL;
}

void *CopyIcon(void *icon)
{
	void *copy = NULL;
	return icon && GdipCloneImage(icon, &copy) == 0 ? copy : NULL;
}

/* As in Windows, the bitmap handed out is the caller's to delete (DeleteObject, stubs/gdi32.c). */
int GetIconInfo(void *icon, ICONINFO *info)
{
	memset(info, 0, sizeof *info);
	return icon && GdipCloneImage(icon, &info->hbmColor) == 0;
}

int DestroyIcon(void *icon)
{
	return icon && GdipDisposeImage(icon) == 0;
}
