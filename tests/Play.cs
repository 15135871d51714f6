using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using Xunit;

// The tests share the engine's static scene and the fixed port 6062.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    public static void Frames(int count, params string[] keys)
    {
        Input.Hold(keys);
        for (int i = 0; i < count; i++)
            Engine.Step(1f / 60f);
        Input.Hold();
    }

    /// <summary>Steps frames, giving the network a moment between them, until done; fails after ten seconds.</summary>
    public static void Until(Func<bool> done, params string[] keys)
    {
        Input.Hold(keys);
        bool reached;
        for (var watch = Stopwatch.StartNew(); !(reached = done()) && watch.ElapsedMilliseconds < 10000; Thread.Sleep(1))
            Engine.Step(1f / 60f);
        Input.Hold();
        Assert.True(reached, "timed out");
    }
}
