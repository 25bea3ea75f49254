using Xunit;

// The program's services live in one static ServiceLocator, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
