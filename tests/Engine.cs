// Every test starts a fresh stand-in engine; the engine is static, so tests run one at a time.
using System;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class EngineTest : IDisposable
{
    protected EngineTest()
    {
        UnityHost.Start();
        UnityHost.LogWriter = null;
    }

    public virtual void Dispose() => Assert.Empty(UnityHost.Exceptions);
}
