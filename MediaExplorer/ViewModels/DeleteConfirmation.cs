namespace MediaExplorer.ViewModels;

/// <summary>Returned by the delete dialog: whether to delete, and whether to remove
/// the same media from sync as well.</summary>
public readonly record struct DeleteConfirmation(bool Accepted, bool RemoveFromSync);
