/* Stand-in for the Windows DLL entry points the program imports (kernel32, shell32, msi, user32),
 * which do not exist on Linux. Plain answers: the DLL directory calls succeed, the known-folder
 * call fails (the program falls back to the profile's Downloads), the MSI query answers "unknown
 * product", client-area animations are on, and no icon or cursor handle can be made (the window
 * keeps the system pointer). Built by stubs/build into one library: LD_PRELOAD serves kernel32,
 * which Mono maps to __Internal; the other DLL names resolve as lib<name>.so links to it. */
#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;

BOOL SetDefaultDllDirectories(uint32_t directories) { return 1; }

BOOL SetDllDirectoryW(const uint16_t *path) { return 1; }

int32_t SHGetKnownFolderPath(const void *id, uint32_t flags, void *token, void **path)
{
    *path = NULL;
    return (int32_t)0x80070002; /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
}

uint32_t MsiGetProductInfoW(const uint16_t *product, const uint16_t *attribute, uint16_t *value, uint32_t *length)
{
    return 1605; /* ERROR_UNKNOWN_PRODUCT */
}

BOOL SystemParametersInfo(uint32_t action, uint32_t parameter, void *value, uint32_t update)
{
    if (action == 0x1042 && value != NULL) { /* SPI_GETCLIENTAREAANIMATION */
        *(BOOL *)value = 1;
        return 1;
    }
    return 0;
}

BOOL GetIconInfo(void *icon, void *info) { return 0; }

void *CreateIconIndirect(void *info) { return NULL; }

BOOL DestroyIcon(void *icon) { return 1; }
