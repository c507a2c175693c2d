// The engine stand-in is one static world (EngineLoop), so the tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
