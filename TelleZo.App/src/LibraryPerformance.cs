/*
 * Records the worst-case durations and counts of library work when TELLEZO_PLAYBACK_LOG is set to
 * a non-blank value. Callers either pass a ReadStart timestamp to ReadEntered, or dispose a
 * Measure scope around the work. When logging is off the start timestamp is 0, which every
 * recording path skips. All state is static and updated without locks, and Snapshot reports it in
 * milliseconds.
 */
using System;
using System.Diagnostics;

namespace TelleZo.App;

internal static class LibraryPerformance
{
    private static readonly bool Enabled=!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TELLEZO_PLAYBACK_LOG"));
    private static long readWaitMax;
    private static long uiMax;
    private static long cacheMax;
    private static long analyzerMax;
    private static long cacheCount;
    private static long analyzerCount;

    private static void Max(ref long target,long value)
    {
        long observed;
        // Retries until the stored maximum is at least the new value, so a racing smaller value
        // never lowers a larger one already written.
        do{observed=Volatile.Read(ref target);if(value<=observed)return;}
        while(Interlocked.CompareExchange(ref target,value,observed)!=observed);
    }

    public static long ReadStart()=>Enabled?Stopwatch.GetTimestamp():0;

    public static void ReadEntered(long start)
    {
        if(start!=0)Max(ref readWaitMax,Stopwatch.GetTimestamp()-start);
    }

    public static Scope Measure(int kind)=>new(kind,Enabled?Stopwatch.GetTimestamp():0);

    public readonly struct Scope(int kind,long start):IDisposable
    {
        public void Dispose()
        {
            if(start==0)return;
            long elapsed=Stopwatch.GetTimestamp()-start;
            // Kind 0 is UI commit time and is not counted. Kind 1 is a cache refresh, and any
            // other kind falls through to analyzer reconcile; both of those are also counted.
            if(kind==0)Max(ref uiMax,elapsed);
            else if(kind==1)
            {
                Max(ref cacheMax,elapsed);
                Interlocked.Increment(ref cacheCount);
            }
            else
            {
                Max(ref analyzerMax,elapsed);
                Interlocked.Increment(ref analyzerCount);
            }
        }
    }

    /// <summary>
    /// Tick values convert as ticks*1000/Frequency, so 20,000 ticks at a 10 MHz stopwatch frequency
    /// report 2 ms.
    /// </summary>
    public static object Snapshot()=>new
    {
        read_wait_max_ms=Volatile.Read(ref readWaitMax)*1000.0/Stopwatch.Frequency,
        ui_commit_max_ms=Volatile.Read(ref uiMax)*1000.0/Stopwatch.Frequency,
        cache_refresh_max_ms=Volatile.Read(ref cacheMax)*1000.0/Stopwatch.Frequency,
        cache_refreshes=Volatile.Read(ref cacheCount),
        analyzer_reconcile_max_ms=Volatile.Read(ref analyzerMax)*1000.0/Stopwatch.Frequency,
        analyzer_reconciles=Volatile.Read(ref analyzerCount)
    };
}
