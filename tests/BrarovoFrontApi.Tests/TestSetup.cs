using Xunit;

// The plug-in talks to the one static host behind PluginContext, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
