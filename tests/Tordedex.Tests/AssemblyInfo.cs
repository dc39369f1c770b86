using Xunit;

// Several tests set process-wide state (HOME, TORDEDEX_FORCE_TIER, shared singletons, loopback
// ports), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
