namespace Cynoria.Core;

/// <summary>
/// Where a date was sourced from.
/// </summary>
public enum DateSource
{
    /// <summary>
    /// Zero default means no date origin was recorded.
    /// </summary>
    None = 0,
    Declared,
    RegistryKey,
    InstallFolder,
    ProgramFile,
}
