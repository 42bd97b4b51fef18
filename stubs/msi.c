/* Stand-in for Windows Installer (Msi.dll), which is part of Windows and can't be had here.
 * Built with gcc into libMsi.so beside the exe, where Mono loads it for "Msi.dll". It holds only
 * the calls that MsiNativeMethods makes. The installed products come from the plain text file
 * that MSI_PRODUCTS names: a section a product code, "[{...}]", with "Property=value" lines under
 * it. Strings cross as UTF-16. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define MAX_HANDLES 64

static int uiLevel = 1;
static char *openProducts[MAX_HANDLES];

static size_t convert(const char *to, const char *from, const char *in, size_t inLength,
                      char *out, size_t outSize)
{
    iconv_t cd = iconv_open(to, from);
    char *inPtr = (char *)in, *outPtr = out;
    size_t outLeft = outSize;
    iconv(cd, &inPtr, &inLength, &outPtr, &outLeft);
    iconv_close(cd);
    return outSize - outLeft;
}

static void toUtf8(const uint16_t *s, char *out, size_t outSize)
{
    size_t n = 0;
    while (s[n]) n++;
    out[convert("UTF-8", "UTF-16LE", (const char *)s, n * 2, out, outSize - 1)] = 0;
}

/* 1 when the product's section holds the property (value filled), 0 when it doesn't, -1 when the
 * file has no such product; a NULL property only asks for the product. */
static int lookup(const char *product, const char *property, char *value, size_t valueSize)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    int inProduct = 0, result = -1;
    if (!f) return -1;
    while (result != 1 && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        char *eq = strchr(line, '=');
        size_t length = strlen(line);
        if (line[0] == '[' && length > 1 && line[length - 1] == ']')
        {
            line[length - 1] = 0;
            inProduct = strcasecmp(line + 1, product) == 0;
            if (inProduct) result = 0;
        }
        else if (inProduct && property && eq)
        {
            *eq = 0;
            if (strcasecmp(line, property) == 0)
            {
                snprintf(value, valueSize, "%s", eq + 1);
                result = 1;
            }
        }
    }
    fclose(f);
    return result;
}

static unsigned answer(const char *product, const uint16_t *szProperty, uint16_t *buffer, int *length)
{
    char property[256], value[4096];
    uint16_t wide[4096];
    toUtf8(szProperty, property, sizeof property);
    int found = lookup(product, property, value, sizeof value);
    if (found < 0) return ERROR_UNKNOWN_PRODUCT;
    if (found == 0) return ERROR_UNKNOWN_PROPERTY;
    int n = (int)(convert("UTF-16LE", "UTF-8", value, strlen(value), (char *)wide, sizeof wide) / 2);
    if (n >= *length)
    {
        *length = n;
        return ERROR_MORE_DATA;
    }
    memcpy(buffer, wide, n * 2);
    buffer[n] = 0;
    *length = n;
    return 0;
}

static char *opened(uintptr_t handle)
{
    return handle >= 1 && handle <= MAX_HANDLES ? openProducts[handle - 1] : NULL;
}

int MsiSetInternalUI(int level, void *hwnd)
{
    int before = uiLevel;
    uiLevel = level;
    return before;
}

unsigned MsiOpenProductW(const uint16_t *szProduct, uintptr_t *hProduct)
{
    char product[256];
    toUtf8(szProduct, product, sizeof product);
    *hProduct = 0;
    if (lookup(product, NULL, NULL, 0) < 0) return ERROR_UNKNOWN_PRODUCT;
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!openProducts[i])
        {
            openProducts[i] = strdup(product);
            *hProduct = i + 1;
            return 0;
        }
    return ERROR_INVALID_HANDLE;
}

unsigned MsiCloseHandle(uintptr_t hAny)
{
    if (!opened(hAny)) return ERROR_INVALID_HANDLE;
    free(openProducts[hAny - 1]);
    openProducts[hAny - 1] = NULL;
    return 0;
}

unsigned MsiGetProductPropertyW(uintptr_t hProduct, const uint16_t *szProperty, uint16_t *value, int *length)
{
    char *product = opened(hProduct);
    if (!product) return ERROR_INVALID_HANDLE;
    return answer(product, szProperty, value, length);
}

unsigned MsiGetProductInfoW(const uint16_t *szProduct, const uint16_t *szProperty, uint16_t *value, int *length)
{
    char product[256];
    toUtf8(szProduct, product, sizeof product);
    return answer(product, szProperty, value, length);
}
