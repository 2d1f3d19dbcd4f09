using Xunit;

// The tests share one service, its ports and its settings files: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
