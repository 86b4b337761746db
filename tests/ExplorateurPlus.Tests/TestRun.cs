// The program keeps its language and some ports in static state: the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
