// Loc and License hold static state, so tests never run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
