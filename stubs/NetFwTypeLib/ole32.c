/* Stand-in for CoCreateInstance of ole32.dll, the COM host Mono's runtime calls to create an object
   from a class id (Type.GetTypeFromCLSID + Activator.CreateInstance). Mono aborts the process when
   that creation fails, so every class id gets one plain object that answers only IUnknown and the
   firewall manager's interface (INetFwMgr) and whose every call returns REGDB_E_CLASSNOTREG: the
   firewall is not registered on this machine, and callers take their own COMException path. */
#include <string.h>

typedef struct { unsigned int a; unsigned short b, c; unsigned char d[8]; } GUID;
typedef struct { void **vtbl; int refs; } Object;

#define S_OK 0
#define E_NOINTERFACE ((int)0x80004002)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_INetFwMgr = { 0xF7898AF5, 0xCAC4, 0x4632, { 0xA2, 0xEC, 0xDA, 0x06, 0xE5, 0x11, 0x1A, 0xF2 } };

static int QueryInterface(Object *o, const GUID *iid, void **ppv)
{
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, &IID_INetFwMgr, sizeof(GUID))) {
		*ppv = 0;
		return E_NOINTERFACE;
	}
	o->refs++;
	*ppv = o;
	return S_OK;
}

static int AddRef(Object *o) { return ++o->refs; }
static int Release(Object *o) { return --o->refs; }
static int NotRegistered(void) { return REGDB_E_CLASSNOTREG; }

/* IUnknown, then the four IDispatch slots, then INetFwMgr's LocalPolicy and CurrentProfileType. */
static void *vtbl[] = { QueryInterface, AddRef, Release,
	NotRegistered, NotRegistered, NotRegistered, NotRegistered, NotRegistered, NotRegistered };
static Object manager = { vtbl, 1 };

int CoCreateInstance(const GUID *clsid, void *outer, unsigned int context, const GUID *iid, void **ppv)
{
	return QueryInterface(&manager, iid, ppv);
}
