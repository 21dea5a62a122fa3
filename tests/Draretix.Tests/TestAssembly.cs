using Xunit;

// Tests change process-wide state (environment variables such as DRARETIX_DESKTOP_DATA, DISPLAY and XDG_DATA_HOME,
// the shell CA file under the user's data folder, network namespaces): they run one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
