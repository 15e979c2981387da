using System;
using System.IO;
using Xunit;

// The tests share SbaCcf's singleton and transport, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.SBA.SbaCcf.Tests
{
    /// <summary>
    /// Points Mono's emulated registry (its LocalMachine store) at a new temporary folder when the
    /// run has not set one, before any test touches the registry.
    /// </summary>
    static class TestEnvironment
    {
        static TestEnvironment()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                string dir = Path.Combine(Path.GetTempPath(), "SbaCcfTests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
            }
        }

        public static void Use()
        {
        }
    }
}
