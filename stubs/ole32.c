/*
 * Stand-in for ole32's COM activation (CoCreateInstance), for running ShortcutFile under Mono.
 * It knows the two classes that the program creates:
 * - the taskbar list (CLSID_TaskbarList), whose ITaskbarList methods succeed and do nothing;
 * - the shell link (CLSID_ShellLink): IShellLinkW.SetPath keeps the target, and IPersistFile.Save
 *   writes a shell link file (MS-SHLLINK: the header and a LinkInfo whose LocalBasePath is the
 *   target) at the path it is given.
 * Every other method answers E_NOTIMPL.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef void *method;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_FAIL ((HRESULT)0x80004005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IPersistFile = {0x0000010B, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IShellLinkW = {0x000214F9, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID CLSID_ShellLink = {0x00021401, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ITaskbarList = {0x56FDF342, 0xFD6D, 0x11D0, {0x95, 0x8A, 0x00, 0x60, 0x97, 0xC9, 0xA0, 0x90}};
static const GUID CLSID_TaskbarList = {0x56FDF344, 0xFD6D, 0x11D0, {0x95, 0x8A, 0x00, 0x60, 0x97, 0xC9, 0xA0, 0x90}};

static int same(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static HRESULT not_implemented(void) { return E_NOTIMPL; }
static HRESULT succeed(void) { return S_OK; }

/* One object with two interface pointers: the first is the class's own interface, the second
 * IPersistFile (shell link only). */
typedef struct {
	method *primary;
	method *persist;
	uint32_t refs;
	const GUID *iid;
	uint16_t *target;
} object;

static object *from_persist(void *self) { return (object *)((method **)self - 1); }

static HRESULT query(object *obj, const GUID *riid, void **ppv) {
	if (same(riid, &IID_IUnknown) || same(riid, obj->iid))
		*ppv = &obj->primary;
	else if (obj->persist && same(riid, &IID_IPersistFile))
		*ppv = &obj->persist;
	else {
		*ppv = NULL;
		return E_NOINTERFACE;
	}
	obj->refs++;
	return S_OK;
}

static uint32_t release(object *obj) {
	uint32_t refs = --obj->refs;
	if (refs == 0) {
		free(obj->target);
		free(obj);
	}
	return refs;
}

static HRESULT primary_query(void *self, const GUID *riid, void **ppv) { return query(self, riid, ppv); }
static uint32_t primary_add_ref(void *self) { return ++((object *)self)->refs; }
static uint32_t primary_release(void *self) { return release(self); }
static HRESULT persist_query(void *self, const GUID *riid, void **ppv) { return query(from_persist(self), riid, ppv); }
static uint32_t persist_add_ref(void *self) { return ++from_persist(self)->refs; }
static uint32_t persist_release(void *self) { return release(from_persist(self)); }

static size_t wide_length(const uint16_t *text) {
	size_t n = 0;
	while (text[n])
		n++;
	return n;
}

/* UTF-16 to UTF-8, for file names and the link's target. */
static char *narrow(const uint16_t *text) {
	size_t length = wide_length(text);
	char *out = malloc(length * 3 + 1), *p = out;
	for (size_t i = 0; i < length; i++) {
		uint32_t c = text[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
		if (c < 0x80) {
			*p++ = c;
		} else if (c < 0x800) {
			*p++ = 0xC0 | c >> 6;
			*p++ = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			*p++ = 0xE0 | c >> 12;
			*p++ = 0x80 | (c >> 6 & 0x3F);
			*p++ = 0x80 | (c & 0x3F);
		} else {
			*p++ = 0xF0 | c >> 18;
			*p++ = 0x80 | (c >> 12 & 0x3F);
			*p++ = 0x80 | (c >> 6 & 0x3F);
			*p++ = 0x80 | (c & 0x3F);
		}
	}
	*p = 0;
	return out;
}

/* IShellLinkW slot 20 */
static HRESULT set_path(void *self, const uint16_t *file) {
	object *obj = self;
	size_t size = (wide_length(file) + 1) * sizeof(uint16_t);
	free(obj->target);
	obj->target = malloc(size);
	memcpy(obj->target, file, size);
	return S_OK;
}

static void put32(FILE *f, uint32_t v) {
	uint8_t b[4] = {v, v >> 8, v >> 16, v >> 24};
	fwrite(b, 1, 4, f);
}

/* IPersistFile slot 6: writes the header, the LinkInfo and the terminal block. */
static HRESULT save(void *self, const uint16_t *file_name, int32_t remember) {
	object *obj = from_persist(self);
	(void)remember;
	if (!obj->target)
		return E_FAIL;
	char *name = narrow(file_name), *target = narrow(obj->target);
	FILE *f = fopen(name, "wb");
	free(name);
	if (!f) {
		free(target);
		return E_FAIL;
	}

	struct stat info;
	int found = stat(target, &info) == 0;
	uint32_t attributes = found && S_ISDIR(info.st_mode) ? 0x10 : 0x80;
	uint32_t size = found && S_ISREG(info.st_mode) ? (uint32_t)info.st_size : 0;

	/* ShellLinkHeader: size, LinkCLSID, LinkFlags (HasLinkInfo), FileAttributes, three times,
	 * FileSize, IconIndex, ShowCommand (SW_SHOWNORMAL), HotKey and the reserved fields. */
	put32(f, 0x4C);
	fwrite(&CLSID_ShellLink, 1, sizeof(GUID), f);
	put32(f, 0x02);
	put32(f, attributes);
	for (int i = 0; i < 6; i++)
		put32(f, 0);
	put32(f, size);
	put32(f, 0);
	put32(f, 1);
	for (int i = 0; i < 3; i++)
		put32(f, 0);

	/* LinkInfo with VolumeIDAndLocalBasePath: the header, a VolumeID of a fixed drive with an
	 * empty label, LocalBasePath, and an empty CommonPathSuffix. */
	uint32_t header = 0x1C, volume = 17, path = strlen(target) + 1;
	put32(f, header + volume + path + 1);
	put32(f, header);
	put32(f, 0x01);
	put32(f, header);
	put32(f, header + volume);
	put32(f, 0);
	put32(f, header + volume + path);
	put32(f, volume);
	put32(f, 3);
	put32(f, 0);
	put32(f, 0x10);
	fputc(0, f);
	fwrite(target, 1, path, f);
	fputc(0, f);

	put32(f, 0);
	free(target);
	return fclose(f) == 0 ? S_OK : E_FAIL;
}

static method taskbar_list_methods[8] = {primary_query, primary_add_ref, primary_release,
	succeed, succeed, succeed, succeed, succeed};
static method shell_link_methods[21];
static method persist_file_methods[9];

static void fill(method *table, size_t count, method query_method, method add_ref, method release_method) {
	table[0] = query_method;
	table[1] = add_ref;
	table[2] = release_method;
	for (size_t i = 3; i < count; i++)
		table[i] = not_implemented;
}

HRESULT CoCreateInstance(const GUID *rclsid, void *outer, uint32_t context, const GUID *riid, void **ppv) {
	(void)outer;
	(void)context;
	object *obj = calloc(1, sizeof(object));
	if (same(rclsid, &CLSID_TaskbarList)) {
		obj->primary = taskbar_list_methods;
		obj->iid = &IID_ITaskbarList;
	} else if (same(rclsid, &CLSID_ShellLink)) {
		fill(shell_link_methods, 21, primary_query, primary_add_ref, primary_release);
		shell_link_methods[20] = set_path;
		fill(persist_file_methods, 9, persist_query, persist_add_ref, persist_release);
		persist_file_methods[6] = save;
		obj->primary = shell_link_methods;
		obj->persist = persist_file_methods;
		obj->iid = &IID_IShellLinkW;
	} else {
		free(obj);
		*ppv = NULL;
		return REGDB_E_CLASSNOTREG;
	}
	obj->refs = 1;
	HRESULT result = query(obj, riid, ppv);
	release(obj);
	return result;
}
