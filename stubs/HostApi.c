/* Stand-in for the host application's F_ API: allocation and string lists, the functions the module calls. */
#include <stdlib.h>
#include <string.h>

typedef struct _masterListT {
    char **items;
    int len;
    int cap;
    unsigned increment;
} _masterListT;

void *F_Calloc(unsigned count, unsigned size, unsigned flags)
{
    (void)flags;
    return calloc(count, size);
}

int F_Free(void *p)
{
    free(p);
    return 0;
}

_masterListT *F_StrListNew(unsigned initial, unsigned increment)
{
    _masterListT *list = calloc(1, sizeof *list);
    list->cap = (int)initial;
    list->increment = increment ? increment : 1;
    list->items = calloc(initial ? initial : 1, sizeof *list->items);
    return list;
}

/* Appends a copy of s; returns 1, or 0 when memory runs out. */
int F_StrListAppend(_masterListT *list, const char *s)
{
    if (list->len == list->cap) {
        char **items = realloc(list->items, (list->cap + list->increment) * sizeof *items);
        if (!items) return 0;
        list->items = items;
        list->cap += list->increment;
    }
    list->items[list->len++] = strdup(s);
    return 1;
}

char *F_StrListGet(const _masterListT *list, int i)
{
    return i >= 0 && i < list->len ? list->items[i] : NULL;
}

int F_StrListLen(const _masterListT *list)
{
    return list->len;
}
