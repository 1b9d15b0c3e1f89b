using Xunit;

// The program keeps its language, driver tables and connection in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
