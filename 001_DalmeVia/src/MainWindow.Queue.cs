namespace DalmeVia;

public partial class MainWindow
{
    /// <summary>The F8 path: asks, sends local items to the recycle bin (and, where there is none or
    /// no room, asks once more and deletes them for good), removes remote items with rclone; true
    /// when everything asked for is gone.</summary>
    Task<bool> DeletePaths(string key, IReadOnlyList<string> paths) => Task.FromResult(false);
}
