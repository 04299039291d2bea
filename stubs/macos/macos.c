/*
 * Stand-in of the four macOS frameworks (CoreFoundation, IOKit, ForceFeedback and
 * CoreServices/OSServices) for this project, built into libmacos.so so that the plug-in's
 * P/Invokes to the framework paths can run on Linux. It holds only the functions and data
 * symbols the plug-in and the stand-in loader (stubs/Host/MacOS.cs) call, with the macOS
 * signatures, plus stub_* functions that add virtual HID devices and read back what the
 * code sent to them.
 *
 * - CF objects start with a header (type id, retain count); all state is guarded by one
 *   recursive mutex, and callbacks are invoked with the mutex released.
 * - Run loops: one per thread. CFRunLoopRunInMode delivers, on the calling thread, what is
 *   pending for the sources scheduled on that thread's run loop (queue value-available,
 *   input reports, HID manager removal and matching, in that order), then returns without
 *   waiting. Run-loop modes are accepted and ignored.
 * - Virtual devices have a service id, properties, IOKit classes, a force-feedback motor
 *   count and an element tree (cookies from 1 in order of addition). Unplugging makes every
 *   IOHIDDeviceRef made for that plug dead; plugging again starts a new plug generation.
 *   Queues and input reports need the device ref open; full queues drop new values.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned char Boolean;
typedef long CFIndex;
typedef unsigned long CFTypeID;
typedef const void *CFTypeRef;
typedef int32_t IOReturn;
typedef int32_t HRESULT;
typedef uint32_t io_object_t;
typedef struct { CFIndex location, length; } CFRange;

#define kIOReturnSuccess 0
#define kIOReturnBadArgument ((IOReturn)0xe00002c2)
#define kIOReturnNotOpen ((IOReturn)0xe00002cd)
#define kIOReturnNotAttached ((IOReturn)0xe00002d8)
#define kIOReturnNotFound ((IOReturn)0xe00002f0)
#define FFERR_INVALIDPARAM ((HRESULT)0x80000003)
#define FFERR_NOINTERFACE ((HRESULT)0x80000004)
#define TYPE_COLLECTION 513

enum { T_STRING = 1, T_NUMBER, T_BOOLEAN, T_ARRAY, T_DICT, T_UUID, T_RUNLOOP,
       T_VDEV, T_DEVICE, T_ELEMENT, T_MANAGER, T_QUEUE, T_VALUE };

typedef struct { CFTypeID type; long rc; } Obj; /* rc < 0: never freed */

typedef const void *(*RetainCB)(const void *allocator, const void *value);
typedef void (*ReleaseCB)(const void *allocator, const void *value);
typedef const void *(*DescribeCB)(const void *value);
typedef Boolean (*EqualCB)(const void *a, const void *b);
typedef unsigned long (*HashCB)(const void *value);
typedef struct { CFIndex version; RetainCB retain; ReleaseCB release; DescribeCB copyDescription; EqualCB equal; } CFArrayCallBacks;
typedef struct { CFIndex version; RetainCB retain; ReleaseCB release; DescribeCB copyDescription; EqualCB equal; HashCB hash; } CFDictionaryKeyCallBacks;
typedef CFArrayCallBacks CFDictionaryValueCallBacks;

typedef struct { Obj h; CFIndex len; uint16_t *chars; } String;
typedef struct { Obj h; int64_t v; int size; } Number;
typedef struct { Obj h; CFIndex n, cap; const void **v; CFArrayCallBacks cb; } Array;
typedef struct { Obj h; CFIndex n, cap; const void **k, **v; CFDictionaryKeyCallBacks kcb; CFDictionaryValueCallBacks vcb; } Dict;
typedef struct Uuid { Obj h; struct Uuid *next; uint8_t b[16]; } Uuid;

typedef struct Element {
    Obj h; struct Element *parent; Array *children;
    uint32_t cookie, type, ctype, page, usage, size; CFIndex min, max; int64_t cur;
} Element;
typedef struct { Obj h; Element *el; CFIndex v; } Value;
typedef struct { Obj h; uint32_t service; int plugged, gen, motors; Dict *props; Array *classes, *elements; } VDev;

typedef void (*ReportCB)(void *ctx, IOReturn result, void *sender, int type, uint32_t reportID, uint8_t *report, CFIndex length);
typedef void (*DeviceCB)(void *ctx, IOReturn result, void *sender, void *device);
typedef void (*SimpleCB)(void *ctx, IOReturn result, void *sender);

typedef struct Report { struct Report *next; CFIndex len; uint8_t bytes[]; } Report;
typedef struct Device {
    Obj h; struct Device *next; VDev *vdev; int gen, open; Dict *own; Obj *runloop;
    ReportCB rcb; void *rctx; uint8_t *rbuf; CFIndex rlen; Report *reports; Value *last;
} Device;
typedef struct { VDev *vdev; int gen; Device *dev; } Seen;
typedef struct Manager {
    Obj h; struct Manager *next; Array *matching; DeviceCB mcb, rcb; void *mctx, *rctx;
    Obj *runloop; int open, nseen, capseen; Seen *seen;
} Manager;
typedef struct Queue {
    Obj h; struct Queue *next; Device *dev; CFIndex depth, nvals; Array *elements; Value **vals;
    SimpleCB cb; void *ctx; Obj *runloop; int started, notify;
} Queue;
typedef struct Iter { struct Iter *next; uint32_t id; int rc, n, pos; uint32_t ids[]; } Iter;
typedef struct { uint32_t command; CFIndex len; uint8_t *bytes; } Record;

static pthread_mutex_t g_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
#define LOCK() pthread_mutex_lock(&g_lock)
#define UNLOCK() pthread_mutex_unlock(&g_lock)
static Array *g_devs;           /* VDev, in order of creation */
static Device *g_devices;
static Manager *g_managers;
static Queue *g_queues;
static Iter *g_iters;
static Uuid *g_uuids;
static uint32_t g_next_id = 0x1000;
static Record *g_escapes, *g_outputs;
static int g_nescapes, g_capescapes, g_noutputs, g_capoutputs;
static uint32_t g_assertions[64];
static int g_nassertions, g_created, g_released, g_activity;
static uint32_t g_last_assertion;
static __thread Obj *tl_runloop;

void CFRelease(CFTypeRef cf);
CFTypeRef CFRetain(CFTypeRef cf);

/* ---- CoreFoundation ---- */

static void *cf_new(CFTypeID type, size_t size)
{
    Obj *o = calloc(1, size);
    o->type = type;
    o->rc = 1;
    return o;
}

static CFTypeID type_of(const void *cf) { return cf ? ((const Obj *)cf)->type : 0; }

static Boolean cf_equal(const void *a, const void *b)
{
    if (a == b) return 1;
    if (!a || !b || type_of(a) != type_of(b)) return 0;
    if (type_of(a) == T_STRING) {
        const String *x = a, *y = b;
        return x->len == y->len && memcmp(x->chars, y->chars, x->len * 2) == 0;
    }
    if (type_of(a) == T_NUMBER) return ((const Number *)a)->v == ((const Number *)b)->v;
    return 0;
}

static unsigned long cf_hash(const void *cf)
{
    unsigned long h = 5381;
    if (type_of(cf) == T_STRING)
        for (CFIndex i = 0; i < ((const String *)cf)->len; i++) h = h * 33 + ((const String *)cf)->chars[i];
    else if (type_of(cf) == T_NUMBER) h = (unsigned long)((const Number *)cf)->v;
    else h = (unsigned long)cf;
    return h;
}

static const void *cb_retain(const void *allocator, const void *value) { return CFRetain(value); }
static void cb_release(const void *allocator, const void *value) { CFRelease(value); }

const void *const kCFAllocatorDefault = NULL;
const CFArrayCallBacks kCFTypeArrayCallBacks = { 0, cb_retain, cb_release, NULL, cf_equal };
const CFDictionaryKeyCallBacks kCFTypeDictionaryKeyCallBacks = { 0, cb_retain, cb_release, NULL, cf_equal, cf_hash };
const CFDictionaryValueCallBacks kCFTypeDictionaryValueCallBacks = { 0, cb_retain, cb_release, NULL, cf_equal };
static String mode_string = { { T_STRING, -1 }, 21, (uint16_t *)u"kCFRunLoopDefaultMode" };
const void *const kCFRunLoopDefaultMode = &mode_string;

#define UNLINK(head, T, o) for (T **p = &(head); *p; p = &(*p)->next) if (*p == (o)) { *p = (o)->next; break; }

static void cf_free(Obj *o)
{
    switch (o->type) {
    case T_STRING: free(((String *)o)->chars); break;
    case T_ARRAY: {
        Array *a = (Array *)o;
        for (CFIndex i = 0; i < a->n; i++) if (a->cb.release) a->cb.release(NULL, a->v[i]);
        free(a->v);
        break;
    }
    case T_DICT: {
        Dict *d = (Dict *)o;
        for (CFIndex i = 0; i < d->n; i++) {
            if (d->kcb.release) d->kcb.release(NULL, d->k[i]);
            if (d->vcb.release) d->vcb.release(NULL, d->v[i]);
        }
        free(d->k);
        free(d->v);
        break;
    }
    case T_VDEV: {
        VDev *v = (VDev *)o;
        CFRelease(v->props); CFRelease(v->classes); CFRelease(v->elements);
        break;
    }
    case T_ELEMENT: CFRelease(((Element *)o)->children); break;
    case T_VALUE: CFRelease(((Value *)o)->el); break;
    case T_DEVICE: {
        Device *d = (Device *)o;
        UNLINK(g_devices, Device, d);
        while (d->reports) { Report *r = d->reports; d->reports = r->next; free(r); }
        CFRelease(d->vdev); CFRelease(d->own); CFRelease(d->last);
        break;
    }
    case T_MANAGER: {
        Manager *m = (Manager *)o;
        UNLINK(g_managers, Manager, m);
        for (int i = 0; i < m->nseen; i++) CFRelease(m->seen[i].dev);
        free(m->seen);
        CFRelease(m->matching);
        break;
    }
    case T_QUEUE: {
        Queue *q = (Queue *)o;
        UNLINK(g_queues, Queue, q);
        for (CFIndex i = 0; i < q->nvals; i++) CFRelease(q->vals[i]);
        free(q->vals);
        CFRelease(q->elements); CFRelease(q->dev);
        break;
    }
    }
    free(o);
}

CFTypeRef CFRetain(CFTypeRef cf)
{
    if (!cf) return NULL;
    LOCK();
    if (((Obj *)cf)->rc > 0) ((Obj *)cf)->rc++;
    UNLOCK();
    return cf;
}

void CFRelease(CFTypeRef cf)
{
    if (!cf) return;
    LOCK();
    Obj *o = (Obj *)cf;
    if (o->rc > 0 && --o->rc == 0) cf_free(o);
    UNLOCK();
}

CFTypeID CFGetTypeID(CFTypeRef cf) { return type_of(cf); }
CFTypeID CFStringGetTypeID(void) { return T_STRING; }
CFTypeID CFNumberGetTypeID(void) { return T_NUMBER; }
CFTypeID CFBooleanGetTypeID(void) { return T_BOOLEAN; }
CFTypeID CFArrayGetTypeID(void) { return T_ARRAY; }

const void *CFStringCreateWithCharacters(const void *allocator, const uint16_t *chars, CFIndex numChars)
{
    String *s = cf_new(T_STRING, sizeof(String));
    s->len = numChars < 0 ? 0 : numChars;
    s->chars = malloc(s->len * 2 + 2);
    if (s->len) memcpy(s->chars, chars, s->len * 2);
    return s;
}

static const void *cfstr(const char *ascii)
{
    size_t n = strlen(ascii);
    uint16_t buf[256];
    if (n > 256) n = 256;
    for (size_t i = 0; i < n; i++) buf[i] = (unsigned char)ascii[i];
    return CFStringCreateWithCharacters(NULL, buf, (CFIndex)n);
}

static int str_is(const void *cf, const char *ascii)
{
    if (type_of(cf) != T_STRING) return 0;
    const String *s = cf;
    if ((size_t)s->len != strlen(ascii)) return 0;
    for (CFIndex i = 0; i < s->len; i++) if (s->chars[i] != (unsigned char)ascii[i]) return 0;
    return 1;
}

CFIndex CFStringGetLength(const void *str) { return type_of(str) == T_STRING ? ((const String *)str)->len : 0; }

void CFStringGetCharacters(const void *str, CFRange range, uint16_t *buffer)
{
    const String *s = str;
    if (type_of(s) != T_STRING || range.location < 0 || range.length < 0 || range.location + range.length > s->len) return;
    memcpy(buffer, s->chars + range.location, range.length * 2);
}

static int number_size(CFIndex type)
{
    switch (type) {
    case 1: case 7: return 1;               /* SInt8, char */
    case 2: case 8: return 2;               /* SInt16, short */
    case 3: case 9: return 4;               /* SInt32, int */
    case 4: case 10: case 11: case 14: case 15: return 8; /* SInt64, long, long long, CFIndex, NSInteger */
    }
    return 0;                               /* floating point types are not supported */
}

static const void *number_new(int64_t v, int size)
{
    Number *n = cf_new(T_NUMBER, sizeof(Number));
    n->v = v;
    n->size = size;
    return n;
}

const void *CFNumberCreate(const void *allocator, CFIndex theType, const void *valuePtr)
{
    int64_t v;
    switch (number_size(theType)) {
    case 1: v = *(const int8_t *)valuePtr; break;
    case 2: v = *(const int16_t *)valuePtr; break;
    case 4: v = *(const int32_t *)valuePtr; break;
    case 8: v = *(const int64_t *)valuePtr; break;
    default: return NULL;
    }
    return number_new(v, number_size(theType));
}

Boolean CFNumberGetValue(const void *number, CFIndex theType, void *valuePtr)
{
    if (type_of(number) != T_NUMBER) return 0;
    int64_t v = ((const Number *)number)->v;
    switch (number_size(theType)) {
    case 1: *(int8_t *)valuePtr = (int8_t)v; return v == (int8_t)v;
    case 2: *(int16_t *)valuePtr = (int16_t)v; return v == (int16_t)v;
    case 4: *(int32_t *)valuePtr = (int32_t)v; return v == (int32_t)v;
    case 8: *(int64_t *)valuePtr = v; return 1;
    }
    return 0;
}

CFIndex CFNumberGetByteSize(const void *number) { return type_of(number) == T_NUMBER ? ((const Number *)number)->size : 0; }

static int64_t number_of(const void *cf) { return type_of(cf) == T_NUMBER ? ((const Number *)cf)->v : -1; }

void *CFArrayCreateMutable(const void *allocator, CFIndex capacity, const CFArrayCallBacks *callBacks)
{
    Array *a = cf_new(T_ARRAY, sizeof(Array));
    if (callBacks) a->cb = *callBacks;
    return a;
}

void CFArrayAppendValue(void *theArray, const void *value)
{
    Array *a = theArray;
    LOCK();
    if (a->n == a->cap) {
        a->cap = a->cap ? a->cap * 2 : 8;
        a->v = realloc(a->v, a->cap * sizeof(void *));
    }
    a->v[a->n++] = a->cb.retain ? a->cb.retain(NULL, value) : value;
    UNLOCK();
}

CFIndex CFArrayGetCount(const void *theArray) { return type_of(theArray) == T_ARRAY ? ((const Array *)theArray)->n : 0; }

const void *CFArrayGetValueAtIndex(const void *theArray, CFIndex idx)
{
    const Array *a = theArray;
    return (type_of(a) == T_ARRAY && idx >= 0 && idx < a->n) ? a->v[idx] : NULL;
}

static const Array *array_of_type(const void *cf) { return type_of(cf) == T_ARRAY ? cf : NULL; }

static Array *type_array(void) { return CFArrayCreateMutable(NULL, 0, &kCFTypeArrayCallBacks); }

void *CFDictionaryCreateMutable(const void *allocator, CFIndex capacity, const CFDictionaryKeyCallBacks *keyCallBacks, const CFDictionaryValueCallBacks *valueCallBacks)
{
    Dict *d = cf_new(T_DICT, sizeof(Dict));
    if (keyCallBacks) d->kcb = *keyCallBacks;
    if (valueCallBacks) d->vcb = *valueCallBacks;
    return d;
}

static Dict *type_dict(void) { return CFDictionaryCreateMutable(NULL, 0, &kCFTypeDictionaryKeyCallBacks, &kCFTypeDictionaryValueCallBacks); }

static CFIndex dict_find(const Dict *d, const void *key)
{
    if (type_of(d) != T_DICT) return -1;
    for (CFIndex i = 0; i < d->n; i++)
        if (d->k[i] == key || (d->kcb.equal && d->kcb.equal(d->k[i], key))) return i;
    return -1;
}

void CFDictionarySetValue(void *theDict, const void *key, const void *value)
{
    Dict *d = theDict;
    LOCK();
    const void *v = d->vcb.retain ? d->vcb.retain(NULL, value) : value;
    CFIndex i = dict_find(d, key);
    if (i >= 0) {
        if (d->vcb.release) d->vcb.release(NULL, d->v[i]);
        d->v[i] = v;
    } else {
        if (d->n == d->cap) {
            d->cap = d->cap ? d->cap * 2 : 8;
            d->k = realloc(d->k, d->cap * sizeof(void *));
            d->v = realloc(d->v, d->cap * sizeof(void *));
        }
        d->k[d->n] = d->kcb.retain ? d->kcb.retain(NULL, key) : key;
        d->v[d->n++] = v;
    }
    UNLOCK();
}

const void *CFDictionaryGetValue(const void *theDict, const void *key)
{
    LOCK();
    CFIndex i = dict_find(theDict, key);
    const void *v = i >= 0 ? ((const Dict *)theDict)->v[i] : NULL;
    UNLOCK();
    return v;
}

Boolean CFDictionaryContainsKey(const void *theDict, const void *key)
{
    LOCK();
    Boolean found = dict_find(theDict, key) >= 0;
    UNLOCK();
    return found;
}

static void dict_set_c(Dict *d, const char *key, const void *value)
{
    const void *k = cfstr(key);
    CFDictionarySetValue(d, k, value);
    CFRelease(k);
}

static const void *dict_get_c(const Dict *d, const char *key)
{
    if (type_of(d) != T_DICT) return NULL;
    for (CFIndex i = 0; i < d->n; i++) if (str_is(d->k[i], key)) return d->v[i];
    return NULL;
}

const void *CFUUIDGetConstantUUIDWithBytes(const void *alloc, uint8_t b0, uint8_t b1, uint8_t b2, uint8_t b3,
    uint8_t b4, uint8_t b5, uint8_t b6, uint8_t b7, uint8_t b8, uint8_t b9, uint8_t b10, uint8_t b11,
    uint8_t b12, uint8_t b13, uint8_t b14, uint8_t b15)
{
    uint8_t b[16] = { b0, b1, b2, b3, b4, b5, b6, b7, b8, b9, b10, b11, b12, b13, b14, b15 };
    LOCK();
    Uuid *u = g_uuids;
    while (u && memcmp(u->b, b, 16)) u = u->next;
    if (!u) {
        u = cf_new(T_UUID, sizeof(Uuid));
        u->h.rc = -1;
        memcpy(u->b, b, 16);
        u->next = g_uuids;
        g_uuids = u;
    }
    UNLOCK();
    return u;
}

void *CFRunLoopGetCurrent(void)
{
    if (!tl_runloop) {
        tl_runloop = cf_new(T_RUNLOOP, sizeof(Obj));
        tl_runloop->rc = -1;
    }
    return tl_runloop;
}

/* ---- virtual devices ---- */

static VDev *find_vdev(uint32_t service)
{
    for (CFIndex i = 0; g_devs && i < g_devs->n; i++)
        if (((VDev *)g_devs->v[i])->service == service) return (VDev *)g_devs->v[i];
    return NULL;
}

static Element *find_element(VDev *v, int cookie)
{
    return (v && cookie >= 1 && cookie <= v->elements->n) ? (Element *)v->elements->v[cookie - 1] : NULL;
}

static int conforms(VDev *v, const char *cls)
{
    if (!strcmp(cls, "IOHIDDevice")) return 1;
    for (CFIndex i = 0; i < v->classes->n; i++) if (str_is(v->classes->v[i], cls)) return 1;
    return 0;
}

static int alive(const Device *d) { return d && d->vdev->plugged && d->vdev->gen == d->gen; }

/* IOKit matching: IOProviderClass by class list, DeviceUsagePage/DeviceUsage against the
 * top-level collections and the primary usage, any other key by equal property value. */
static int dict_matches(const Dict *m, VDev *v)
{
    int64_t page = -1, usage = -1;
    for (CFIndex i = 0; i < m->n; i++) {
        const void *k = m->k[i], *val = m->v[i];
        if (str_is(k, "IOProviderClass")) {
            char cls[128] = "";
            const String *s = val;
            for (CFIndex j = 0; type_of(s) == T_STRING && j < s->len && j < 127; j++) cls[j] = (char)s->chars[j];
            if (!conforms(v, cls)) return 0;
        } else if (str_is(k, "DeviceUsagePage")) page = number_of(val);
        else if (str_is(k, "DeviceUsage")) usage = number_of(val);
        else if (!cf_equal(CFDictionaryGetValue(v->props, k), val)) return 0;
    }
    if (page < 0 && usage < 0) return 1;
    int64_t pp = number_of(dict_get_c(v->props, "PrimaryUsagePage")), pu = number_of(dict_get_c(v->props, "PrimaryUsage"));
    if ((page < 0 || page == pp) && (usage < 0 || usage == pu)) return 1;
    for (CFIndex i = 0; i < v->elements->n; i++) {
        Element *e = (Element *)v->elements->v[i];
        if (!e->parent && e->type == TYPE_COLLECTION && (page < 0 || page == e->page) && (usage < 0 || usage == e->usage)) return 1;
    }
    return 0;
}

static int manager_matches(const Manager *m, VDev *v)
{
    if (!v->plugged) return 0;
    if (!m->matching) return 1;
    for (CFIndex i = 0; i < m->matching->n; i++)
        if (type_of(m->matching->v[i]) == T_DICT && dict_matches(m->matching->v[i], v)) return 1;
    return 0;
}

static Value *value_new(Element *el, CFIndex v)
{
    Value *val = cf_new(T_VALUE, sizeof(Value));
    val->el = (Element *)CFRetain(el);
    val->v = v;
    return val;
}

/* ---- IOKit: services and iterators ---- */

void *IOServiceMatching(const char *name)
{
    Dict *d = type_dict();
    const void *s = cfstr(name ? name : "");
    dict_set_c(d, "IOProviderClass", s);
    CFRelease(s);
    return d;
}

IOReturn IOServiceGetMatchingServices(uint32_t masterPort, const void *matching, uint32_t *existing)
{
    *existing = 0;
    if (type_of(matching) != T_DICT) return kIOReturnBadArgument;
    LOCK();
    CFIndex n = g_devs ? g_devs->n : 0;
    Iter *it = calloc(1, sizeof(Iter) + n * sizeof(uint32_t));
    for (CFIndex i = 0; i < n; i++) {
        VDev *v = (VDev *)g_devs->v[i];
        if (v->plugged && dict_matches(matching, v)) it->ids[it->n++] = v->service;
    }
    it->id = g_next_id++;
    it->rc = 1;
    it->next = g_iters;
    g_iters = it;
    *existing = it->id;
    UNLOCK();
    CFRelease(matching);
    return kIOReturnSuccess;
}

static Iter *find_iter(uint32_t id)
{
    Iter *it = g_iters;
    while (it && it->id != id) it = it->next;
    return it;
}

uint32_t IOIteratorNext(uint32_t iterator)
{
    LOCK();
    Iter *it = find_iter(iterator);
    uint32_t id = (it && it->pos < it->n) ? it->ids[it->pos++] : 0;
    UNLOCK();
    return id;
}

IOReturn IOObjectRetain(uint32_t object)
{
    LOCK();
    Iter *it = find_iter(object);
    if (it) it->rc++;
    IOReturn r = (it || find_vdev(object)) ? kIOReturnSuccess : kIOReturnBadArgument;
    UNLOCK();
    return r;
}

IOReturn IOObjectRelease(uint32_t object)
{
    LOCK();
    Iter *it = find_iter(object);
    if (it && --it->rc == 0) {
        Iter **p = &g_iters;
        while (*p != it) p = &(*p)->next;
        *p = it->next;
        free(it);
    }
    IOReturn r = (it || find_vdev(object)) ? kIOReturnSuccess : kIOReturnBadArgument;
    UNLOCK();
    return r;
}

int IOObjectConformsTo(uint32_t object, const char *className)
{
    LOCK();
    VDev *v = find_vdev(object);
    int r = v && className && conforms(v, className);
    UNLOCK();
    return r;
}

/* ---- IOKit: HID devices ---- */

CFTypeID IOHIDDeviceGetTypeID(void) { return T_DEVICE; }

void *IOHIDDeviceCreate(const void *allocator, uint32_t service)
{
    LOCK();
    VDev *v = find_vdev(service);
    Device *d = NULL;
    if (v && v->plugged) {
        d = cf_new(T_DEVICE, sizeof(Device));
        d->vdev = (VDev *)CFRetain(v);
        d->gen = v->gen;
        d->next = g_devices;
        g_devices = d;
    }
    UNLOCK();
    return d;
}

IOReturn IOHIDDeviceOpen(void *device, uint32_t options)
{
    Device *d = device;
    LOCK();
    IOReturn r = alive(d) ? kIOReturnSuccess : kIOReturnNotAttached;
    if (r == kIOReturnSuccess) d->open = 1;
    UNLOCK();
    return r;
}

IOReturn IOHIDDeviceClose(void *device, uint32_t options)
{
    Device *d = device;
    LOCK();
    d->open = 0;
    while (d->reports) { Report *r = d->reports; d->reports = r->next; free(r); }
    UNLOCK();
    return kIOReturnSuccess;
}

const void *IOHIDDeviceGetProperty(void *device, const void *key)
{
    Device *d = device;
    LOCK();
    const void *v = d->own ? CFDictionaryGetValue(d->own, key) : NULL;
    if (!v) v = CFDictionaryGetValue(d->vdev->props, key);
    UNLOCK();
    return v;
}

Boolean IOHIDDeviceSetProperty(void *device, const void *key, const void *property)
{
    Device *d = device;
    LOCK();
    if (!d->own) d->own = type_dict();
    CFDictionarySetValue(d->own, key, property);
    UNLOCK();
    return 1;
}

/* The matching dictionary is ignored: every element, flat, in cookie order. */
void *IOHIDDeviceCopyMatchingElements(void *device, const void *matching, uint32_t options)
{
    Device *d = device;
    Array *a = type_array();
    LOCK();
    for (CFIndex i = 0; i < d->vdev->elements->n; i++) CFArrayAppendValue(a, d->vdev->elements->v[i]);
    UNLOCK();
    return a;
}

void IOHIDDeviceScheduleWithRunLoop(void *device, void *runLoop, const void *mode)
{
    LOCK();
    ((Device *)device)->runloop = runLoop;
    UNLOCK();
}

void IOHIDDeviceUnscheduleFromRunLoop(void *device, void *runLoop, const void *mode)
{
    LOCK();
    if (((Device *)device)->runloop == runLoop) ((Device *)device)->runloop = NULL;
    UNLOCK();
}

void IOHIDDeviceRegisterInputReportCallback(void *device, uint8_t *report, CFIndex reportLength, ReportCB callback, void *context)
{
    Device *d = device;
    LOCK();
    d->rcb = callback;
    d->rctx = context;
    d->rbuf = report;
    d->rlen = reportLength;
    if (!callback) while (d->reports) { Report *r = d->reports; d->reports = r->next; free(r); }
    UNLOCK();
}

IOReturn IOHIDDeviceGetValue(void *device, void *element, void **pValue)
{
    Device *d = device;
    IOReturn r = kIOReturnSuccess;
    LOCK();
    *pValue = NULL;
    if (!alive(d)) r = kIOReturnNotAttached;
    else if (!d->open) r = kIOReturnNotOpen;
    else if (type_of(element) != T_ELEMENT) r = kIOReturnBadArgument;
    else {
        CFRelease(d->last);
        d->last = value_new(element, ((Element *)element)->cur);
        *pValue = d->last;
    }
    UNLOCK();
    return r;
}

static void record(Record **list, int *n, int *cap, uint32_t command, const uint8_t *prefix, CFIndex nprefix, const uint8_t *bytes, CFIndex len)
{
    if (*n == *cap) {
        *cap = *cap ? *cap * 2 : 16;
        *list = realloc(*list, *cap * sizeof(Record));
    }
    Record *r = &(*list)[(*n)++];
    r->command = command;
    r->len = nprefix + (len > 0 ? len : 0);
    r->bytes = malloc(r->len + 1);
    if (nprefix) memcpy(r->bytes, prefix, nprefix);
    if (len > 0 && bytes) memcpy(r->bytes + nprefix, bytes, len);
}

/* Records the report as one byte of report id followed by the bytes given. */
IOReturn IOHIDDeviceSetReport(void *device, int reportType, CFIndex reportID, const uint8_t *report, CFIndex reportLength)
{
    Device *d = device;
    IOReturn r = kIOReturnSuccess;
    uint8_t id = (uint8_t)reportID;
    LOCK();
    if (!alive(d)) r = kIOReturnNotAttached;
    else if (!d->open) r = kIOReturnNotOpen;
    else record(&g_outputs, &g_noutputs, &g_capoutputs, (uint32_t)reportType, &id, 1, report, reportLength);
    UNLOCK();
    return r;
}

/* ---- IOKit: HID elements and values ---- */

CFTypeID IOHIDElementGetTypeID(void) { return T_ELEMENT; }
void *IOHIDElementGetParent(void *e) { return ((Element *)e)->parent; }
void *IOHIDElementGetChildren(void *e) { return ((Element *)e)->children; }
uint32_t IOHIDElementGetCookie(void *e) { return ((Element *)e)->cookie; }
int IOHIDElementGetType(void *e) { return (int)((Element *)e)->type; }
int IOHIDElementGetCollectionType(void *e) { return (int)((Element *)e)->ctype; }
uint32_t IOHIDElementGetUsagePage(void *e) { return ((Element *)e)->page; }
uint32_t IOHIDElementGetUsage(void *e) { return ((Element *)e)->usage; }
uint32_t IOHIDElementGetReportSize(void *e) { return ((Element *)e)->size; }
CFIndex IOHIDElementGetLogicalMin(void *e) { return ((Element *)e)->min; }
CFIndex IOHIDElementGetLogicalMax(void *e) { return ((Element *)e)->max; }
const void *IOHIDElementGetName(void *e) { return NULL; }
/* Only the hat switch (1:0x39) has a null state; every element comes back to a preferred state
   when let go; no element is an array, relative or wrapping. */
Boolean IOHIDElementHasNullState(void *e) { return ((Element *)e)->page == 1 && ((Element *)e)->usage == 0x39; }
Boolean IOHIDElementHasPreferredState(void *e) { return 1; }
Boolean IOHIDElementIsArray(void *e) { return 0; }
Boolean IOHIDElementIsRelative(void *e) { return 0; }
Boolean IOHIDElementIsWrapping(void *e) { return 0; }

void *IOHIDValueGetElement(void *value) { return value ? ((Value *)value)->el : NULL; }
CFIndex IOHIDValueGetIntegerValue(void *value) { return value ? ((Value *)value)->v : 0; }

/* ---- IOKit: HID manager ---- */

void *IOHIDManagerCreate(const void *allocator, uint32_t options)
{
    Manager *m = cf_new(T_MANAGER, sizeof(Manager));
    LOCK();
    m->next = g_managers;
    g_managers = m;
    UNLOCK();
    return m;
}

void IOHIDManagerSetDeviceMatchingMultiple(void *manager, const void *multiple)
{
    Manager *m = manager;
    CFRetain(multiple);
    LOCK();
    CFRelease(m->matching);
    m->matching = (Array *)array_of_type(multiple);
    if (!m->matching) CFRelease(multiple);
    UNLOCK();
}

void IOHIDManagerRegisterDeviceMatchingCallback(void *manager, DeviceCB callback, void *context)
{
    LOCK();
    ((Manager *)manager)->mcb = callback;
    ((Manager *)manager)->mctx = context;
    UNLOCK();
}

void IOHIDManagerRegisterDeviceRemovalCallback(void *manager, DeviceCB callback, void *context)
{
    LOCK();
    ((Manager *)manager)->rcb = callback;
    ((Manager *)manager)->rctx = context;
    UNLOCK();
}

void IOHIDManagerScheduleWithRunLoop(void *manager, void *runLoop, const void *mode)
{
    LOCK();
    ((Manager *)manager)->runloop = runLoop;
    UNLOCK();
}

void IOHIDManagerUnscheduleFromRunLoop(void *manager, void *runLoop, const void *mode)
{
    LOCK();
    if (((Manager *)manager)->runloop == runLoop) ((Manager *)manager)->runloop = NULL;
    UNLOCK();
}

IOReturn IOHIDManagerOpen(void *manager, uint32_t options)
{
    LOCK();
    ((Manager *)manager)->open = 1;
    UNLOCK();
    return kIOReturnSuccess;
}

IOReturn IOHIDManagerClose(void *manager, uint32_t options)
{
    Manager *m = manager;
    LOCK();
    m->open = 0;
    for (int i = 0; i < m->nseen; i++) CFRelease(m->seen[i].dev);
    m->nseen = 0;
    UNLOCK();
    return kIOReturnSuccess;
}

/* ---- IOKit: HID queues ---- */

void *IOHIDQueueCreate(const void *allocator, void *device, CFIndex depth, uint32_t options)
{
    if (type_of(device) != T_DEVICE) return NULL;
    Queue *q = cf_new(T_QUEUE, sizeof(Queue));
    q->dev = (Device *)CFRetain(device);
    q->depth = depth < 1 ? 1 : depth;
    q->vals = calloc(q->depth, sizeof(Value *));
    q->elements = type_array();
    LOCK();
    q->next = g_queues;
    g_queues = q;
    UNLOCK();
    return q;
}

static int queue_has(const Queue *q, const Element *e)
{
    for (CFIndex i = 0; i < q->elements->n; i++) if (q->elements->v[i] == e) return 1;
    return 0;
}

void IOHIDQueueAddElement(void *queue, void *element)
{
    LOCK();
    if (type_of(element) == T_ELEMENT && !queue_has(queue, element)) CFArrayAppendValue(((Queue *)queue)->elements, element);
    UNLOCK();
}

void IOHIDQueueRegisterValueAvailableCallback(void *queue, SimpleCB callback, void *context)
{
    LOCK();
    ((Queue *)queue)->cb = callback;
    ((Queue *)queue)->ctx = context;
    UNLOCK();
}

void IOHIDQueueScheduleWithRunLoop(void *queue, void *runLoop, const void *mode)
{
    LOCK();
    ((Queue *)queue)->runloop = runLoop;
    UNLOCK();
}

void IOHIDQueueUnscheduleFromRunLoop(void *queue, void *runLoop, const void *mode)
{
    LOCK();
    if (((Queue *)queue)->runloop == runLoop) ((Queue *)queue)->runloop = NULL;
    UNLOCK();
}

void IOHIDQueueStart(void *queue) { LOCK(); ((Queue *)queue)->started = 1; UNLOCK(); }
void IOHIDQueueStop(void *queue) { LOCK(); ((Queue *)queue)->started = 0; UNLOCK(); }

/* Never waits: returns the oldest value (owned by the caller) or NULL. */
void *IOHIDQueueCopyNextValueWithTimeout(void *queue, double timeout)
{
    Queue *q = queue;
    Value *v = NULL;
    LOCK();
    if (q->nvals > 0) {
        v = q->vals[0];
        memmove(q->vals, q->vals + 1, (q->nvals - 1) * sizeof(Value *));
        q->nvals--;
    }
    UNLOCK();
    return v;
}

/* ---- run loop ---- */

typedef struct { int kind; void *fn, *ctx, *sender, *device; uint32_t reportID; uint8_t *buf; CFIndex len; } Call;
enum { CALL_QUEUE = 1, CALL_REPORT, CALL_DEVICE };

/* Finds the next thing to deliver on run loop rl and consumes it; under the lock. */
static int next_call(Obj *rl, Call *c)
{
    memset(c, 0, sizeof(*c));
    for (Queue *q = g_queues; q; q = q->next) {
        if (q->runloop != rl || !q->cb || !q->notify || q->nvals == 0) continue;
        q->notify = 0;
        *c = (Call){ CALL_QUEUE, (void *)q->cb, q->ctx, (void *)CFRetain(q) };
        return 1;
    }
    for (Device *d = g_devices; d; d = d->next) {
        while (d->runloop == rl && d->reports) {
            Report *r = d->reports;
            d->reports = r->next;
            int ok = d->rcb && d->rbuf && d->rlen > 0;
            if (ok) {
                CFIndex n = r->len < d->rlen ? r->len : d->rlen;
                memcpy(d->rbuf, r->bytes, n);
                *c = (Call){ CALL_REPORT, (void *)d->rcb, d->rctx, (void *)CFRetain(d), NULL, r->len ? r->bytes[0] : 0, d->rbuf, n };
            }
            free(r);
            if (ok) return 1;
        }
    }
    for (Manager *m = g_managers; m; m = m->next) {
        if (m->runloop != rl || !m->open) continue;
        for (int i = 0; i < m->nseen; i++) {
            Seen s = m->seen[i];
            if (s.vdev->plugged && s.vdev->gen == s.gen && manager_matches(m, s.vdev)) continue;
            m->seen[i] = m->seen[--m->nseen];
            if (!m->rcb) { CFRelease(s.dev); i--; continue; }
            *c = (Call){ CALL_DEVICE, (void *)m->rcb, m->rctx, (void *)CFRetain(m), s.dev };
            return 1;
        }
        for (CFIndex i = 0; g_devs && i < g_devs->n; i++) {
            VDev *v = (VDev *)g_devs->v[i];
            int seen = 0;
            for (int j = 0; j < m->nseen; j++) seen |= m->seen[j].vdev == v && m->seen[j].gen == v->gen;
            if (seen || !manager_matches(m, v)) continue;
            if (m->nseen == m->capseen) {
                m->capseen = m->capseen ? m->capseen * 2 : 8;
                m->seen = realloc(m->seen, m->capseen * sizeof(Seen));
            }
            Device *d = IOHIDDeviceCreate(NULL, v->service);
            m->seen[m->nseen++] = (Seen){ v, v->gen, d };
            if (!m->mcb) continue;
            *c = (Call){ CALL_DEVICE, (void *)m->mcb, m->mctx, (void *)CFRetain(m), (void *)CFRetain(d) };
            return 1;
        }
    }
    return 0;
}

int32_t CFRunLoopRunInMode(const void *mode, double seconds, Boolean returnAfterSourceHandled)
{
    Obj *rl = CFRunLoopGetCurrent();
    int handled = 0;
    Call c;
    for (;;) {
        LOCK();
        int found = next_call(rl, &c);
        UNLOCK();
        if (!found) break;
        if (c.kind == CALL_QUEUE) ((SimpleCB)c.fn)(c.ctx, kIOReturnSuccess, c.sender);
        else if (c.kind == CALL_REPORT) ((ReportCB)c.fn)(c.ctx, kIOReturnSuccess, c.sender, 0, c.reportID, c.buf, c.len);
        else ((DeviceCB)c.fn)(c.ctx, kIOReturnSuccess, c.sender, c.device);
        CFRelease(c.sender);
        CFRelease(c.device);
        handled++;
        if (returnAfterSourceHandled) break;
    }
    return handled ? 4 /* kCFRunLoopRunHandledSource */ : 3 /* kCFRunLoopRunTimedOut */;
}

/* ---- ForceFeedback ---- */

typedef struct { uint8_t major, minorAndBug, stage, nonRel; } NumVersion;
typedef struct {
    NumVersion ffSpecVer; uint32_t supportedEffects, emulatedEffects, subType, numFfAxes;
    uint8_t ffAxes[32]; uint32_t storageCapacity, playbackCapacity;
    NumVersion firmwareVer, hardwareVer, driverVer;
} FFCAPABILITIES;
typedef struct { uint32_t dwSize, dwCommand; void *lpvInBuffer; uint32_t cbInBuffer; void *lpvOutBuffer; uint32_t cbOutBuffer; } FFEFFESCAPE;
typedef struct { uint32_t service; int motors; } FFDevice;

HRESULT FFIsForceFeedback(uint32_t hidDevice)
{
    LOCK();
    VDev *v = find_vdev(hidDevice);
    HRESULT r = (v && v->plugged && v->motors > 0) ? 0 : FFERR_NOINTERFACE;
    UNLOCK();
    return r;
}

HRESULT FFCreateDevice(uint32_t hidDevice, void **pDeviceReference)
{
    FFDevice *f = NULL;
    LOCK();
    VDev *v = find_vdev(hidDevice);
    if (v && v->plugged && v->motors > 0) {
        f = calloc(1, sizeof(FFDevice));
        f->service = hidDevice;
        f->motors = v->motors;
    }
    UNLOCK();
    *pDeviceReference = f;
    return f ? 0 : FFERR_NOINTERFACE;
}

HRESULT FFReleaseDevice(void *deviceReference)
{
    if (!deviceReference) return FFERR_INVALIDPARAM;
    free(deviceReference);
    return 0;
}

/* A rumble device: vibration subtype, one force-feedback axis per motor. */
HRESULT FFDeviceGetForceFeedbackCapabilities(void *deviceReference, FFCAPABILITIES *caps)
{
    FFDevice *f = deviceReference;
    if (!f || !caps) return FFERR_INVALIDPARAM;
    memset(caps, 0, sizeof(*caps));
    caps->ffSpecVer.major = 1;
    caps->supportedEffects = 1; /* constant force */
    caps->subType = 2;          /* FFCAP_ST_VIBRATION */
    caps->numFfAxes = (uint32_t)f->motors;
    for (int i = 0; i < f->motors && i < 32; i++) caps->ffAxes[i] = (uint8_t)i;
    caps->playbackCapacity = 1;
    return 0;
}

/* Records the command and the cbInBuffer bytes at lpvInBuffer; may be called from any thread. */
HRESULT FFDeviceEscape(void *deviceReference, FFEFFESCAPE *escape)
{
    if (!deviceReference || !escape) return FFERR_INVALIDPARAM;
    LOCK();
    record(&g_escapes, &g_nescapes, &g_capescapes, escape->dwCommand, NULL, 0, escape->lpvInBuffer, escape->cbInBuffer);
    UNLOCK();
    return 0;
}

/* The effect calls do nothing and succeed. */
HRESULT FFDeviceCreateEffect(void *deviceReference, const void *uuidRef, void *pEffectDefinition, void **pEffectReference)
{
    if (!deviceReference || !pEffectReference) return FFERR_INVALIDPARAM;
    *pEffectReference = calloc(1, 1);
    return 0;
}

HRESULT FFDeviceReleaseEffect(void *deviceReference, void *effectReference)
{
    free(effectReference);
    return 0;
}

HRESULT FFEffectDownload(void *effectReference) { return 0; }
HRESULT FFEffectStart(void *effectReference, uint32_t iterations, uint32_t flags) { return 0; }
HRESULT FFEffectStop(void *effectReference) { return 0; }
HRESULT FFEffectUnload(void *effectReference) { return 0; }

/* ---- power management (IOKit) and OSServices ---- */

IOReturn IOPMAssertionCreateWithDescription(const void *assertionType, const void *name, const void *details,
    const void *humanReadableReason, const void *localizationBundlePath, double timeout, const void *timeoutAction,
    uint32_t *assertionID)
{
    if (type_of(assertionType) != T_STRING || type_of(name) != T_STRING || !assertionID) return kIOReturnBadArgument;
    LOCK();
    *assertionID = ++g_last_assertion;
    if (g_nassertions < 64) g_assertions[g_nassertions++] = *assertionID;
    g_created++;
    UNLOCK();
    return kIOReturnSuccess;
}

IOReturn IOPMAssertionRelease(uint32_t assertionID)
{
    IOReturn r = kIOReturnNotFound;
    LOCK();
    for (int i = 0; i < g_nassertions; i++) {
        if (g_assertions[i] != assertionID) continue;
        g_assertions[i] = g_assertions[--g_nassertions];
        g_released++;
        r = kIOReturnSuccess;
        break;
    }
    UNLOCK();
    return r;
}

int16_t UpdateSystemActivity(uint8_t activity)
{
    LOCK();
    g_activity++;
    UNLOCK();
    return 0;
}

/* ---- stub_* control functions (used by stubs/Host/MacOS.cs) ---- */

/* Creates an unplugged device without properties or elements; returns its service id. */
uint32_t stub_device_create(void)
{
    LOCK();
    if (!g_devs) g_devs = type_array();
    VDev *v = cf_new(T_VDEV, sizeof(VDev));
    v->service = g_next_id++;
    v->props = type_dict();
    v->classes = type_array();
    v->elements = type_array();
    CFArrayAppendValue(g_devs, v);
    CFRelease(v);
    UNLOCK();
    return v->service;
}

int stub_device_set_string(uint32_t device, const char *key, const uint16_t *value, long length)
{
    LOCK();
    VDev *v = find_vdev(device);
    if (v) {
        const void *s = CFStringCreateWithCharacters(NULL, value, length);
        dict_set_c(v->props, key, s);
        CFRelease(s);
    }
    UNLOCK();
    return v ? 0 : -1;
}

/* Stored as a 4-byte number when it fits in 32 bits, else as an 8-byte one. */
int stub_device_set_number(uint32_t device, const char *key, int64_t value)
{
    LOCK();
    VDev *v = find_vdev(device);
    if (v) {
        const void *n = number_new(value, value == (int32_t)value ? 4 : 8);
        dict_set_c(v->props, key, n);
        CFRelease(n);
    }
    UNLOCK();
    return v ? 0 : -1;
}

int stub_device_add_class(uint32_t device, const char *className)
{
    LOCK();
    VDev *v = find_vdev(device);
    if (v) {
        const void *s = cfstr(className);
        CFArrayAppendValue(v->classes, s);
        CFRelease(s);
    }
    UNLOCK();
    return v ? 0 : -1;
}

int stub_device_set_motors(uint32_t device, int motors)
{
    LOCK();
    VDev *v = find_vdev(device);
    if (v) v->motors = motors;
    UNLOCK();
    return v ? 0 : -1;
}

/* Adds an element under the collection with cookie parentCookie (0: top level) and returns its
 * cookie. A collection is an application collection at the top level, physical below. */
int stub_device_add_element(uint32_t device, int parentCookie, int type, uint32_t usagePage, uint32_t usage,
    int64_t min, int64_t max, uint32_t reportSize)
{
    int cookie = -1;
    LOCK();
    VDev *v = find_vdev(device);
    Element *parent = find_element(v, parentCookie);
    if (v && (parentCookie == 0 || (parent && parent->type == TYPE_COLLECTION))) {
        Element *e = cf_new(T_ELEMENT, sizeof(Element));
        e->parent = parent;
        e->cookie = (uint32_t)(v->elements->n + 1);
        e->type = (uint32_t)type;
        e->ctype = parent ? 0 : 1;
        e->page = usagePage;
        e->usage = usage;
        e->min = min;
        e->max = max;
        e->size = reportSize;
        if (type == TYPE_COLLECTION) e->children = type_array();
        CFArrayAppendValue(v->elements, e);
        if (parent) CFArrayAppendValue(parent->children, e);
        CFRelease(e);
        cookie = (int)e->cookie;
    }
    UNLOCK();
    return cookie;
}

/* Plugs the device (a new plug generation). Primary and device usage default to the first
 * top-level collection's. */
int stub_plug(uint32_t device)
{
    LOCK();
    VDev *v = find_vdev(device);
    if (v && !v->plugged) {
        Element *first = NULL;
        for (CFIndex i = 0; i < v->elements->n && !first; i++)
            if (!((Element *)v->elements->v[i])->parent && ((Element *)v->elements->v[i])->type == TYPE_COLLECTION)
                first = (Element *)v->elements->v[i];
        if (first) {
            const char *keys[4] = { "PrimaryUsagePage", "PrimaryUsage", "DeviceUsagePage", "DeviceUsage" };
            for (int i = 0; i < 4; i++) {
                if (dict_get_c(v->props, keys[i])) continue;
                const void *n = number_new(i % 2 ? first->usage : first->page, 4);
                dict_set_c(v->props, keys[i], n);
                CFRelease(n);
            }
        }
        v->plugged = 1;
        v->gen++;
    }
    UNLOCK();
    return v ? 0 : -1;
}

int stub_unplug(uint32_t device)
{
    LOCK();
    VDev *v = find_vdev(device);
    if (v) v->plugged = 0;
    UNLOCK();
    return v ? 0 : -1;
}

/* Sets the element's current value and queues a value to every started queue, of an open
 * device ref of the current plug, that holds the element. Returns the number of queues. */
int stub_set_value(uint32_t device, int cookie, int64_t value)
{
    int n = 0;
    LOCK();
    VDev *v = find_vdev(device);
    Element *e = find_element(v, cookie);
    if (e) {
        e->cur = value;
        Value *val = value_new(e, (CFIndex)value);
        for (Queue *q = g_queues; q; q = q->next) {
            if (!q->started || !alive(q->dev) || !q->dev->open || q->dev->vdev != v || !queue_has(q, e)) continue;
            if (q->nvals < q->depth) q->vals[q->nvals++] = (Value *)CFRetain(val);
            q->notify = 1;
            n++;
        }
        CFRelease(val);
    }
    UNLOCK();
    return e ? n : -1;
}

/* Queues the report to every open device ref of the current plug with an input report callback.
 * Returns the number of device refs. */
int stub_send_report(uint32_t device, const uint8_t *bytes, long length)
{
    int n = 0;
    LOCK();
    VDev *v = find_vdev(device);
    for (Device *d = g_devices; v && d && length > 0; d = d->next) {
        if (d->vdev != v || !alive(d) || !d->open || !d->rcb) continue;
        Report *r = malloc(sizeof(Report) + length), **tail = &d->reports;
        r->next = NULL;
        r->len = length;
        memcpy(r->bytes, bytes, length);
        while (*tail) tail = &(*tail)->next;
        *tail = r;
        n++;
    }
    UNLOCK();
    return v ? n : -1;
}

static long get_record(Record *list, int count, int index, uint32_t *command, uint8_t *buffer, long capacity)
{
    if (index < 0 || index >= count) return -1;
    Record *r = &list[index];
    if (command) *command = r->command;
    if (buffer) memcpy(buffer, r->bytes, r->len < capacity ? r->len : capacity);
    return r->len;
}

int stub_escape_count(void) { LOCK(); int n = g_nescapes; UNLOCK(); return n; }

/* Copies up to capacity bytes of escape index; returns its full length (-1: no such escape). */
long stub_escape_get(int index, uint32_t *command, uint8_t *buffer, long capacity)
{
    LOCK();
    long n = get_record(g_escapes, g_nescapes, index, command, buffer, capacity);
    UNLOCK();
    return n;
}

int stub_output_report_count(void) { LOCK(); int n = g_noutputs; UNLOCK(); return n; }

/* Byte 0 is the report id, the rest the report bytes as passed to IOHIDDeviceSetReport. */
long stub_output_report_get(int index, uint8_t *buffer, long capacity)
{
    LOCK();
    long n = get_record(g_outputs, g_noutputs, index, NULL, buffer, capacity);
    UNLOCK();
    return n;
}

int stub_assertions_created(void) { LOCK(); int n = g_created; UNLOCK(); return n; }
int stub_assertions_released(void) { LOCK(); int n = g_released; UNLOCK(); return n; }
int stub_activity_calls(void) { LOCK(); int n = g_activity; UNLOCK(); return n; }

/* Unplugs and forgets every device and clears the records. Objects the code still holds stay
 * valid; managers report the removals at their next run-loop pass. */
void stub_reset(void)
{
    LOCK();
    for (CFIndex i = 0; g_devs && i < g_devs->n; i++) ((VDev *)g_devs->v[i])->plugged = 0;
    CFRelease(g_devs);
    g_devs = NULL;
    for (int i = 0; i < g_nescapes; i++) free(g_escapes[i].bytes);
    for (int i = 0; i < g_noutputs; i++) free(g_outputs[i].bytes);
    g_nescapes = g_noutputs = 0;
    g_nassertions = g_created = g_released = g_activity = 0;
    UNLOCK();
}
