/* Stand-in for ole32.dll's CoCreateInstance. Mono calls it to create an object of a class
   derived from a [ComImport] class (the Windows Script Host stand-in's shortcut); it hands out
   a bare IUnknown, which makes the object a COM object for Marshal.ReleaseComObject, while the
   derived class's managed members do the work. */
#include <stdlib.h>

typedef struct Unknown { void **vtbl; unsigned long refs; } Unknown;

static long QueryInterface(Unknown *self, const void *riid, void **ppv)
{
    *ppv = self;
    self->refs++;
    return 0;
}

static unsigned long AddRef(Unknown *self)
{
    return ++self->refs;
}

static unsigned long Release(Unknown *self)
{
    unsigned long refs = --self->refs;
    if (refs == 0)
        free(self);
    return refs;
}

static void *unknown_vtbl[] = { QueryInterface, AddRef, Release };

long CoCreateInstance(const void *rclsid, void *pUnkOuter, unsigned int dwClsContext, const void *riid, void **ppv)
{
    Unknown *unknown = malloc(sizeof(Unknown));
    if (unknown == NULL)
        return 0x8007000EL; /* E_OUTOFMEMORY */
    unknown->vtbl = unknown_vtbl;
    unknown->refs = 1;
    *ppv = unknown;
    return 0;
}
