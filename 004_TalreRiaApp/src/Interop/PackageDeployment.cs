using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TalreRia.App.Interop;

/// <summary>
/// パッケージ管理（PackageManager）の WinRT 呼び出しで使う IID。
/// </summary>
internal static class PackageDeployment
{
    private static readonly Guid IID_IPackageManager = new Guid("9a7d4b65-5e8f-4fc7-a2e5-7f6925cb8b53");
    private static readonly Guid IID_IPackageManager9 = new Guid("1aa79035-cc71-4b2e-80a6-c7041d8579a7");
    private static readonly Guid IID_IAddPackageOptions = new Guid("05cee018-f68f-422b-95a4-66679ec77fc0");
    private static readonly Guid IID_IUriRuntimeClassFactory = new Guid("44a9796f-723e-4fdf-a218-033e75b0c084");
}

// Windows.Data.Pdf によるページの描画。

/// <summary>Windows.Data.Pdf で PDF を読み込み、ページを描画する。</summary>
internal static partial class WinPdf
{
    /// <summary>
    /// Both shcore imports are loaded only from System32 so another DLL by that name cannot be
    /// picked up.
    /// </summary>
    [LibraryImport("shcore.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int CreateStreamOverRandomAccessStream(nint randomAccessStream, Guid* riid, nint* ppv);

    [LibraryImport("shcore.dll", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int CreateRandomAccessStreamOnFile(string filePath, uint accessMode, Guid* riid, nint* ppv);

    public static async Task<nint> LoadAsync(string path, string password) =>
        await WinRT.AwaitOperationAsync(StartLoad(path, password)).ConfigureAwait(false);

    /// <summary>
    /// page and output are filled by StartRender, so both stay zero if it fails early. The finally
    /// block then closes and releases whatever was created.
    /// </summary>
    public static async Task<byte[]> RenderPageAsync(nint document, uint index, uint width)
    {
        nint page = 0;
        nint output = 0;
        try
        {
            await WinRT.AwaitActionAsync(StartRender(document, index, width, ref page, ref output)).ConfigureAwait(false);
            return ReadAll(output);
        }
        finally
        {
            // Each object is closed before it is released, because Close frees the underlying
            // resource while Release only drops the reference.
            WinRT.Close(page);
            WinRT.Release(page);
            WinRT.Close(output);
            WinRT.Release(output);
        }
    }

    private static readonly Guid IID_IPdfDocumentStatics = new Guid("433a0b5f-c007-4788-90f2-08143d922599");
    private static readonly Guid IID_IPdfPageRenderOptions = new Guid("3c98056f-b7cf-4c29-9a04-52d90267f425");
    private static readonly Guid IID_IRandomAccessStream = new Guid("905a0fe1-bc53-11df-8c49-001e4fc686da");
    private static readonly Guid IID_IStream = new Guid("0000000C-0000-0000-C000-000000000046");

    [StructLayout(LayoutKind.Sequential)]
    private struct ArgbColor { public byte A, R, G, B; }
}

// WinRT ABI の最小限の呼び出し。
// 起動、HSTRING、非同期 operation、完了の通知を受け取る delegate。
internal static partial class WinRT
{
    private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-c000-000000000046");
    private static readonly Guid IID_IAgileObject = new Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90");
    private static readonly Guid IID_IAsyncInfo = new Guid("00000036-0000-0000-c000-000000000046");
    private static readonly Guid IID_IClosable = new Guid("30d5a829-7fa4-4026-83bb-d75bae4ea99e");


    // {a4ed5c81-76c9-40bd-8be6-b1d90fb20ae7}
    private static readonly Guid IID_AsyncActionCompletedHandler =
        new Guid("a4ed5c81-76c9-40bd-8be6-b1d90fb20ae7");

    // IAsyncOperation<T>.GetResults
    private const int VtIAsyncOperationGetResults = 8;

    private static class AsyncStatus
    {
        public const int Started = 0;
        public const int Completed = 1;
        public const int Canceled = 2;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct CompletedHandler
    {
        public void** Vtbl;
        public int Refs;
        public nint Target;    // GCHandle
    }

    private static readonly unsafe void** HandlerVtbl = CreateHandlerVtbl();

    [LibraryImport("ole32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int CoIncrementMTAUsage(nint* cookie);

    [LibraryImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int WindowsCreateString(char* sourceString, uint length, nint* hstring);

    [LibraryImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int WindowsDeleteString(nint hstring);

    [LibraryImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial char* WindowsGetStringRawBuffer(nint hstring, uint* length);

    [LibraryImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int RoGetActivationFactory(nint activatableClassId, Guid* iid, nint* factory);

    [LibraryImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int RoActivateInstance(nint activatableClassId, nint* instance);

    /// <summary>
    /// This keeps the process MTA alive so WinRT calls work from thread-pool threads. The cookie is
    /// never released, so it lasts for the process.
    /// </summary>
    static unsafe WinRT()
    {
        nint cookie;
        CoIncrementMTAUsage(&cookie);
    }

    // --- 例外 ---

    public static void Check(int hr)
    {
        // Only negative HRESULTs are failures; S_FALSE and other success codes pass.
        if (hr < 0) throw ExceptionFor(hr);
    }

    /// <summary>
    /// A non-negative code is turned into E_FAIL, so this always returns an exception. The -1
    /// error-info argument tells the marshaller to ignore the thread's IErrorInfo.
    /// </summary>
    public static Exception ExceptionFor(int hr) =>
        Marshal.GetExceptionForHR(hr < 0 ? hr : unchecked((int)0x80004005), (nint)(-1))!;

    // --- HSTRING ---

    public static unsafe nint CreateString(string s)
    {
        // A null HSTRING (0) stands for the empty string, so null or empty input creates nothing
        // and needs no delete.
        if (string.IsNullOrEmpty(s)) return 0;
        nint h;
        fixed (char* p = s) Check(WindowsCreateString(p, (uint)s.Length, &h));
        return h;
    }

    public static void DeleteString(nint h) { if (h != 0) WindowsDeleteString(h); }

    public static unsafe string TakeString(nint h)
    {
        // Takes ownership: the HSTRING is deleted even if copying throws, so the caller must not
        // delete it again.
        if (h == 0) return "";
        try
        {
            uint len;
            return new string(WindowsGetStringRawBuffer(h, &len), 0, (int)len);
        }
        finally { WindowsDeleteString(h); }
    }

    public static unsafe nint GetActivationFactory(string classId, Guid iid)
    {
        var h = CreateString(classId);
        try { nint f; Check(RoGetActivationFactory(h, &iid, &f)); return f; }
        finally { DeleteString(h); }
    }

    /// <summary>引数なしのコンストラクタで起動して指定された interface に替えて返す。</summary>
    public static unsafe nint ActivateInstance(string classId, Guid iid)
    {
        // The activated instance is released in finally after QueryInterface has taken its own
        // reference, so the caller owns only the returned pointer.
        var h = CreateString(classId);
        nint instance = 0;
        try
        {
            Check(RoActivateInstance(h, &instance));
            return QueryInterface(instance, iid);
        }
        finally { Release(instance); DeleteString(h); }
    }

    // --- vtable ---

    public static unsafe void* Slot(nint p, int slot)
    {
        // The first pointer-sized field of a COM object is its vtable; slot is an index into it
        // and is not bounds-checked.
        var vtbl = *(void***)p;
        return vtbl[slot];
    }

    public static nint QueryInterface(nint p, Guid iid)
    {
        Check(TryQueryInterface(p, iid, out var result));
        return result;
    }

    // --- 非同期 ---

    // GetResults は Status == Completed のときだけ使う。

    private static void ThrowIfFailed(nint asyncOperation, int status)
    {
        switch (status)
        {
            case AsyncStatus.Completed: return;
            // A cancelled operation is reported as TaskCanceledException so callers can handle it
            // like a cancelled Task.
            case AsyncStatus.Canceled: throw new TaskCanceledException();
            default: throw ExceptionFor(GetErrorCode(asyncOperation));
        }
    }

    public static async Task AwaitActionAsync(nint action)
    {
        try
        {
            var status = await WhenCompleted(action).ConfigureAwait(false);
            ThrowIfFailed(action, status);
            CheckActionResults(action);
        }
        finally { Release(action); }
    }

    public static async Task<nint> AwaitOperationAsync(nint operation)
    {
        try
        {
            int status;
            // This polls every millisecond instead of registering a completion handler; the status
            // is read again until it leaves Started.
            while ((status = GetStatus(operation)) == AsyncStatus.Started)
                await Task.Delay(1).ConfigureAwait(false);
            ThrowIfFailed(operation, status);
            return GetOperationResult(operation, VtIAsyncOperationGetResults);
        }
        finally { Release(operation); }
    }

    /// <summary>
    /// Blocks the calling thread, checking every 15 ms. It returns the final status and does not
    /// throw.
    /// </summary>
    public static int Wait(nint asyncOperation)
    {
        int status;
        while ((status = GetStatus(asyncOperation)) == AsyncStatus.Started)
            Thread.Sleep(15);
        return status;
    }

    public static nint GetOperationResult(nint operation, int slot)
    {
        Check(TryGetOperationResult(operation, slot, out var result));
        return result;
    }

    // ──────────────────────────────────────────────────
    //  IAsyncActionCompletedHandler の取扱い
    // ──────────────────────────────────────────────────

    private static unsafe uint ReleaseHandler(CompletedHandler* self)
    {
        // The handler block and its GCHandle are freed together when the count reaches zero, so no
        // path may touch self afterwards.
        var count = Interlocked.Decrement(ref self->Refs);
        if (count == 0)
        {
            GCHandle.FromIntPtr(self->Target).Free();
            NativeMemory.Free(self);
        }
        return (uint)count;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe int HandlerQueryInterface(CompletedHandler* self, Guid* iid, void** result)
    {
        // IAgileObject is reported so the handler can be called on any thread without marshaling.
        if (*iid == IID_IUnknown || *iid == IID_AsyncActionCompletedHandler || *iid == IID_IAgileObject)
        {
            Interlocked.Increment(ref self->Refs);
            *result = self;
            return 0;
        }
        *result = null;
        return unchecked((int)0x80004002);   // E_NOINTERFACE
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe uint HandlerAddRef(CompletedHandler* self) =>
        (uint)Interlocked.Increment(ref self->Refs);

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe uint HandlerRelease(CompletedHandler* self) => ReleaseHandler(self);

    /// <summary>
    /// TrySetResult makes repeated completion calls harmless. The status is handed back raw; the
    /// awaiting side turns it into an error.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe int HandlerInvoke(CompletedHandler* self, nint asyncInfo, int status)
    {
        ((TaskCompletionSource<int>)GCHandle.FromIntPtr(self->Target).Target!).TrySetResult(status);
        return 0;
    }
}
