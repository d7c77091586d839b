using System.Windows;
using Cynoria.Core;

namespace Cynoria.UI;

/// <summary>What a tool page may use of the window that shows it.</summary>
public sealed class ToolContext
{
    public required Window Owner { get; init; }
    public required AppSettings Cfg { get; init; }
    /// <summary>Writes the status line under the page.</summary>
    public required Action<string> Status { get; init; }
    /// <summary>Draws the page that is showing again.</summary>
    public required Action Refresh { get; init; }
    /// <summary>Switches to another tool by its id.</summary>
    public required Action<string> Go { get; init; }
}
