// The tests share local servers, network namespaces, process-wide environment variables and the
// program's static services, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
