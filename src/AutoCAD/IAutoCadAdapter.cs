using System.Collections.Generic;

namespace AutocadMcpAi.AutoCAD;

public interface IAutoCadAdapter
{
    string GetConnectionStatus();
    string Execute(string request);

    /// <summary>
    /// Queues a command for AutoCAD to run without making the caller wait for a result.
    /// </summary>
    string ExecuteNoWait(string request);

    /// <summary>
    /// Runs one command and then supplies each entry of answers in list order as the replies to its
    /// prompts.
    /// </summary>
    string ExecuteSequence(string command, IReadOnlyList<string> answers);
}
