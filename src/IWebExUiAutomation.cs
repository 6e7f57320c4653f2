using System.Threading.Tasks;

namespace WebexPlugin
{
    /// <summary>
    /// Answers the conferencing client's dialogs after a leave or share command.
    /// </summary>
    public interface IWebExUiAutomation
    {
        Task AnswerLeaveDialog();
        Task AnswerShareDialog();
    }
}
