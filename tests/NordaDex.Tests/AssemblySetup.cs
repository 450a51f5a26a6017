using Xunit;

// The code under test keeps global state (ServiceLocator, Logger, MetricsCollector, the registry),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
