using Xunit;

// The library keeps process-wide state (substitution file path, user config path, log configuration).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
