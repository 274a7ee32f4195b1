/* Stand-in for the kernel32.dll file functions that 007's CommonRoutines.FileRoutines calls through P/Invoke
 * (FindFirstFileW, FindNextFileW, FindClose, CreateDirectoryW, RemoveDirectoryW, CreateFileW, DeleteFileW,
 * CloseHandle). Linux has no kernel32; Mono maps the calls here (CyviRel.ReplicationTransport.dll.config, <dllmap>).
 * Paths come as Windows paths: a leading \\?\ is dropped and \ becomes /. Errors are left in errno as the Win32
 * codes the callers read, which Mono's Marshal.GetLastWin32Error returns. A Mono FileStream takes only a handle
 * that Mono opened, so CreateFileW and CloseHandle go through corlib's System.IO.MonoIO (Mono's embedding API,
 * exported by the mono executable). */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct
{
    uint32_t attributes;
    FILETIME creationTime, lastAccessTime, lastWriteTime;
    uint32_t sizeHigh, sizeLow, reserved0, reserved1;
    WCHAR fileName[260];
    WCHAR alternateFileName[14];
} WIN32_FIND_DATAW;

typedef struct { DIR *dir; char *folder; char *pattern; } FindHandle;

#define INVALID_HANDLE ((void *)(intptr_t)-1)

/* Mono's embedding API. */
typedef struct _MonoObject MonoObject;
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_methods(void *klass, void **iter);
extern char *mono_method_full_name(void *method, int signature);
extern void *mono_string_from_utf16(const WCHAR *data);
extern MonoObject *mono_runtime_invoke(void *method, void *obj, void **params, MonoObject **exc);
extern void *mono_object_unbox(MonoObject *obj);

static int Win32Error(int error)
{
    switch (error)
    {
    case EEXIST: return 183;  /* ERROR_ALREADY_EXISTS */
    case ENOENT: return 2;    /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;   /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: return 5; /* ERROR_ACCESS_DENIED */
    case ENOTEMPTY: return 145; /* ERROR_DIR_NOT_EMPTY */
    default: return error;
    }
}

/* The Windows path as a POSIX path in UTF-8. */
static char *PosixPath(const WCHAR *path)
{
    if (path[0] == '\\' && path[1] == '\\' && path[2] == '?' && path[3] == '\\')
        path += 4;
    size_t length = 0;
    while (path[length])
        length++;
    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c == '\\')
            *out++ = '/';
        else if (c < 0x80)
            *out++ = (char)c;
        else if (c < 0x800)
            *out++ = (char)(0xC0 | c >> 6), *out++ = (char)(0x80 | (c & 0x3F));
        else if (c < 0x10000)
            *out++ = (char)(0xE0 | c >> 12), *out++ = (char)(0x80 | (c >> 6 & 0x3F)), *out++ = (char)(0x80 | (c & 0x3F));
        else
            *out++ = (char)(0xF0 | c >> 18), *out++ = (char)(0x80 | (c >> 12 & 0x3F)),
            *out++ = (char)(0x80 | (c >> 6 & 0x3F)), *out++ = (char)(0x80 | (c & 0x3F));
    }
    *out = 0;
    return result;
}

/* A name matched against a Windows pattern: * and ?, and *.* matches every name. */
static int Matches(const char *pattern, const char *name)
{
    if (strcmp(pattern, "*.*") == 0)
        return 1;
    if (*pattern == 0)
        return *name == 0;
    if (*pattern == '*')
        return Matches(pattern + 1, name) || (*name && Matches(pattern, name + 1));
    return *name && (*pattern == '?' || *pattern == *name) && Matches(pattern + 1, name + 1);
}

static FILETIME FileTime(struct timespec time)
{
    uint64_t ticks = ((uint64_t)time.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)time.tv_nsec / 100;
    FILETIME result = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return result;
}

static void Fill(const char *folder, const char *name, WIN32_FIND_DATAW *data)
{
    struct stat info;
    size_t length = strlen(folder) + strlen(name) + 2;
    char *path = malloc(length);
    strcpy(path, folder);
    strcat(path, "/");
    strcat(path, name);
    memset(data, 0, sizeof(*data));
    if (stat(path, &info) == 0)
    {
        data->attributes = S_ISDIR(info.st_mode) ? 0x10 : 0x80;
        data->creationTime = FileTime(info.st_ctim);
        data->lastAccessTime = FileTime(info.st_atim);
        data->lastWriteTime = FileTime(info.st_mtim);
        data->sizeHigh = (uint32_t)((uint64_t)info.st_size >> 32);
        data->sizeLow = (uint32_t)info.st_size;
    }
    free(path);
    /* The name in UTF-16. */
    const unsigned char *in = (const unsigned char *)name;
    for (int i = 0; *in && i < 259; i++)
    {
        uint32_t c = *in++;
        if (c >= 0xF0)
            c = (c & 0x07) << 18 | (in[0] & 0x3F) << 12 | (in[1] & 0x3F) << 6 | (in[2] & 0x3F), in += 3;
        else if (c >= 0xE0)
            c = (c & 0x0F) << 12 | (in[0] & 0x3F) << 6 | (in[1] & 0x3F), in += 2;
        else if (c >= 0xC0)
            c = (c & 0x1F) << 6 | (in[0] & 0x3F), in += 1;
        if (c >= 0x10000 && i < 258)
            data->fileName[i++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)), c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        data->fileName[i] = (WCHAR)c;
    }
}

int FindNextFileW(void *handle, WIN32_FIND_DATAW *data)
{
    FindHandle *find = handle;
    struct dirent *entry;
    while ((entry = readdir(find->dir)) != NULL)
        if (Matches(find->pattern, entry->d_name))
        {
            Fill(find->folder, entry->d_name, data);
            return 1;
        }
    errno = 18; /* ERROR_NO_MORE_FILES */
    return 0;
}

int FindClose(void *handle)
{
    FindHandle *find = handle;
    if (handle == INVALID_HANDLE || handle == NULL)
        return 0;
    closedir(find->dir);
    free(find->folder);
    free(find->pattern);
    free(find);
    return 1;
}

/* Lists the folder of the pattern's last part: the first entry that matches, or INVALID_HANDLE. */
void *FindFirstFileW(const WCHAR *fileName, WIN32_FIND_DATAW *data)
{
    char *path = PosixPath(fileName), *slash = strrchr(path, '/');
    FindHandle *find = calloc(1, sizeof(FindHandle));
    find->pattern = strdup(slash ? slash + 1 : path);
    if (slash)
        slash[slash == path ? 1 : 0] = 0;
    find->folder = strdup(slash ? path : ".");
    free(path);
    find->dir = *find->pattern ? opendir(find->folder) : NULL;
    if (find->dir == NULL)
    {
        int error = *find->pattern ? Win32Error(errno == ENOENT ? ENOTDIR : errno) : 2;
        free(find->folder);
        free(find->pattern);
        free(find);
        errno = error;
        return INVALID_HANDLE;
    }
    if (!FindNextFileW(find, data))
    {
        FindClose(find);
        errno = 2;
        return INVALID_HANDLE;
    }
    return find;
}

int CreateDirectoryW(const WCHAR *directoryName, void *securityAttributes)
{
    char *path = PosixPath(directoryName);
    int result = mkdir(path, 0777) == 0;
    int error = errno;
    (void)securityAttributes;
    free(path);
    if (!result)
        errno = Win32Error(error == ENOENT ? ENOTDIR : error);
    return result;
}

int RemoveDirectoryW(const WCHAR *directoryName)
{
    char *path = PosixPath(directoryName);
    int result = rmdir(path) == 0;
    int error = errno;
    free(path);
    if (!result)
        errno = Win32Error(error);
    return result;
}

int DeleteFileW(const WCHAR *fileName)
{
    char *path = PosixPath(fileName);
    int result = unlink(path) == 0;
    int error = errno;
    free(path);
    if (!result)
        errno = Win32Error(error);
    return result;
}

/* The method of System.IO.MonoIO whose full name starts with the signature given. */
static void *MonoIOMethod(const char *signature)
{
    void *klass = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"), *iter = NULL, *method;
    while ((method = mono_class_get_methods(klass, &iter)) != NULL)
    {
        char *name = mono_method_full_name(method, 1);
        int found = strncmp(name, signature, strlen(signature)) == 0;
        free(name);
        if (found)
            return method;
    }
    return NULL;
}

void *CreateFileW(const WCHAR *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flags, void *templateFile)
{
    static void *open;
    const WCHAR *in = fileName;
    size_t length = 0;
    while (fileName[length])
        length++;
    WCHAR *path = malloc((length + 1) * sizeof(WCHAR)), *out = path;
    (void)shareMode; (void)securityAttributes; (void)flags; (void)templateFile;
    if (in[0] == '\\' && in[1] == '\\' && in[2] == '?' && in[3] == '\\')
        in += 4;
    for (; *in; in++)
        *out++ = *in == '\\' ? '/' : *in;
    *out = 0;
    if (open == NULL)
        open = MonoIOMethod("System.IO.MonoIO:Open (string,");
    /* CREATE_ALWAYS (2) and OPEN_EXISTING (3) are FileMode.Create and FileMode.Open; POSIX has no share modes,
     * so the file is shared for reading, writing and deleting (FileShare.ReadWrite | Delete). */
    int32_t mode = (int32_t)creationDisposition, share = 7, options = 0, error = 0;
    int32_t access = (desiredAccess & 0x80000000u ? 1 : 0) | (desiredAccess & 0x40000000u ? 2 : 0);
    void *params[] = { mono_string_from_utf16(path), &mode, &access, &share, &options, &error };
    MonoObject *exception = NULL, *result = mono_runtime_invoke(open, NULL, params, &exception);
    free(path);
    void *handle = exception || !result ? INVALID_HANDLE : *(void **)mono_object_unbox(result);
    if (handle == INVALID_HANDLE)
        errno = error ? error : 5;
    return handle;
}

void CloseHandle(void *handle)
{
    static void *close;
    int32_t error = 0;
    void *params[] = { &handle, &error };
    MonoObject *exception = NULL;
    if (close == NULL)
        close = MonoIOMethod("System.IO.MonoIO:Close (intptr,");
    mono_runtime_invoke(close, NULL, params, &exception);
    if (error)
        errno = error;
}
