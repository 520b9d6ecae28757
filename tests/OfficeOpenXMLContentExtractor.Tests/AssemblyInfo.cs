using Xunit;

// The plug-in keeps one context, its settings and the timeout in static fields, as its native
// host expects one caller at a time: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
