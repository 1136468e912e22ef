/*
 * Plain stand-in for server.dll, LANDARA's native core, which finds cameras on the network,
 * answers their requests and uploads firmware to them. It is not rebuilt here: this one finds no
 * camera and answers nothing, doing the least that lets MainWindow.Server's callers go on.
 *
 * Build it into server.dll for Windows, beside LANDARA.exe, with MinGW:
 *   x86_64-w64-mingw32-gcc -shared -o server.dll stubs/server.c
 */
#include <stdlib.h>

/* Answers a request from the page with a new empty string, which FreeString frees. */
char *Handle(const char *data)
{
	return calloc(1, 1);
}

void FreeString(char *text)
{
	free(text);
}

void Log(const char *data)
{
}

/* Would start discovery and report each camera found through the callback. */
void InitModules(void (*deviceFound)(const char *))
{
}

/* Would upload the file named in "path|request" to the camera. */
void StartUpload(const char *fileNameAndRequest)
{
}
