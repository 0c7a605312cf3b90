/* Stand-in for the Windows kernel32 memory calls that Online Workshops makes on its own process, for Linux:
 * VirtualQuery from /proc/self/maps, Read/WriteProcessMemory through process_vm_readv/writev on the own pid
 * (they fail cleanly on unmapped or, for writes, unwritable memory), VirtualProtect through mprotect. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/uio.h>

typedef struct {
    void *BaseAddress;
    void *AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State;
    uint32_t Protect;
    uint32_t Type;
} MEMORY_BASIC_INFORMATION;

#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_MAPPED 0x40000
#define PAGE_NOACCESS 0x01
#define PAGE_READONLY 0x02
#define PAGE_READWRITE 0x04
#define PAGE_EXECUTE 0x10
#define PAGE_EXECUTE_READ 0x20
#define PAGE_EXECUTE_READWRITE 0x40

static const uint64_t UserTop = 0x7FFFFFFEFFFFULL;

static uint32_t to_protect(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (x)
        return w ? PAGE_EXECUTE_READWRITE : r ? PAGE_EXECUTE_READ : PAGE_EXECUTE;
    return w ? PAGE_READWRITE : r ? PAGE_READONLY : PAGE_NOACCESS;
}

static int to_prot(uint32_t protect)
{
    switch (protect) {
    case PAGE_READONLY: return PROT_READ;
    case PAGE_READWRITE: return PROT_READ | PROT_WRITE;
    case PAGE_EXECUTE: return PROT_EXEC;
    case PAGE_EXECUTE_READ: return PROT_READ | PROT_EXEC;
    case PAGE_EXECUTE_READWRITE: return PROT_READ | PROT_WRITE | PROT_EXEC;
    default: return PROT_NONE;
    }
}

/* the mapping that holds addr, or the free gap before the next one */
size_t VirtualQuery(const void *address, MEMORY_BASIC_INFORMATION *info, size_t length)
{
    unsigned long a = (unsigned long)(uintptr_t)address, gap = 0;
    char line[512], perms[8];
    unsigned long lo, hi = 0, inode;
    FILE *maps;

    if (length < sizeof(*info) || a > UserTop || !(maps = fopen("/proc/self/maps", "r")))
        return 0;
    memset(info, 0, sizeof(*info));
    a &= ~(unsigned long)(getpagesize() - 1);
    while (fgets(line, sizeof line, maps)) {
        if (sscanf(line, "%lx-%lx %7s %*s %*s %lu", &lo, &hi, perms, &inode) != 4)
            continue;
        if (hi <= a) {
            gap = hi;
            continue;
        }
        if (lo > a) {
            hi = lo;
            break;
        }
        fclose(maps);
        info->BaseAddress = (void *)(uintptr_t)a;
        info->AllocationBase = (void *)(uintptr_t)lo;
        info->AllocationProtect = info->Protect = to_protect(perms);
        info->RegionSize = hi - a;
        info->State = MEM_COMMIT;
        info->Type = inode == 0 ? MEM_PRIVATE : MEM_MAPPED;
        return sizeof(*info);
    }
    fclose(maps);
    if (hi <= a)
        hi = UserTop + 1;
    info->BaseAddress = (void *)(uintptr_t)a;
    info->AllocationBase = (void *)(uintptr_t)gap;
    info->RegionSize = hi - a;
    info->State = MEM_FREE;
    info->Protect = PAGE_NOACCESS;
    return sizeof(*info);
}

int VirtualProtect(void *address, size_t size, uint32_t protect, uint32_t *old)
{
    MEMORY_BASIC_INFORMATION info;
    uintptr_t page = (uintptr_t)address & ~(uintptr_t)(getpagesize() - 1);

    if (!VirtualQuery(address, &info, sizeof info) || info.State != MEM_COMMIT)
        return 0;
    *old = info.Protect;
    return mprotect((void *)page, (uintptr_t)address + size - page, to_prot(protect)) == 0;
}

static int copy(int write, void *remote, void *local, size_t size, size_t *done)
{
    struct iovec l = { local, size }, r = { remote, size };
    ssize_t n = write ? process_vm_writev(getpid(), &l, 1, &r, 1, 0) : process_vm_readv(getpid(), &l, 1, &r, 1, 0);
    if (done)
        *done = n < 0 ? 0 : (size_t)n;
    return n == (ssize_t)size;
}

int ReadProcessMemory(void *process, void *address, void *buffer, size_t size, size_t *read)
{
    (void)process;
    return copy(0, address, buffer, size, read);
}

int WriteProcessMemory(void *process, void *address, void *buffer, size_t size, size_t *written)
{
    (void)process;
    return copy(1, address, buffer, size, written);
}

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}
