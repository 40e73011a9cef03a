/* Stand-in for the Windows DLL entry points the program imports (kernel32, shell32, msi, user32),
 * which do not exist on Linux. Plain answers: the DLL directory calls succeed, the known-folder
 * call fails (the program falls back to the profile's Downloads), client-area animations are on,
 * and no icon or cursor handle can be made (the window keeps the system pointer). The MSI query
 * does Windows Installer's work for InstalledProductName: it reads ProductName from the product's
 * SOFTWARE\Classes\Installer\Products registration in Mono's LocalMachine store. Built by
 * stubs/build into one library: LD_PRELOAD serves kernel32, which Mono maps to __Internal; the
 * other DLL names resolve as lib<name>.so links to it. */
#include <stdint.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;

BOOL SetDefaultDllDirectories(uint32_t directories) { return 1; }

BOOL SetDllDirectoryW(const uint16_t *path) { return 1; }

int32_t SHGetKnownFolderPath(const void *id, uint32_t flags, void *token, void **path)
{
    *path = NULL;
    return (int32_t)0x80070002; /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
}

/* Windows Installer keys a product by its packed code: the first three groups of the braced code
 * reversed, and each later byte with its two digits swapped. Mono keeps key folders lower-case. */
static int PackProductCode(const uint16_t *code, char *packed)
{
    static const int groups[5][2] = { { 1, 8 }, { 10, 4 }, { 15, 4 }, { 20, 4 }, { 25, 12 } };
    int count = 0, length = 0;
    while (code != NULL && length < 39 && code[length] != 0) length++;
    if (length != 38 || code[0] != '{' || code[9] != '-' || code[14] != '-' || code[19] != '-' || code[24] != '-' ||
        code[37] != '}') return 0;
    for (int group = 0; group < 5; group++) {
        int start = groups[group][0], size = groups[group][1];
        for (int index = 0; index < size; index++) {
            uint16_t digit = code[group < 3 ? start + size - 1 - index : start + (index ^ 1)];
            if (!((digit >= '0' && digit <= '9') || (digit >= 'a' && digit <= 'f') || (digit >= 'A' && digit <= 'F'))) return 0;
            packed[count++] = (char)(digit | 0x20);
        }
    }
    packed[count] = 0;
    return 1;
}

/* The product's ProductName as UTF-16 with a terminating null, or NULL when it is not registered. */
static uint16_t *RegisteredProductName(const char *packed, uint32_t *size)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    char path[4096], *text, *start, *end;
    uint16_t *name;
    long bytes;
    FILE *file;
    snprintf(path, sizeof path, "%s/LocalMachine/software/classes/installer/products/%s/values.xml",
        store != NULL && *store ? store : "/etc/mono/registry", packed);
    if ((file = fopen(path, "rb")) == NULL) return NULL;
    fseek(file, 0, SEEK_END);
    bytes = ftell(file);
    rewind(file);
    text = calloc(bytes + 1, 1);
    if (fread(text, 1, bytes, file) != (size_t)bytes) bytes = 0;
    fclose(file);
    /* Mono writes each value as <value name="..."\ntype="...">text</value>. */
    start = bytes ? strstr(text, "<value name=\"ProductName\"") : NULL;
    end = start ? strchr(start, '>') : NULL;
    if (end == NULL || end - start < 13 || strncmp(end - 13, "type=\"string\"", 13) != 0) { free(text); return NULL; }
    start = end;
    end = strstr(start, "</value>");
    if (end == NULL) { free(text); return NULL; }
    /* XML-escaped UTF-8 into UTF-16. */
    static const char *entities[5][2] = { { "&lt;", "<" }, { "&gt;", ">" }, { "&amp;", "&" }, { "&quot;", "\"" }, { "&apos;", "'" } };
    name = calloc(end - start + 1, sizeof *name);
    *size = 0;
    for (const unsigned char *at = (const unsigned char *)start + 1; at < (const unsigned char *)end;) {
        uint32_t point = *at++;
        int more = point >= 0xF0 ? 3 : point >= 0xE0 ? 2 : point >= 0xC0 ? 1 : 0;
        if (point == '&') {
            for (int entity = 0; entity < 5; entity++) {
                size_t length = strlen(entities[entity][0]);
                if (strncmp((const char *)at - 1, entities[entity][0], length) == 0) { point = entities[entity][1][0]; at += length - 1; break; }
            }
        }
        if (more) point &= 0x3F >> more;
        while (more-- > 0 && at < (const unsigned char *)end) point = (point << 6) | (*at++ & 0x3F);
        if (point >= 0x10000) {
            name[(*size)++] = (uint16_t)(0xD800 | ((point - 0x10000) >> 10));
            point = 0xDC00 | (point & 0x3FF);
        }
        name[(*size)++] = (uint16_t)point;
    }
    free(text);
    return name;
}

uint32_t MsiGetProductInfoW(const uint16_t *product, const uint16_t *attribute, uint16_t *value, uint32_t *length)
{
    static const char property[] = "InstalledProductName";
    char packed[33];
    uint32_t size;
    uint16_t *name;
    size_t index = 0;
    if (!PackProductCode(product, packed) || attribute == NULL || length == NULL) return 87; /* ERROR_INVALID_PARAMETER */
    while (property[index] != 0 && attribute[index] == (uint16_t)property[index]) index++;
    if (property[index] != 0 || attribute[index] != 0) return 1608; /* ERROR_UNKNOWN_PROPERTY */
    if ((name = RegisteredProductName(packed, &size)) == NULL) return 1605; /* ERROR_UNKNOWN_PRODUCT */
    if (value == NULL || *length <= size) {
        *length = size;
        free(name);
        return value == NULL ? 0 : 234; /* ERROR_MORE_DATA */
    }
    memcpy(value, name, (size + 1) * sizeof *name);
    *length = size;
    free(name);
    return 0;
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
