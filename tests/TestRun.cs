using Xunit;

// The stand-in's model registry, telemetry and the settings folders (XDG_* variables) are shared by
// the whole process, so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
