/*
 * Stand-in for httpapi.dll, the http.sys configuration API of Windows, which Linux does not have.
 * Mono loads it for "httpapi.dll" through the dllmap in TalmeRo.Interop.DataObjects.dll.config.
 * It keeps http.sys URL reservations (URL prefix -> security descriptor) in a text file, one
 * "prefix<TAB>descriptor" line (UTF-8) each, so that they last beyond one process like the system's:
 * the file named by HTTPAPI_URLACL_FILE, else ~/.httpapi-urlacl.
 * Only what TalmeRo.Interop.HttpApi calls: HttpInitialize/HttpTerminate with the config flag, and
 * HttpServiceConfigUrlAclInfo set, delete and query (exact, or next by index), with the structures
 * laid out as HttpApi.cs marshals them (pointers to UTF-16 strings, 32-bit query type and token).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define NO_ERROR 0u
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_ACCESS_DENIED 5u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_ALREADY_EXISTS 183u
#define ERROR_NO_MORE_ITEMS 259u

#define HTTP_INITIALIZE_SERVER 1u
#define HTTP_INITIALIZE_CONFIG 2u
#define HttpServiceConfigUrlAclInfo 2
#define HttpServiceConfigQueryExact 0
#define HttpServiceConfigQueryNext 1

typedef uint16_t WCHAR;
typedef struct { uint16_t major, minor; } HTTPAPI_VERSION;
typedef struct { WCHAR *pUrlPrefix; } HTTP_SERVICE_CONFIG_URLACL_KEY;
typedef struct { WCHAR *pStringSecurityDescriptor; } HTTP_SERVICE_CONFIG_URLACL_PARAM;
typedef struct { HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc; HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc; } HTTP_SERVICE_CONFIG_URLACL_SET;
typedef struct { int32_t QueryDesc; HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc; int32_t dwToken; } HTTP_SERVICE_CONFIG_URLACL_QUERY;

/* Number of HttpInitialize(HTTP_INITIALIZE_CONFIG) calls not yet ended by HttpTerminate. */
static int config_users;

/* Reservations as read from the file: lines[i] is "prefix\tdescriptor". */
typedef struct { char **lines; int count; } store;

static const char *store_path(void)
{
  static char path[4096];
  const char *file = getenv("HTTPAPI_URLACL_FILE");
  if (file && *file)
    return file;
  snprintf(path, sizeof path, "%s/.httpapi-urlacl", getenv("HOME") ? getenv("HOME") : ".");
  return path;
}

static void store_load(store *s)
{
  char *buf = NULL;
  size_t size = 0;
  FILE *f = fopen(store_path(), "r");
  s->lines = NULL;
  s->count = 0;
  if (!f)
    return;
  while (getline(&buf, &size, f) > 0)
  {
    buf[strcspn(buf, "\n")] = 0;
    if (!strchr(buf, '\t'))
      continue;
    s->lines = realloc(s->lines, (s->count + 1) * sizeof *s->lines);
    s->lines[s->count++] = strdup(buf);
  }
  free(buf);
  fclose(f);
}

static uint32_t store_save(store *s)
{
  FILE *f = fopen(store_path(), "w");
  if (!f)
    return ERROR_ACCESS_DENIED;
  for (int i = 0; i < s->count; i++)
    fprintf(f, "%s\n", s->lines[i]);
  return fclose(f) == 0 ? NO_ERROR : ERROR_ACCESS_DENIED;
}

static void store_free(store *s)
{
  for (int i = 0; i < s->count; i++)
    free(s->lines[i]);
  free(s->lines);
}

/* UTF-16 string -> newly allocated UTF-8 string. */
static char *to_utf8(const WCHAR *w)
{
  size_t n = 0;
  while (w[n])
    n++;
  char *out = malloc(n * 3 + 1), *p = out;
  for (size_t i = 0; i < n; i++)
  {
    uint32_t c = w[i];
    if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
    if (c < 0x80)
      *p++ = c;
    else if (c < 0x800)
      *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
    else if (c < 0x10000)
      *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    else
      *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
  }
  *p = 0;
  return out;
}

/* UTF-8 bytes [s, end) -> UTF-16 code units written to out (if not NULL) plus a terminating zero;
   returns the number of code units including the terminator. */
static size_t to_utf16(const unsigned char *s, const unsigned char *end, WCHAR *out)
{
  size_t n = 0;
  while (s < end)
  {
    uint32_t c = *s++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
    while (more-- > 0 && s < end)
      c = c << 6 | (*s++ & 0x3F);
    if (c >= 0x10000)
    {
      if (out)
        out[n] = 0xD800 + ((c - 0x10000) >> 10), out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF);
      n += 2;
    }
    else
    {
      if (out)
        out[n] = c;
      n++;
    }
  }
  if (out)
    out[n] = 0;
  return n + 1;
}

/* Index of the reservation for prefix (UTF-8), or -1. */
static int store_find(store *s, const char *prefix)
{
  size_t len = strlen(prefix);
  for (int i = 0; i < s->count; i++)
    if (strncmp(s->lines[i], prefix, len) == 0 && s->lines[i][len] == '\t')
      return i;
  return -1;
}

uint32_t HttpInitialize(HTTPAPI_VERSION version, uint32_t flags, void *pReserved)
{
  if (version.major < 1 || version.major > 2 || flags == 0 || (flags & ~(HTTP_INITIALIZE_SERVER | HTTP_INITIALIZE_CONFIG)) || pReserved)
    return ERROR_INVALID_PARAMETER;
  if (flags & HTTP_INITIALIZE_CONFIG)
    config_users++;
  return NO_ERROR;
}

uint32_t HttpTerminate(uint32_t flags, void *pReserved)
{
  if (flags == 0 || (flags & ~(HTTP_INITIALIZE_SERVER | HTTP_INITIALIZE_CONFIG)) || pReserved)
    return ERROR_INVALID_PARAMETER;
  if (flags & HTTP_INITIALIZE_CONFIG)
  {
    if (config_users == 0)
      return ERROR_INVALID_PARAMETER;
    config_users--;
  }
  return NO_ERROR;
}

uint32_t HttpSetServiceConfiguration(void *serviceHandle, int32_t configId, void *pConfigInformation, int32_t configInformationLength, void *pOverlapped)
{
  HTTP_SERVICE_CONFIG_URLACL_SET *set = pConfigInformation;
  if (config_users == 0 || serviceHandle || pOverlapped || configId != HttpServiceConfigUrlAclInfo || !set
      || configInformationLength < (int32_t)sizeof *set || !set->KeyDesc.pUrlPrefix || !set->ParamDesc.pStringSecurityDescriptor)
    return ERROR_INVALID_PARAMETER;
  char *prefix = to_utf8(set->KeyDesc.pUrlPrefix), *descriptor = to_utf8(set->ParamDesc.pStringSecurityDescriptor);
  uint32_t result;
  store s;
  store_load(&s);
  if (strpbrk(prefix, "\t\r\n") || strpbrk(descriptor, "\t\r\n"))
    result = ERROR_INVALID_PARAMETER;
  else if (store_find(&s, prefix) >= 0)
    result = ERROR_ALREADY_EXISTS;
  else
  {
    char *line = malloc(strlen(prefix) + strlen(descriptor) + 2);
    sprintf(line, "%s\t%s", prefix, descriptor);
    s.lines = realloc(s.lines, (s.count + 1) * sizeof *s.lines);
    s.lines[s.count++] = line;
    result = store_save(&s);
  }
  store_free(&s);
  free(prefix);
  free(descriptor);
  return result;
}

uint32_t HttpDeleteServiceConfiguration(void *serviceHandle, int32_t configId, void *pConfigInformation, int32_t configInformationLength, void *pOverlapped)
{
  HTTP_SERVICE_CONFIG_URLACL_SET *set = pConfigInformation;
  if (config_users == 0 || serviceHandle || pOverlapped || configId != HttpServiceConfigUrlAclInfo || !set
      || configInformationLength < (int32_t)sizeof *set || !set->KeyDesc.pUrlPrefix)
    return ERROR_INVALID_PARAMETER;
  char *prefix = to_utf8(set->KeyDesc.pUrlPrefix);
  uint32_t result = ERROR_FILE_NOT_FOUND;
  store s;
  store_load(&s);
  int i = store_find(&s, prefix);
  if (i >= 0)
  {
    free(s.lines[i]);
    memmove(&s.lines[i], &s.lines[i + 1], (s.count - i - 1) * sizeof *s.lines);
    s.count--;
    result = store_save(&s);
  }
  store_free(&s);
  free(prefix);
  return result;
}

uint32_t HttpQueryServiceConfiguration(void *serviceHandle, int32_t configId, void *pInputConfigInfo, int32_t inputConfigInfoLength,
                                       void *pOutputConfigInfo, int32_t outputConfigInfoLength, int32_t *pReturnLength, void *pOverlapped)
{
  HTTP_SERVICE_CONFIG_URLACL_QUERY *query = pInputConfigInfo;
  if (config_users == 0 || serviceHandle || pOverlapped || configId != HttpServiceConfigUrlAclInfo || !query
      || inputConfigInfoLength < (int32_t)sizeof *query)
    return ERROR_INVALID_PARAMETER;
  int i;
  store s;
  store_load(&s);
  if (query->QueryDesc == HttpServiceConfigQueryExact && query->KeyDesc.pUrlPrefix)
  {
    char *prefix = to_utf8(query->KeyDesc.pUrlPrefix);
    i = store_find(&s, prefix);
    free(prefix);
    if (i < 0)
    {
      store_free(&s);
      return ERROR_FILE_NOT_FOUND;
    }
  }
  else if (query->QueryDesc == HttpServiceConfigQueryNext && query->dwToken >= 0)
  {
    i = query->dwToken;
    if (i >= s.count)
    {
      store_free(&s);
      return ERROR_NO_MORE_ITEMS;
    }
  }
  else
  {
    store_free(&s);
    return ERROR_INVALID_PARAMETER;
  }

  /* The result is the set structure followed by the two strings it points to. */
  const unsigned char *line = (const unsigned char *)s.lines[i], *tab = (const unsigned char *)strchr(s.lines[i], '\t');
  size_t prefixUnits = to_utf16(line, tab, NULL), descriptorUnits = to_utf16(tab + 1, tab + 1 + strlen((const char *)tab + 1), NULL);
  size_t needed = sizeof(HTTP_SERVICE_CONFIG_URLACL_SET) + (prefixUnits + descriptorUnits) * sizeof(WCHAR);
  uint32_t result = NO_ERROR;
  if (pReturnLength)
    *pReturnLength = (int32_t)needed;
  if (!pOutputConfigInfo || outputConfigInfoLength < 0 || (size_t)outputConfigInfoLength < needed)
    result = ERROR_INSUFFICIENT_BUFFER;
  else
  {
    HTTP_SERVICE_CONFIG_URLACL_SET *out = pOutputConfigInfo;
    out->KeyDesc.pUrlPrefix = (WCHAR *)(out + 1);
    out->ParamDesc.pStringSecurityDescriptor = out->KeyDesc.pUrlPrefix + prefixUnits;
    to_utf16(line, tab, out->KeyDesc.pUrlPrefix);
    to_utf16(tab + 1, tab + 1 + strlen((const char *)tab + 1), out->ParamDesc.pStringSecurityDescriptor);
  }
  store_free(&s);
  return result;
}
