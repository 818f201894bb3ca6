/* Stand-in for the Windows clipboard: the user32.dll, kernel32.dll and gdi32.dll calls that
   clipboard.exe makes, so that it runs under Mono on Linux (clipboard.exe.config maps them here).
   The clipboard is a folder, CLIPBOARD_DIR or else $TMPDIR/clipboard (/tmp/clipboard), shared by
   all processes: each format is a file named by its decimal id, line n of the file "names" is the
   registered format 0xC000 + n, and the file "lock" is held while a process has it open. */
#include <dirent.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

/* A global memory handle and an enhanced-metafile handle alike: its size and its bytes. */
typedef struct { size_t size; unsigned char bytes[]; } block;

static int lock_fd = -1;

static char *file(char *path, const char *name)
{
    const char *dir = getenv("CLIPBOARD_DIR"), *tmp = getenv("TMPDIR");
    if (dir && *dir) snprintf(path, 4096, "%s", dir);
    else snprintf(path, 4096, "%s/clipboard", tmp && *tmp ? tmp : "/tmp");
    mkdir(path, 0777);
    strncat(path, "/", 4095 - strlen(path));
    strncat(path, name, 4095 - strlen(path));
    return path;
}

static size_t convert(const char *to, const char *from, char *in, size_t size, char *out, size_t room)
{
    iconv_t cd = iconv_open(to, from);
    size_t left = room;
    if (cd == (iconv_t)-1) return 0;
    iconv(cd, &in, &size, &out, &left);
    iconv_close(cd);
    return room - left;
}

/* Opens the list of registered names, locked against other processes; the caller closes it. */
static FILE *names(void)
{
    char path[4096];
    FILE *f = fopen(file(path, "names"), "a+");
    if (f) { flock(fileno(f), LOCK_EX); rewind(f); }
    return f;
}

static int is_format(const char *name) { return *name && strspn(name, "0123456789") == strlen(name); }

void *GlobalAlloc(unsigned flags, size_t bytes)
{
    block *b = calloc(1, sizeof(block) + bytes);
    if (b) b->size = bytes;
    return b;
}
void *GlobalLock(void *memory) { return memory ? ((block *)memory)->bytes : NULL; }
int GlobalUnlock(void *memory) { return 0; }
void *GlobalFree(void *memory) { free(memory); return NULL; }
size_t GlobalSize(void *memory) { return memory ? ((block *)memory)->size : 0; }

void *SetEnhMetaFileBits(unsigned size, const unsigned char *data)
{
    block *b = GlobalAlloc(0, size);
    if (b) memcpy(b->bytes, data, size);
    return b;
}
unsigned GetEnhMetaFileBits(void *metafile, unsigned size, unsigned char *data)
{
    block *b = metafile;
    if (!data) return b->size;
    if (size > b->size) size = b->size;
    memcpy(data, b->bytes, size);
    return size;
}
int DeleteEnhMetaFile(void *metafile) { free(metafile); return 1; }

int OpenClipboard(void *owner)
{
    char path[4096];
    int fd = open(file(path, "lock"), O_RDWR | O_CREAT, 0666);
    if (fd < 0) return 0;
    if (flock(fd, LOCK_EX | LOCK_NB) != 0) { close(fd); return 0; }
    lock_fd = fd;
    return 1;
}
int CloseClipboard(void)
{
    if (lock_fd < 0) return 0;
    close(lock_fd); /* closing releases the lock */
    lock_fd = -1;
    return 1;
}
int EmptyClipboard(void)
{
    char dir[4096], path[4096];
    struct dirent *e;
    DIR *d = opendir(file(dir, ""));
    if (!d) return 0;
    while ((e = readdir(d)) != NULL) if (is_format(e->d_name)) unlink(file(path, e->d_name));
    closedir(d);
    return 1;
}
unsigned EnumClipboardFormats(unsigned format)
{
    char dir[4096];
    unsigned next = 0;
    struct dirent *e;
    DIR *d = opendir(file(dir, ""));
    if (!d) return 0;
    while ((e = readdir(d)) != NULL)
        if (is_format(e->d_name))
        {
            unsigned long id = strtoul(e->d_name, NULL, 10);
            if (id > format && (next == 0 || id < next)) next = (unsigned)id;
        }
    closedir(d);
    return next;
}
/* Stores the handle's bytes under the format and, as the system then owns it, frees the handle. */
void *SetClipboardData(unsigned format, void *data)
{
    char path[4096], name[16];
    block *b = data;
    FILE *f;
    snprintf(name, sizeof name, "%u", format);
    if (!b || !(f = fopen(file(path, name), "wb"))) return NULL;
    fwrite(b->bytes, 1, b->size, f);
    if (fclose(f) != 0) return NULL;
    free(b);
    return data;
}
void *GetClipboardData(unsigned format)
{
    char path[4096], name[16];
    struct stat st;
    block *b = NULL;
    FILE *f;
    snprintf(name, sizeof name, "%u", format);
    if (!(f = fopen(file(path, name), "rb"))) return NULL;
    if (fstat(fileno(f), &st) == 0 && (b = GlobalAlloc(0, st.st_size)) && fread(b->bytes, 1, b->size, f) != b->size) { free(b); b = NULL; }
    fclose(f);
    return b;
}
unsigned RegisterClipboardFormat(const uint16_t *name)
{
    char wanted[1024], line[1024];
    size_t length = 0, n = 0;
    int found = 0;
    FILE *f = names();
    if (!f) return 0;
    while (name[length]) length++;
    wanted[convert("UTF-8", "UTF-16LE", (char *)name, length * 2, wanted, sizeof wanted - 1)] = 0;
    for (; fgets(line, sizeof line, f); n++)
    {
        line[strcspn(line, "\n")] = 0;
        if ((found = strcasecmp(line, wanted) == 0)) break;
    }
    if (!found) { fseek(f, 0, SEEK_END); fprintf(f, "%s\n", wanted); }
    fclose(f);
    return 0xC000 + n;
}
int GetClipboardFormatName(unsigned format, uint16_t *name, int size)
{
    char line[1024];
    size_t n = 0, length = 0;
    FILE *f;
    if (format < 0xC000 || size < 1 || !(f = names())) return 0;
    while (fgets(line, sizeof line, f))
        if (n++ == format - 0xC000)
        {
            line[strcspn(line, "\n")] = 0;
            length = convert("UTF-16LE", "UTF-8", line, strlen(line), (char *)name, (size - 1) * 2) / 2;
            break;
        }
    fclose(f);
    name[length] = 0;
    return (int)length;
}
