/*
 * Carries one progress report from a deployment target: the operation label, how many items are
 * done out of the total, and optionally the item just handled.
 */
using System;

namespace GarteBex.Windows.Installer.Deployment;

public sealed class DeploymentProgressEventArgs : EventArgs
{
    public string CurrentItem { get; }
    public string Operation { get; }
    public int Processed { get; }
    public int Total { get; }

    public DeploymentProgressEventArgs(string operation, int processed, int total)
    {
        Operation = operation;
        Processed = processed;
        Total = total;
    }

    /// <summary>
    /// A call with exactly three arguments binds to the other constructor, since C# prefers the
    /// overload without a defaulted parameter; either way CurrentItem stays null when no item is
    /// passed.
    /// </summary>
    public DeploymentProgressEventArgs(
        string operation, 
        int processed, 
        int total,
        string currentItem = null)
    {
        Operation = operation;
        Processed = processed;
        Total = total;
        CurrentItem = currentItem;
    }
}
