// The programs keep their state in statics (Program.SQL, the registry, the running object table),
// so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
