using Xunit;

// The plugin holds static state (settings, patches, the frame loop): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
