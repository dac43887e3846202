/*
 * Moves a batch of files and folders to the Recycle Bin through a single shell IFileOperation and
 * reports each path's outcome in a BinResult. SendMany starts an STA thread, waits for it, and
 * turns any exception from that thread into a Failed entry. Perform queues one DeleteItem per
 * existing path, runs the operation and then decides the overall outcome. The Sink object fills
 * the same BinResult while the shell runs, sorting each item into Recycled, PastBin, Failed or
 * NoRoom. It also sends progress and passes cancellation back to the shell through its return
 * codes.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace DalmeVia.Core;

/// <summary>
/// Sends paths to the Windows Recycle Bin through the shell's IFileOperation, all of
/// them in one operation, on a dedicated STA thread.
/// </summary>
public static class RecycleBin
{
    /// <summary>
    /// Standard shell operation flags. FOF_WANTNUKEWARNING makes the shell report items that cannot
    /// be recycled, and PreDeleteItem depends on that report to refuse permanent deletion.
    /// </summary>
    const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010;
    const ushort FOF_ALLOWUNDO = 0x0040, FOF_NOERRORUI = 0x0400;
    const uint FOF_WANTNUKEWARNING = 0x00004000;
    const uint FOFX_RECYCLEONDELETE = 0x00080000;
    const uint SIGDN_FILESYSPATH = 0x80058000;
    const uint TSF_DELETE_RECYCLE_IF_POSSIBLE = 0x80;
    /// <summary>
    /// The HRESULT form of the Win32 cancel code. The sink returns it to stop the shell, and
    /// Perform compares the final result against it to spot a cancel.
    /// </summary>
    const int ERROR_CANCELLED = unchecked((int)0x800704C7);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(
        string path, IntPtr bindContext, ref Guid iid, out IShellItem item);

    /// <summary>
    /// Send everything in one operation and return once the system is done with it.
    /// The work runs on its own STA thread, which the shell requires.
    /// </summary>
    public static BinResult SendMany(
        IReadOnlyList<string> paths, IntPtr owner,
        Action<string, double> progress, CancellationToken cancel,
        bool windowsUi = false)
    {
        var result = new BinResult();
        if (!OperatingSystem.IsWindows())
        {
            result.Failed.Add(Lang.T("корзины здесь нет"));
            return result;
        }
        // The thread lambda catches its own exception here, because an exception left unhandled on
        // a thread would end the process instead of reaching this method.
        Exception? crash = null;
        var th = new Thread(() =>
        {
            try { if (OperatingSystem.IsWindows()) Perform(paths, owner, progress, cancel, result, windowsUi); }
            catch (Exception ex) { crash = ex; }
        });
        th.SetApartmentState(ApartmentState.STA);  // the shell requires it
        th.IsBackground = true;                    // never stand between the run and exit
        th.Start();
        // The caller blocks until the whole shell operation finishes, so progress callbacks arrive
        // on the worker thread while this thread waits.
        th.Join();
        if (crash != null) result.Failed.Add(Lang.F("корзина: {0}", crash.Message));
        return result;
    }

    /// <summary>
    /// Any failing HRESULT passed to Check throws from here, and SendMany turns it into a single
    /// Failed message. Paths that are missing or cannot be parsed are recorded and skipped, so one
    /// bad path does not stop the rest of the batch.
    /// </summary>
    [SupportedOSPlatform("windows")]
    static void Perform(IReadOnlyList<string> paths, IntPtr owner,
        Action<string, double> progress, CancellationToken cancel, BinResult result,
        bool windowsUi)
    {
        var op = (IFileOperation)Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("3ad05575-8857-4850-9277-11b85bdb8e09"))!)!;
        var sink = new Sink(progress, cancel, result);
        uint cookie = 0;
        try
        {
            uint flags = FOF_ALLOWUNDO | FOFX_RECYCLEONDELETE | FOF_NOERRORUI |
                         FOF_NOCONFIRMATION | FOF_WANTNUKEWARNING;
            // Without windowsUi, FOF_SILENT hides the shell's own progress dialog, and the
            // progress delegate is the only feedback.
            if (!windowsUi) flags |= FOF_SILENT;
            Check(op.SetOperationFlags(flags));
            if (owner != IntPtr.Zero) op.SetOwnerWindow(owner);
            Check(op.Advise(sink, out cookie));
            var guid = typeof(IShellItem).GUID;
            int prepared = 0;
            foreach (string p in paths)
            {
                string full = Path.GetFullPath(p);
                // Missing paths are reported here rather than handed to the shell, so they never
                // reach the sink.
                if (!File.Exists(full) && !Directory.Exists(full))
                { result.Failed.Add(Lang.F("нет такого объекта: {0}", full)); continue; }
                int hr = SHCreateItemFromParsingName(full, IntPtr.Zero, ref guid, out var item);
                if (hr < 0) { result.Failed.Add(full + ": " + Reason(hr)); continue; }
                // Each item is released right after it is queued. prepared counts only items the
                // operation accepted.
                try { Check(op.DeleteItem(item, IntPtr.Zero)); prepared++; }
                finally { Marshal.ReleaseComObject(item); }
            }
            // With nothing queued, PerformOperations is never called, and the result holds only
            // the Failed entries gathered above.
            if (prepared == 0) return;
            progress("Windows готовит список файлов…", 0);
            int final = op.PerformOperations();
            op.GetAnyOperationsAborted(out bool aborted);
            // Items that would have been deleted permanently take precedence over a cancel.
            if (result.NoRoom.Count > 0) return;
            // Outcomes are checked in order: refused permanent deletions, then cancellation, then
            // a failing HRESULT, then a plain abort. If one item was refused and the shell
            // returned ERROR_CANCELLED, the result reports NoRoom, not Cancelled.
            if (cancel.IsCancellationRequested || final == ERROR_CANCELLED)
            { result.Cancelled = true; return; }
            if (final < 0) result.Failed.Add(Lang.F("корзина отказала: {0}", Reason(final)));
            else if (aborted && result.Failed.Count == 0) result.Failed.Add(Lang.T("удаление прервано"));
        }
        finally
        {
            // A cookie of 0 means Advise never succeeded, so there is no sink to detach.
            if (cookie != 0) op.Unadvise(cookie);
            Marshal.ReleaseComObject(op);
        }
    }

    static void Check(int hr)
    { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }

    /// <summary>
    /// Falls back to the hex code when the runtime has no exception for that HRESULT; for example
    /// -2147024891 becomes code 0x80070005.
    /// </summary>
    static string Reason(int hr)
        => Marshal.GetExceptionForHR(hr)?.Message ?? Lang.F("код 0x{0:X8}", hr);

    /// <summary>
    /// Returns an empty string for a null item or a failed lookup. The name buffer comes from the
    /// shell, so it is freed with FreeCoTaskMem.
    /// </summary>
    static string PathOf(IShellItem item)
    {
        if (item == null || item.GetDisplayName(SIGDN_FILESYSPATH, out var p) < 0) return "";
        try { return Marshal.PtrToStringUni(p) ?? ""; } finally { Marshal.FreeCoTaskMem(p); }
    }

    /// <summary>
    /// ComVisible with no class interface, so the shell calls it only through
    /// IFileOperationProgressSink. Callbacks that don't matter for deletion simply pass
    /// cancellation through Go.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    sealed class Sink(Action<string, double> progress,
                      CancellationToken cancel, BinResult result)
        : IFileOperationProgressSink
    {
        string _name = "";
        /// <summary>
        /// Returning ERROR_CANCELLED from any callback is how a cancel request reaches the running
        /// shell operation.
        /// </summary>
        int Go => cancel.IsCancellationRequested ? ERROR_CANCELLED : 0;

        public int StartOperations() => Go;
        public int FinishOperations(int hrResult) => 0;
        public int PreRenameItem(uint f, IntPtr i, IntPtr n) => Go;
        public int PostRenameItem(uint f, IntPtr i, IntPtr n, int hr, IntPtr c) => Go;
        public int PreMoveItem(uint f, IntPtr i, IntPtr d, IntPtr n) => Go;
        public int PostMoveItem(uint f, IntPtr i, IntPtr d, IntPtr n, int hr, IntPtr c) => Go;
        public int PreCopyItem(uint f, IntPtr i, IntPtr d, IntPtr n) => Go;
        public int PostCopyItem(uint f, IntPtr i, IntPtr d, IntPtr n, int hr, IntPtr c) => Go;

        public int PreDeleteItem(uint flags, IShellItem item)
        {
            // If the shell has not set the recycle flag, the item would be destroyed. The item is
            // listed in NoRoom and refused instead.
            if ((flags & TSF_DELETE_RECYCLE_IF_POSSIBLE) == 0)
            {
                result.NoRoom.Add(PathOf(item));
                return ERROR_CANCELLED;     // one item kept is a cheaper answer than destroying it
            }
            _name = Path.GetFileName(PathOf(item));
            return Go;
        }

        public int PostDeleteItem(uint flags, IShellItem item, int hrDelete, IShellItem created)
        {
            string p = PathOf(item);
            // A cancelled item, including one refused in PreDeleteItem, is left out of every list
            // here.
            if (hrDelete == ERROR_CANCELLED) return Go;
            if (hrDelete < 0) result.Failed.Add(p + ": " + Reason(hrDelete));
            else if (created == null) result.PastBin.Add(p);  // Windows deleted it outright
            else result.Recycled.Add(p);
            return Go;
        }

        public int PreNewItem(uint f, IntPtr d, IntPtr n) => Go;
        public int PostNewItem(uint f, IntPtr d, IntPtr n, IntPtr t, uint a, int hr, IntPtr i) => Go;

        public int UpdateProgress(uint total, uint soFar)
        {
            // Nothing is reported until a file name is known or progress has moved. For example,
            // total 200 and soFar 50 gives 25; a total of 0 gives 0 rather than a division by
            // zero.
            if (_name.Length > 0 || soFar > 0)
                progress(_name, total == 0 ? 0 : Math.Min(100, soFar * 100.0 / total));
            return Go;
        }

        public int ResetTimer() => 0;
        public int PauseTimer() => 0;
        public int ResumeTimer() => 0;
    }

    /// <summary>
    /// The methods are declared in vtable order, so none may be removed or reordered. PreserveSig
    /// returns HRESULTs instead of throwing, and methods this class never uses take IntPtr.
    /// </summary>
    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOperation
    {
        [PreserveSig] int Advise(IFileOperationProgressSink sink, out uint cookie);
        [PreserveSig] int Unadvise(uint cookie);
        [PreserveSig] int SetOperationFlags(uint flags);
        [PreserveSig] int SetProgressMessage(IntPtr message);
        [PreserveSig] int SetProgressDialog(IntPtr dialog);
        [PreserveSig] int SetProperties(IntPtr properties);
        [PreserveSig] int SetOwnerWindow(IntPtr owner);
        [PreserveSig] int ApplyPropertiesToItem(IntPtr item);
        [PreserveSig] int ApplyPropertiesToItems(IntPtr items);
        [PreserveSig] int RenameItem(IntPtr item, IntPtr newName, IntPtr sink);
        [PreserveSig] int RenameItems(IntPtr items, IntPtr newName);
        [PreserveSig] int MoveItem(IntPtr item, IntPtr folder, IntPtr newName, IntPtr sink);
        [PreserveSig] int MoveItems(IntPtr items, IntPtr folder);
        [PreserveSig] int CopyItem(IntPtr item, IntPtr folder, IntPtr newName, IntPtr sink);
        [PreserveSig] int CopyItems(IntPtr items, IntPtr folder);
        [PreserveSig] int DeleteItem(IShellItem item, IntPtr sink);
        [PreserveSig] int DeleteItems(IntPtr items);
        [PreserveSig] int NewItem(IntPtr folder, uint attributes, IntPtr name,
                                   IntPtr template, IntPtr sink);
        [PreserveSig] int PerformOperations();
        [PreserveSig] int GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }

    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOperationProgressSink
    {
        [PreserveSig] int StartOperations();
        [PreserveSig] int FinishOperations(int hrResult);
        [PreserveSig] int PreRenameItem(uint f, IntPtr i, IntPtr n);
        [PreserveSig] int PostRenameItem(uint f, IntPtr i, IntPtr n, int hr, IntPtr c);
        [PreserveSig] int PreMoveItem(uint f, IntPtr i, IntPtr d, IntPtr n);
        [PreserveSig] int PostMoveItem(uint f, IntPtr i, IntPtr d, IntPtr n, int hr, IntPtr c);
        [PreserveSig] int PreCopyItem(uint f, IntPtr i, IntPtr d, IntPtr n);
        [PreserveSig] int PostCopyItem(uint f, IntPtr i, IntPtr d, IntPtr n, int hr, IntPtr c);
        [PreserveSig] int PreDeleteItem(uint f, IShellItem item);
        [PreserveSig] int PostDeleteItem(uint f, IShellItem item, int hrDelete, IShellItem created);
        [PreserveSig] int PreNewItem(uint f, IntPtr d, IntPtr n);
        [PreserveSig] int PostNewItem(uint f, IntPtr d, IntPtr n, IntPtr t, uint a, int hr, IntPtr i);
        [PreserveSig] int UpdateProgress(uint total, uint soFar);
        [PreserveSig] int ResetTimer();
        [PreserveSig] int PauseTimer();
        [PreserveSig] int ResumeTimer();
    }

    /// <summary>
    /// Only the first five vtable slots are declared, in order. PathOf uses GetDisplayName.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IShellItem
    {
        [PreserveSig] int BindToHandler(IntPtr bindContext, ref Guid handler, ref Guid iid, out IntPtr result);
        [PreserveSig] int GetParent(out IShellItem parent);
        [PreserveSig] int GetDisplayName(uint sigdn, out IntPtr name);
        [PreserveSig] int GetAttributes(uint mask, out uint attributes);
        [PreserveSig] int Compare(IShellItem other, uint hint, out int order);
    }
}
