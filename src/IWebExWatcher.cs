using System.Diagnostics;

namespace WebexPlugin
{
    /// <summary>
    /// What the UI Automation needs of the watcher: the conferencing client's process.
    /// </summary>
    public interface IWebExWatcher
    {
        Process WebExProcess { get; }
    }
}
