namespace Cynoria.Core;

/// <summary>
/// Which of the four sources the date used — printed beside it so a user
/// reading "2024-03-10" knows whether a publisher wrote that, or whether it
/// is an estimate pointing at something else on the disk.
/// </summary>
public enum DateSource
{
    /// <summary>
    /// Zero default means no date origin was recorded: nothing else pointed anywhere sensible.
    /// </summary>
    None = 0,
    /// <summary>The installer wrote it into InstallDate itself.</summary>
    Declared,
    /// <summary>When Windows last wrote this uninstall entry.</summary>
    RegistryKey,
    /// <summary>The folder the program lives in was created on or about then.</summary>
    InstallFolder,
    /// <summary>The program file named by the entry was created on or about then.</summary>
    ProgramFile,
}
