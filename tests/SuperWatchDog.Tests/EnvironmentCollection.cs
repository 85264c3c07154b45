namespace SuperWatchDog.Tests;

/// <summary>
/// Tests that set process-wide environment variables or use the fixed pipe names run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class EnvironmentCollection
{
    public const string Name = "Process-wide state";
}
