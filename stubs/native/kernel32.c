/* Stand-in for the Windows kernel32 functions that CodeTrack's tested code reaches under Mono on Linux
   (CodeTrack.Common.Communication.UnsafeNativeMethods, CodeTrack.Data.UnsafeNativeMethods).
   Only the calls CodeTrack makes; built by the test project with gcc and mapped by dllmap.config. */
#include <stdint.h>
#include <string.h>
#include <unistd.h>

void RtlMoveMemory(void *dest, const void *src, uint32_t count)
{
    memmove(dest, src, count);
}

typedef struct
{
    int32_t dwOemId;
    int32_t dwPageSize;
    void *lpMinimumApplicationAddress;
    void *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    int32_t dwNumberOfProcessors;
    int32_t dwProcessorType;
    int32_t dwAllocationGranularity;
    int16_t wProcessorLevel;
    int16_t wProcessorRevision;
} SYSTEM_INFO;

void GetSystemInfo(SYSTEM_INFO *info)
{
    long page = sysconf(_SC_PAGESIZE);
    long cpus = sysconf(_SC_NPROCESSORS_ONLN);
    memset(info, 0, sizeof(*info));
    info->dwPageSize = (int32_t)page;
    info->dwAllocationGranularity = (int32_t)page;
    info->dwNumberOfProcessors = (int32_t)cpus;
    info->dwActiveProcessorMask = cpus >= 64 ? ~(uintptr_t)0 : (((uintptr_t)1 << cpus) - 1);
    info->lpMinimumApplicationAddress = (void *)(uintptr_t)page;
    info->lpMaximumApplicationAddress = (void *)(uintptr_t)0x7fffffffffff;
}
