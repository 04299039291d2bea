using Xunit;

// The macOS stand-in, the host stand-in and the ignore lists are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
