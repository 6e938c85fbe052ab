/* Stand-in for Windows' virtual disk service (virtdisk.dll), the kernel32 and advapi32 calls of the
 * disk tool and, built with -DDISKPART, diskpart.exe. It is not Windows: the working folder is the
 * stand-in machine.
 *   A disk file is a text file: maximum=<bytes>, then partition=1 and label=<label>.
 *   Attached disk N is the file "\\.\PhysicalDriveN": the disk file's path, then its drive letter.
 *   Drive X is the folder "X:\" and the entries named "X:\..."; while the disk has no letter, its
 *   files wait in the folder "<disk file>.volume". */
#include <errno.h>
#include <dirent.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define PHYS "\\\\.\\PhysicalDrive%d"

extern char **environ;

typedef struct { unsigned long long max; int part; char label[256]; } vdisk;

static int exists(const char *p) { struct stat st; return stat(p, &st) == 0; }

static int run(const char *a, const char *b, const char *c)
{
    char *argv[] = { (char *)a, (char *)b, (char *)c, NULL };
    pid_t pid; int st;
    if (posix_spawnp(&pid, a, NULL, NULL, argv, environ) != 0 || waitpid(pid, &st, 0) < 0) return -1;
    return WIFEXITED(st) ? WEXITSTATUS(st) : -1;
}

/* rename, or mv where the disk file and the working folder lie on two file systems */
static int move(const char *from, const char *to)
{
    if (rename(from, to) == 0) return 0;
    return errno == EXDEV ? run("mv", from, to) : -1;
}

static int read_vd(const char *vhd, vdisk *v)
{
    char line[512];
    FILE *f = fopen(vhd, "r");
    memset(v, 0, sizeof *v);
    if (!f) return -1;
    while (fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "maximum=", 8)) v->max = strtoull(line + 8, NULL, 10);
        else if (!strncmp(line, "partition=", 10)) v->part = atoi(line + 10);
        else if (!strncmp(line, "label=", 6)) snprintf(v->label, sizeof v->label, "%s", line + 6);
    }
    fclose(f);
    return 0;
}

static int write_vd(const char *vhd, const vdisk *v)
{
    FILE *f = fopen(vhd, "w");
    if (!f) return -1;
    fprintf(f, "maximum=%llu\n", v->max);
    if (v->part) fprintf(f, "partition=%d\n", v->part);
    if (v->label[0]) fprintf(f, "label=%s\n", v->label);
    return fclose(f);
}

/* Reads attached disk n: the disk file's path and its letter (0 for none). */
static int read_disk(int n, char *vhd, size_t size, char *letter)
{
    char name[64], line[4096];
    FILE *f;
    snprintf(name, sizeof name, PHYS, n);
    if (!(f = fopen(name, "r"))) return -1;
    *letter = 0;
    if (!fgets(line, sizeof line, f)) line[0] = 0;
    line[strcspn(line, "\r\n")] = 0;
    snprintf(vhd, size, "%s", line);
    if (fgets(line, sizeof line, f)) *letter = line[0];
    fclose(f);
    return 0;
}

static int write_disk(int n, const char *vhd, char letter)
{
    char name[64];
    FILE *f;
    snprintf(name, sizeof name, PHYS, n);
    if (!(f = fopen(name, "w"))) return -1;
    fprintf(f, "%s\n", vhd);
    if (letter) fprintf(f, "%c\n", letter);
    return fclose(f);
}

/* The number of the disk that vhd is attached as, or -1. */
static int disk_of(const char *vhd, char *letter)
{
    char path[4096];
    for (int n = 1; n < 100; n++)
        if (read_disk(n, path, sizeof path, letter) == 0 && !strcmp(path, vhd)) return n;
    return -1;
}

static int attach(const char *vhd)
{
    char letter, name[64];
    int n = disk_of(vhd, &letter);
    if (n >= 0) return n;
    for (n = 1; ; n++)
    {
        snprintf(name, sizeof name, PHYS, n);
        if (!exists(name)) return write_disk(n, vhd, 0) == 0 ? n : -1;
    }
}

/* Gives attached disk n the letter l: its files come back from <vhd>.volume to "l:\". */
static int assign(int n, const char *vhd, char l)
{
    char drive[4] = { l, ':', '\\', 0 }, from[4352], to[4352], vol[4160];
    struct dirent *e;
    DIR *d;
    if (exists(drive) || mkdir(drive, 0755) != 0) return -1;
    snprintf(vol, sizeof vol, "%s.volume", vhd);
    if ((d = opendir(vol)))
    {
        while ((e = readdir(d)))
        {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(from, sizeof from, "%s/%s", vol, e->d_name);
            snprintf(to, sizeof to, "%s%s", drive, e->d_name);
            move(from, to);
        }
        closedir(d);
        rmdir(vol);
    }
    return write_disk(n, vhd, l);
}

/* Detaches vhd: the files of its drive move to <vhd>.volume and the drive goes. */
static int detach(const char *vhd)
{
    char letter, drive[4], name[64], to[4352], vol[4160];
    struct dirent *e;
    DIR *d;
    int n = disk_of(vhd, &letter);
    if (n < 0) return -1;
    if (letter)
    {
        snprintf(drive, sizeof drive, "%c:\\", letter);
        snprintf(vol, sizeof vol, "%s.volume", vhd);
        mkdir(vol, 0755);
        if ((d = opendir(".")))
        {
            while ((e = readdir(d)))
            {
                if (strncmp(e->d_name, drive, 3) || !e->d_name[3]) continue;
                snprintf(to, sizeof to, "%s/%s", vol, e->d_name + 3);
                move(e->d_name, to);
            }
            closedir(d);
        }
        rmdir(drive);
    }
    snprintf(name, sizeof name, PHYS, n);
    return unlink(name);
}

static int create(const char *vhd, unsigned long long max)
{
    vdisk v = { max, 0, "" };
    if (exists(vhd)) return 80; /* ERROR_FILE_EXISTS */
    return write_vd(vhd, &v) == 0 ? 0 : 3; /* ERROR_PATH_NOT_FOUND */
}

/* ---------------- virtdisk.dll, kernel32.dll, advapi32.dll ---------------- */

/* A handle is the disk file's path in UTF-8. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0, o = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

int CreateVirtualDisk(void *type, const uint16_t *path, int access, void *sd, int flags,
    uint32_t providerFlags, const uint8_t *parameters, void *overlapped, char **handle)
{
    unsigned long long max;
    char *vhd = utf8(path);
    memcpy(&max, parameters + 24, sizeof max); /* CREATE_VIRTUAL_DISK_PARAMETERS v2 MaximumSize */
    int rc = create(vhd, max);
    if (rc != 0) { free(vhd); return rc; }
    *handle = vhd;
    return 0;
}

int OpenVirtualDisk(void *type, const uint16_t *path, int access, int flags, void *parameters, char **handle)
{
    char *vhd = utf8(path);
    if (!exists(vhd)) { free(vhd); return 2; } /* ERROR_FILE_NOT_FOUND */
    *handle = vhd;
    return 0;
}

int AttachVirtualDisk(char *handle, void *sd, int flags, uint32_t providerFlags, void *parameters, void *overlapped)
{
    return attach(handle) < 0 ? 5 : 0; /* ERROR_ACCESS_DENIED */
}

int DetachVirtualDisk(char *handle, int flags, uint32_t providerFlags)
{
    return detach(handle) == 0 ? 0 : 1167; /* ERROR_DEVICE_NOT_CONNECTED */
}

int GetVirtualDiskPhysicalPath(char *handle, int *sizeBytes, uint16_t *path)
{
    char letter, name[64];
    int n = disk_of(handle, &letter), len;
    if (n < 0) return 1167;
    len = snprintf(name, sizeof name, PHYS, n);
    if (*sizeBytes < (len + 1) * 2) { *sizeBytes = (len + 1) * 2; return 122; } /* ERROR_INSUFFICIENT_BUFFER */
    for (int i = 0; i <= len; i++) path[i] = (unsigned char)name[i];
    return 0;
}

/* The stand-in machine's OEM code page is UTF-8, so diskpart scripts and file names agree. */
unsigned GetOEMCP(void) { return 65001; }

void *GetCurrentProcess(void) { return (void *)-1; }

int CloseHandle(void *handle)
{
    if (handle != (void *)-1) free(handle);
    return 1;
}

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    *token = strdup("token");
    return 1;
}

int LookupPrivilegeValue(const uint16_t *system, const uint16_t *name, int64_t *luid)
{
    *luid = 0;
    return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, void *state, int len, void *prev, void *retLen)
{
    return 1;
}

/* ---------------- diskpart.exe /s <script> ---------------- */
#ifdef DISKPART

/* Does one script line; returns 0, or 1 when it fails. */
static int command(const char *line, char *vhd, int *disk, int *part)
{
    char arg[4096], letter, vol[4160];
    unsigned long long mb;
    vdisk v;
    if (sscanf(line, "create vdisk file=\"%4095[^\"]\" maximum=%llu", arg, &mb) == 2)
    {
        if (create(arg, mb * 1024 * 1024) != 0) return 1;
        strcpy(vhd, arg); *disk = -1; *part = -1;
        return 0;
    }
    if (sscanf(line, "select vdisk file=\"%4095[^\"]\"", arg) == 1)
    {
        if (!exists(arg)) return 1;
        strcpy(vhd, arg); *disk = disk_of(vhd, &letter); *part = -1;
        return 0;
    }
    if (!strcmp(line, "attach vdisk")) return !vhd[0] || (*disk = attach(vhd)) < 0;
    if (!strcmp(line, "detach vdisk"))
    {
        if (!vhd[0] || detach(vhd) != 0) return 1;
        *disk = -1; *part = -1;
        return 0;
    }
    if (sscanf(line, "select disk %d", disk) == 1)
    {
        *part = -1;
        if (read_disk(*disk, vhd, 4096, &letter) == 0) return 0;
        *disk = -1;
        return 1;
    }
    if (!strncmp(line, "attributes disk ", 16) || !strncmp(line, "online disk", 11)) return *disk < 0;
    if (!strcmp(line, "create partition primary"))
    {
        if (*disk < 0 || read_vd(vhd, &v) != 0 || v.part) return 1;
        v.part = *part = 1;
        return write_vd(vhd, &v) != 0;
    }
    if (sscanf(line, "format fs=ntfs quick label=\"%255[^\"]\"", arg) == 1)
    {
        if (*part < 0 || read_vd(vhd, &v) != 0) return 1;
        snprintf(vol, sizeof vol, "%s.volume", vhd);
        run("rm", "-rf", vol);
        snprintf(v.label, sizeof v.label, "%s", arg);
        return write_vd(vhd, &v) != 0;
    }
    if (sscanf(line, "select partition %d", part) == 1)
    {
        if (*disk >= 0 && read_vd(vhd, &v) == 0 && v.part == *part) return 0;
        *part = -1;
        return 1;
    }
    if (sscanf(line, "assign letter=%c", &letter) == 1)
        return *part < 0 || assign(*disk, vhd, letter) != 0;
    return 1;
}

int main(int argc, char **argv)
{
    char line[4096], vhd[4096] = "";
    int disk = -1, part = -1;
    FILE *f;
    if (argc < 3 || strcmp(argv[1], "/s") || !(f = fopen(argv[2], "r")))
    {
        fprintf(stderr, "usage: diskpart /s <script>\n");
        return 1;
    }
    while (fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0]) continue;
        if (!strcmp(line, "exit")) break;
        if (command(line, vhd, &disk, &part) == 0) printf("DiskPart: %s: done\n", line);
        else if (strstr(line, " noerr")) printf("DiskPart: %s: failed, noerr\n", line);
        else
        {
            printf("DiskPart has encountered an error: %s\n", line);
            return 1;
        }
    }
    return 0;
}
#endif
