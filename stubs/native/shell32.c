/* Stand-in for shell32.dll: SHGetSpecialFolderPath, the only call the programs make. The
   all-users Start menu's Programs folder (CSIDL_COMMON_PROGRAMS) of the stand-in machine is
   the folder that the environment variable CSIDL_COMMON_PROGRAMS names. */
#include <stdlib.h>
#include <string.h>

#define CSIDL_COMMON_PROGRAMS 0x17
#define MAX_PATH_CHARS 255

int SHGetSpecialFolderPath(void *hwndOwner, char *lpszPath, int nFolder, int fCreate)
{
    const char *path = nFolder == CSIDL_COMMON_PROGRAMS ? getenv("CSIDL_COMMON_PROGRAMS") : NULL;
    if (path == NULL || strlen(path) >= MAX_PATH_CHARS)
        return 0;
    strcpy(lpszPath, path);
    return 1;
}
