using Xunit;

// The stand-ins share process-wide state (the scene's JPEG variable), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
