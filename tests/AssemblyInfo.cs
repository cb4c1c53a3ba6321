using Xunit;

// The plug-ins keep their state in statics, as a game's plug-ins do, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
