using Xunit;

// The stand-in engine and game are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
