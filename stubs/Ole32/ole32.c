/*
 * Stand-in for ole32.dll's StgCreateDocfile (OLE structured storage), which Linux does not have,
 * written from this project's callers: ZDataObjectWithIStorageFileContents.WriteStorageToFile
 * creates a compound file, has the dropped source storage copy itself into it (IStorage.CopyTo)
 * and commits it. Mono loads it for "ole32.dll" through the dllmap in
 * TalmeRo.Interop.DataObjects.dll.config.
 * The storage returned is a COM object (IUnknown, then IStorage in vtable order) that writes a real
 * compound file through libgsf's MS-OLE outfile. A copying source calls CreateStream (a child
 * IStream whose Write appends), CreateStorage, SetClass and Commit; the other methods return
 * E_NOTIMPL. A libgsf outfile takes its children one after another, each written and closed
 * before the next, while a source may create elements and write to them in any order, so the
 * elements and their bytes are kept in memory and the whole file is written by the root's Commit;
 * Release frees.
 * Direct mode only: the root takes STGM_WRITE or STGM_READWRITE with STGM_SHARE_EXCLUSIVE and
 * optionally STGM_CREATE; an element whose name is taken is not replaced (STG_E_FILEALREADYEXISTS).
 */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <gsf/gsf.h>

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001u)
#define E_NOINTERFACE ((int32_t)0x80004002u)
#define E_POINTER ((int32_t)0x80004003u)
#define STG_E_PATHNOTFOUND ((int32_t)0x80030003u)
#define STG_E_ACCESSDENIED ((int32_t)0x80030005u)
#define STG_E_INVALIDPOINTER ((int32_t)0x80030009u)
#define STG_E_WRITEFAULT ((int32_t)0x8003001Du)
#define STG_E_FILEALREADYEXISTS ((int32_t)0x80030050u)
#define STG_E_INVALIDPARAMETER ((int32_t)0x80030057u)
#define STG_E_INVALIDNAME ((int32_t)0x800300FCu)
#define STG_E_INVALIDFLAG ((int32_t)0x800300FFu)

#define STGM_WRITE 0x1u
#define STGM_READWRITE 0x2u
#define STGM_SHARE_EXCLUSIVE 0x10u
#define STGM_CREATE 0x1000u

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t HRESULT;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IStorage = { 0x0000000B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IStream = { 0x0000000C, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* An element (storage or stream) and the COM object for it: the vtable pointer comes first. A
 * child's object holds a reference on its parent while it lives; the node itself stays in the
 * tree until the root goes. */
typedef struct node node;
struct node
{
  void **vtbl;
  uint32_t refs;
  node *parent;
  char *name;       /* UTF-8; for the root, the file name */
  int is_storage;
  GUID clsid;
  GByteArray *data; /* a stream's bytes */
  node *children, *next;
};

static HRESULT not_implemented(void)
{
  return E_NOTIMPL;
}

static HRESULT check_mode(DWORD mode)
{
  DWORD access = mode & 3u;
  if ((access != STGM_WRITE && access != STGM_READWRITE) || (mode & ~(3u | STGM_CREATE)) != STGM_SHARE_EXCLUSIVE)
    return STG_E_INVALIDFLAG;
  return S_OK;
}

static int write_children(GsfOutfile *out, node *n)
{
  for (node *c = n->children; c; c = c->next)
  {
    GsfOutput *child = gsf_outfile_new_child(out, c->name, c->is_storage);
    int ok = child != NULL;
    if (ok && c->is_storage)
      ok = gsf_outfile_msole_set_class_id(GSF_OUTFILE_MSOLE(child), (const guint8 *)&c->clsid) && write_children(GSF_OUTFILE(child), c);
    else if (ok)
      ok = gsf_output_write(child, c->data->len, c->data->data);
    if (child)
    {
      ok = gsf_output_close(child) && ok;
      g_object_unref(child);
    }
    if (!ok)
      return 0;
  }
  return 1;
}

/* Writes the whole tree to the root's file (libgsf writes a new file and puts it in place). */
static HRESULT save(node *root)
{
  GError *err = NULL;
  GsfOutput *sink = gsf_output_stdio_new(root->name, &err);
  if (!sink)
  {
    /* libgsf's error code is the errno of the failed call. */
    int code = err->domain == gsf_output_error_id() ? err->code : 0;
    HRESULT hr = STG_E_WRITEFAULT;
    if (code == ENOENT || code == ENOTDIR)
      hr = STG_E_PATHNOTFOUND;
    else if (code == EACCES || code == EPERM || code == EROFS)
      hr = STG_E_ACCESSDENIED;
    g_error_free(err);
    return hr;
  }
  GsfOutfile *ole = gsf_outfile_msole_new(sink);
  int ok = gsf_outfile_msole_set_class_id(GSF_OUTFILE_MSOLE(ole), (const guint8 *)&root->clsid) && write_children(ole, root);
  ok = gsf_output_close(GSF_OUTPUT(ole)) && ok;
  g_object_unref(ole);
  if (!gsf_output_is_closed(sink))
    ok = gsf_output_close(sink) && ok;
  g_object_unref(sink);
  return ok ? S_OK : STG_E_WRITEFAULT;
}

static void free_tree(node *n)
{
  while (n->children)
  {
    node *c = n->children;
    n->children = c->next;
    free_tree(c);
  }
  g_free(n->name);
  if (n->data)
    g_byte_array_unref(n->data);
  g_free(n);
}

static HRESULT query_interface(node *self, const GUID *iid, void **out)
{
  if (!out)
    return E_POINTER;
  if (!memcmp(iid, &IID_IUnknown, sizeof *iid) || !memcmp(iid, self->is_storage ? &IID_IStorage : &IID_IStream, sizeof *iid))
  {
    self->refs++;
    *out = self;
    return S_OK;
  }
  *out = NULL;
  return E_NOINTERFACE;
}

static uint32_t add_ref(node *self)
{
  return ++self->refs;
}

static uint32_t release(node *self)
{
  uint32_t refs = --self->refs;
  if (refs == 0)
  {
    if (self->parent)
      release(self->parent);
    else
      free_tree(self);
  }
  return refs;
}

static void *storage_methods[18], *stream_methods[14];

/* CreateStream and CreateStorage: a new child element named name, returned with one reference. */
static HRESULT create_element(node *self, const WCHAR *name, DWORD mode, int is_storage, node **out)
{
  if (!out)
    return STG_E_INVALIDPOINTER;
  *out = NULL;
  size_t length = 0;
  while (name && name[length])
    length++;
  char *utf8 = length > 0 && length <= 31 ? g_utf16_to_utf8(name, -1, NULL, NULL, NULL) : NULL;
  if (!utf8 || strpbrk(utf8, "/\\:!"))
  {
    g_free(utf8);
    return STG_E_INVALIDNAME;
  }
  HRESULT hr = check_mode(mode);
  char *key = g_utf8_casefold(utf8, -1);
  for (node *c = self->children; c && hr == S_OK; c = c->next)
  {
    char *other = g_utf8_casefold(c->name, -1);
    if (!strcmp(key, other))
      hr = STG_E_FILEALREADYEXISTS;
    g_free(other);
  }
  g_free(key);
  if (hr != S_OK)
  {
    g_free(utf8);
    return hr;
  }
  node *n = g_new0(node, 1);
  n->vtbl = is_storage ? storage_methods : stream_methods;
  n->refs = 1;
  n->parent = self;
  n->name = utf8;
  n->is_storage = is_storage;
  n->data = is_storage ? NULL : g_byte_array_new();
  n->next = self->children;
  self->children = n;
  self->refs++;
  *out = n;
  return S_OK;
}

static HRESULT create_stream(node *self, const WCHAR *name, DWORD mode, DWORD reserved1, DWORD reserved2, node **out)
{
  return create_element(self, name, mode, 0, out);
}

static HRESULT create_storage(node *self, const WCHAR *name, DWORD mode, DWORD reserved1, DWORD reserved2, node **out)
{
  return create_element(self, name, mode, 1, out);
}

/* Direct mode: a child's changes are already in the tree; the root writes the file. */
static HRESULT commit(node *self, DWORD flags)
{
  return self->parent ? S_OK : save(self);
}

static HRESULT set_class(node *self, const GUID *clsid)
{
  if (!clsid)
    return STG_E_INVALIDPOINTER;
  self->clsid = *clsid;
  return S_OK;
}

static HRESULT stream_write(node *self, const void *data, uint32_t count, uint32_t *written)
{
  if (!data && count)
    return STG_E_INVALIDPOINTER;
  g_byte_array_append(self->data, data, count);
  if (written)
    *written = count;
  return S_OK;
}

static void *storage_methods[18] =
{
  query_interface, add_ref, release,
  create_stream, not_implemented /* OpenStream */, create_storage, not_implemented /* OpenStorage */,
  not_implemented /* CopyTo */, not_implemented /* MoveElementTo */, commit, not_implemented /* Revert */,
  not_implemented /* EnumElements */, not_implemented /* DestroyElement */, not_implemented /* RenameElement */,
  not_implemented /* SetElementTimes */, set_class, not_implemented /* SetStateBits */, not_implemented /* Stat */
};

static void *stream_methods[14] =
{
  query_interface, add_ref, release,
  not_implemented /* Read */, stream_write, not_implemented /* Seek */, not_implemented /* SetSize */,
  not_implemented /* CopyTo */, commit, not_implemented /* Revert */, not_implemented /* LockRegion */,
  not_implemented /* UnlockRegion */, not_implemented /* Stat */, not_implemented /* Clone */
};

/* Creates the compound file name (UTF-16) at once, empty, and returns its root storage. */
HRESULT StgCreateDocfile(const WCHAR *name, DWORD mode, DWORD reserved, node **out)
{
  if (!out)
    return STG_E_INVALIDPOINTER;
  *out = NULL;
  if (reserved)
    return STG_E_INVALIDPARAMETER;
  char *utf8 = name ? g_utf16_to_utf8(name, -1, NULL, NULL, NULL) : NULL;
  if (!utf8 || !*utf8)
  {
    g_free(utf8);
    return STG_E_INVALIDNAME;
  }
  HRESULT hr = check_mode(mode);
  if (hr == S_OK && !(mode & STGM_CREATE) && access(utf8, F_OK) == 0)
    hr = STG_E_FILEALREADYEXISTS;
  if (hr != S_OK)
  {
    g_free(utf8);
    return hr;
  }
  static int initialised;
  if (!initialised++)
    gsf_init();
  node *root = g_new0(node, 1);
  root->vtbl = storage_methods;
  root->refs = 1;
  root->name = utf8;
  root->is_storage = 1;
  hr = save(root);
  if (hr != S_OK)
  {
    free_tree(root);
    return hr;
  }
  *out = root;
  return S_OK;
}
