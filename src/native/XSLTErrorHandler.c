/* The module's native error handler: reports on stderr, the current document, entity resolution. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *F_Calloc(unsigned count, unsigned size, unsigned flags);

typedef struct XSLTErrorHandler {
    char *document;
} XSLTErrorHandler;

static XSLTErrorHandler handler;

XSLTErrorHandler *GetXSLTErrorHandler(void)
{
    return &handler;
}

/* One line: the kind, the file (systemId, else the current document), line and column when known, the message. */
static void Report(XSLTErrorHandler *h, const char *kind, const char *message, const char *systemId, int line, int column)
{
    const char *file = systemId && *systemId ? systemId : h->document;
    fprintf(stderr, "%s", kind);
    if (file)
        fprintf(stderr, " in %s", file);
    if (line >= 0)
        fprintf(stderr, " line %d", line);
    if (column >= 0)
        fprintf(stderr, " column %d", column);
    fprintf(stderr, ": %s\n", message ? message : "");
}

void ReportFatalError(XSLTErrorHandler *h, const char *message, const char *publicId, const char *systemId, int line, int column)
{
    (void)publicId;
    Report(h, "Fatal error", message, systemId, line, column);
}

void ReportError(XSLTErrorHandler *h, const char *message, const char *publicId, const char *systemId, int line, int column)
{
    (void)publicId;
    Report(h, "Error", message, systemId, line, column);
}

void ReportWarning(XSLTErrorHandler *h, const char *message, const char *publicId, const char *systemId, int line, int column)
{
    (void)publicId;
    Report(h, "Warning", message, systemId, line, column);
}

void ReportMessage(XSLTErrorHandler *h, const char *message)
{
    (void)h;
    fprintf(stderr, "%s\n", message ? message : "");
}

void StartDocument(XSLTErrorHandler *h, const char *path)
{
    free(h->document);
    h->document = path ? strdup(path) : NULL;
}

void EndDocument(XSLTErrorHandler *h)
{
    free(h->document);
    h->document = NULL;
}

static const char *WithoutFileScheme(const char *uri)
{
    if (uri && strncmp(uri, "file:", 5) == 0)
        for (uri += 5; uri[0] == '/' && uri[1] == '/'; uri++) {}
    return uri;
}

/* The entity's local file, allocated with F_Calloc: a relative systemId is joined to the folder of
   baseURI, or of the current document when baseURI is empty. NULL when systemId is empty. */
char *ResolveEntity(XSLTErrorHandler *h, const char *publicId, const char *baseURI, const char *systemId)
{
    const char *base = WithoutFileScheme(baseURI && *baseURI ? baseURI : h->document);
    const char *folderEnd;
    size_t folderLength;
    char *path;
    (void)publicId;
    systemId = WithoutFileScheme(systemId);
    if (!systemId || !*systemId)
        return NULL;
    folderEnd = base && systemId[0] != '/' ? strrchr(base, '/') : NULL;
    folderLength = folderEnd ? (size_t)(folderEnd - base) + 1 : 0;
    path = F_Calloc((unsigned)(folderLength + strlen(systemId) + 1), 1, 0);
    memcpy(path, base, folderLength);
    strcpy(path + folderLength, systemId);
    return path;
}
