using Xunit;

// The stand-in server's state file is named by one process-wide environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
