using Xunit;

// The tests share the current user's registry settings, the portal's port and the listener's.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
