using System.Runtime.CompilerServices;
using Xunit;

// Tests share AppPaths' static tenant and folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoBoothClient.Tests;

/// <summary>
/// Points LocalApplicationData (and so AppPaths.LocalAppDataRoot) at a temporary folder before any
/// test touches AppPaths, so tests never write into the real profile.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "PhotoBoothClient.Tests." + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }
}
