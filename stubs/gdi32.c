/* Stand-in for gdi32.dll's DeleteObject, loaded by Mono as libgdi32.so in its place (Mono maps
 * gdi32.dll to libgdiplus, so Audio.dll.config maps it here). Only DeleteObject, as
 * MouseCapture.getPointer calls it on the bitmaps of stubs/user32.c, which are libgdiplus images. */
int GdipDisposeImage(void *image);

int DeleteObject(void *object)
{
	return object && GdipDisposeImage(object) == 0;
}
