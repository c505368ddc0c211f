// The game keeps its level, renderer and window state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
