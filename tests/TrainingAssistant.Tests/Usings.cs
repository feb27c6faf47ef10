// The stand-in host keeps the game's state in statics (clock, input, data tree, folders), as the
// game does, so the tests run one at a time.
global using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
