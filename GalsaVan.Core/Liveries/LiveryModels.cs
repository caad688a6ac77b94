namespace GalsaVan.Core.Liveries;

/// <summary>
/// Describes what currently occupies a livery's target path.
/// </summary>
public enum FolderKind
{
    /// <summary>Nothing there.</summary>
    Missing,
    /// <summary>A real directory.</summary>
    Folder,
    /// <summary>A link to another folder.</summary>
    Link,
}

public enum LiveryActionKind
{
    /// <summary>
    /// Installed and current: nothing to do.
    /// </summary>
    UpToDate,
    /// <summary>Nothing of ours there: create and record.</summary>
    Install,
    /// <summary>A folder we did not create is in the way and gets replaced.</summary>
    InstallReplacingForeign,
    /// <summary>A link is in the way: writing through it would edit an install in another folder.</summary>
    BlockedByLink,
    /// <summary>
    /// Ours and no longer wanted: delete from disk and drop the record.
    /// </summary>
    Remove,
    /// <summary>Gone from disk already: just drop the record.</summary>
    Forget,
}
