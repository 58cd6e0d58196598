// Stand-in for the maker's Sellaro.Utility package: only the members the library calls.
using System.Runtime.CompilerServices;

namespace Sellaro.Utility;

public static class TaskExtensions
{
    public static ConfiguredTaskAwaitable AnyContext(this Task task)
    {
        return task.ConfigureAwait(false);
    }
}
