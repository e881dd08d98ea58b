/*
 * Gives each thread its own Random, created on first use with a seed drawn from one shared Random
 * under a lock, so threads get independent sequences without locking on every call.
 */
namespace TebexPlus;

using System;
using System.Threading;

/// <summary>
/// Thread-static Random, seeded from a shared global instance.
/// </summary>
public static class RandomGen2
{
    private static readonly Random _global = new Random();


    /// <summary>
    /// Each thread sees its own copy, which is null until that thread first calls Next or
    /// NextDouble.
    /// </summary>
    [ThreadStatic] private static Random _local;

    public static int Next(int min, int max)
    {
        var inst = _local;
        if (inst == null)
        {
            int seed;
            lock (_global)
            {
                seed = _global.Next();
            }

            _local = inst = new Random(seed);
        }

        return inst.Next(min, max);
    }

    public static double NextDouble()
    {
        var inst = _local;
        if (inst == null)
        {
            int seed;
            lock (_global)
            {
                seed = _global.Next();
            }

            _local = inst = new Random(seed);
        }

        return inst.NextDouble();
    }
}
