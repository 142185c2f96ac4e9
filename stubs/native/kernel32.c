/*
 * Stand-in for Kernel32.dll's high-resolution performance counter as cytaVel's HiPerfTimer
 * uses it (QueryPerformanceCounter, QueryPerformanceFrequency). Windows' counter is replaced
 * by CLOCK_MONOTONIC: the counter is its value in nanoseconds and the frequency is therefore
 * 1e9 ticks per second. Reached through the dllmap in cytaVel.dll.config
 * (stubs/native/native.targets builds it).
 *
 * C# imports (HiPerfTimer.cs):
 *   [DllImport("Kernel32.dll")] bool QueryPerformanceCounter(out long lpPerformanceCount);
 *   [DllImport("Kernel32.dll")] bool QueryPerformanceFrequency(out long lpFrequency);
 * A C# bool return is marshalled as a 4-byte Win32 BOOL (int), "out long" as int64_t*.
 */
#define _POSIX_C_SOURCE 199309L
#include <stdint.h>
#include <stddef.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef int BOOL;

EXPORT BOOL QueryPerformanceCounter(int64_t *lpPerformanceCount)
{
    struct timespec ts;

    if (lpPerformanceCount == NULL)
        return 0;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *lpPerformanceCount = (int64_t)ts.tv_sec * 1000000000LL + (int64_t)ts.tv_nsec;
    return 1;
}

EXPORT BOOL QueryPerformanceFrequency(int64_t *lpFrequency)
{
    if (lpFrequency == NULL)
        return 0;
    *lpFrequency = 1000000000LL;
    return 1;
}
