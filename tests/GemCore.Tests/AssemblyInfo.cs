using Xunit;

// The engine stand-in has static state (objects, time, input, scenes): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
