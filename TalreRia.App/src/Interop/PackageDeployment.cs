using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TalreRia.App.Interop;

/// <summary>
/// The package manager's (PackageManager) WinRT calls: add, find and remove packages.
/// </summary>
internal static class PackageDeployment
{
    private static readonly Guid IID_IPackageManager = new Guid("9a7d4b65-5e8f-4fc7-a2e5-7f6925cb8b53");
    private static readonly Guid IID_IPackageManager9 = new Guid("1aa79035-cc71-4b2e-80a6-c7041d8579a7");
    private static readonly Guid IID_IAddPackageOptions = new Guid("05cee018-f68f-422b-95a4-66679ec77fc0");
    private static readonly Guid IID_IUriRuntimeClassFactory = new Guid("44a9796f-723e-4fdf-a218-033e75b0c084");

    private const string PackageManagerClass = "Windows.Management.Deployment.PackageManager";

    // IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress>.GetResults
    private const int VtDeploymentGetResults = 10;

    /// <summary>
    /// Registers the package at <paramref name="msixPath"/> whose files stay in
    /// <paramref name="externalLocation"/> (a sparse package), through
    /// PackageManager.AddPackageByUriAsync. Blocks until Windows has finished. Returns null on
    /// success, the deployment's error text otherwise.
    /// </summary>
    public static unsafe string? AddPackage(string msixPath, string externalLocation, bool allowUnsigned)
    {
        nint manager = 0, uriFactory = 0, packageUri = 0, locationUri = 0, options = 0, operation = 0;
        try
        {
            manager = WinRT.ActivateInstance(PackageManagerClass, IID_IPackageManager9);
            uriFactory = WinRT.GetActivationFactory("Windows.Foundation.Uri", IID_IUriRuntimeClassFactory);
            // Windows.Foundation.Uri takes URIs only, so both paths become file:/// URIs.
            packageUri = CreateUri(uriFactory, new Uri(msixPath).AbsoluteUri);
            locationUri = CreateUri(uriFactory, new Uri(externalLocation).AbsoluteUri);
            options = WinRT.ActivateInstance("Windows.Management.Deployment.AddPackageOptions", IID_IAddPackageOptions);
            // IAddPackageOptions: put_ExternalLocationUri (13), put_AllowUnsigned (33).
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)WinRT.Slot(options, 13))(options, locationUri));
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, byte, int>)WinRT.Slot(options, 33))(options, allowUnsigned ? (byte)1 : (byte)0));
            // IPackageManager9.AddPackageByUriAsync (7).
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, nint*, int>)WinRT.Slot(manager, 7))(manager, packageUri, options, &operation));
            return Finish(operation);
        }
        finally
        {
            WinRT.Release(operation);
            WinRT.Release(options);
            WinRT.Release(locationUri);
            WinRT.Release(packageUri);
            WinRT.Release(uriFactory);
            WinRT.Release(manager);
        }
    }

    /// <summary>The full names of the current user's packages in the family.</summary>
    public static unsafe List<string> FindPackagesForUser(string familyName)
    {
        var names = new List<string>();
        nint manager = 0, family = 0, packages = 0, iterator = 0;
        try
        {
            manager = WinRT.ActivateInstance(PackageManagerClass, IID_IPackageManager);
            family = WinRT.CreateString(familyName);
            // IPackageManager.FindPackagesByUserSecurityIdPackageFamilyName (20); the empty (null)
            // security id means the current user.
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, nint*, int>)WinRT.Slot(manager, 20))(manager, 0, family, &packages));
            // IIterable<Package>.First (6), then IIterator: Current (6), HasCurrent (7), MoveNext (8).
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRT.Slot(packages, 6))(packages, &iterator));
            byte hasCurrent;
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, byte*, int>)WinRT.Slot(iterator, 7))(iterator, &hasCurrent));
            while (hasCurrent != 0)
            {
                nint package = 0, id = 0, fullName = 0;
                try
                {
                    WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRT.Slot(iterator, 6))(iterator, &package));
                    // IPackage.Id (6), IPackageId.FullName (12).
                    WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRT.Slot(package, 6))(package, &id));
                    WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRT.Slot(id, 12))(id, &fullName));
                    names.Add(WinRT.TakeString(fullName));
                }
                finally
                {
                    WinRT.Release(id);
                    WinRT.Release(package);
                }
                WinRT.Check(((delegate* unmanaged[Stdcall]<nint, byte*, int>)WinRT.Slot(iterator, 8))(iterator, &hasCurrent));
            }
            return names;
        }
        finally
        {
            WinRT.Release(iterator);
            WinRT.Release(packages);
            WinRT.DeleteString(family);
            WinRT.Release(manager);
        }
    }

    /// <summary>
    /// Removes the package for the current user through PackageManager.RemovePackageAsync and
    /// blocks until Windows has finished. Returns null on success, the error text otherwise.
    /// </summary>
    public static unsafe string? RemovePackage(string fullName)
    {
        nint manager = 0, name = 0, operation = 0;
        try
        {
            manager = WinRT.ActivateInstance(PackageManagerClass, IID_IPackageManager);
            name = WinRT.CreateString(fullName);
            // IPackageManager.RemovePackageAsync (8).
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)WinRT.Slot(manager, 8))(manager, name, &operation));
            return Finish(operation);
        }
        finally
        {
            WinRT.Release(operation);
            WinRT.DeleteString(name);
            WinRT.Release(manager);
        }
    }

    private static unsafe nint CreateUri(nint factory, string uri)
    {
        var h = WinRT.CreateString(uri);
        try
        {
            // IUriRuntimeClassFactory.CreateUri (6).
            nint result;
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)WinRT.Slot(factory, 6))(factory, h, &result));
            return result;
        }
        finally { WinRT.DeleteString(h); }
    }

    /// <summary>
    /// Waits for a deployment operation. A failed one still hands back its DeploymentResult, whose
    /// ErrorText says why; without one, the error code's message is used.
    /// </summary>
    private static unsafe string? Finish(nint operation)
    {
        if (WinRT.Wait(operation) == WinRT.AsyncStatus.Completed) return null;
        string text = "";
        if (WinRT.TryGetOperationResult(operation, VtDeploymentGetResults, out var result) >= 0 && result != 0)
        {
            try
            {
                // IDeploymentResult.ErrorText (6).
                nint h;
                if (((delegate* unmanaged[Stdcall]<nint, nint*, int>)WinRT.Slot(result, 6))(result, &h) >= 0) text = WinRT.TakeString(h);
            }
            finally { WinRT.Release(result); }
        }
        return text.Length > 0 ? text : WinRT.ExceptionFor(WinRT.GetErrorCode(operation)).Message;
    }
}

// Page rendering through Windows.Data.Pdf.

/// <summary>Loads a PDF with Windows.Data.Pdf and renders its pages.</summary>
internal static partial class WinPdf
{
    /// <summary>
    /// Both shcore imports are loaded only from System32 so another DLL by that name cannot be
    /// picked up.
    /// </summary>
    [DllImport("shcore.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern int CreateStreamOverRandomAccessStream(nint randomAccessStream, Guid* riid, nint* ppv);

    [DllImport("shcore.dll", CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern int CreateRandomAccessStreamOnFile(string filePath, uint accessMode, Guid* riid, nint* ppv);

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

    /// <summary>
    /// Starts PdfDocument.LoadFromStreamAsync (LoadFromStreamWithPasswordAsync when a password is
    /// given) on a read-only stream over the file. The caller owns the returned
    /// IAsyncOperation&lt;PdfDocument&gt;; the document keeps its own reference to the stream.
    /// </summary>
    private static unsafe nint StartLoad(string path, string password)
    {
        nint stream = 0, statics = 0, operation = 0;
        try
        {
            Guid iid = IID_IRandomAccessStream;
            // FileAccessMode.Read is 0.
            WinRT.Check(CreateRandomAccessStreamOnFile(path, 0, &iid, &stream));
            statics = WinRT.GetActivationFactory("Windows.Data.Pdf.PdfDocument", IID_IPdfDocumentStatics);
            if (string.IsNullOrEmpty(password))
            {
                // IPdfDocumentStatics.LoadFromStreamAsync (8).
                WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)WinRT.Slot(statics, 8))(statics, stream, &operation));
            }
            else
            {
                var h = WinRT.CreateString(password);
                // IPdfDocumentStatics.LoadFromStreamWithPasswordAsync (9).
                try { WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, nint*, int>)WinRT.Slot(statics, 9))(statics, stream, h, &operation)); }
                finally { WinRT.DeleteString(h); }
            }
            return operation;
        }
        finally
        {
            WinRT.Release(statics);
            WinRT.Release(stream);
        }
    }

    /// <summary>IPdfDocument.PageCount (7).</summary>
    public static unsafe uint GetPageCount(nint document)
    {
        uint count;
        WinRT.Check(((delegate* unmanaged[Stdcall]<nint, uint*, int>)WinRT.Slot(document, 7))(document, &count));
        return count;
    }

    /// <summary>
    /// Starts PdfPage.RenderToStreamAsync with PdfPageRenderOptions.DestinationWidth (the height
    /// follows the page's proportions) on a white background into a new
    /// InMemoryRandomAccessStream. The page and the stream are handed out as soon as they exist,
    /// so the caller closes and releases them whatever happens next; the caller owns the returned
    /// IAsyncAction.
    /// </summary>
    private static unsafe nint StartRender(nint document, uint index, uint width, ref nint page, ref nint output)
    {
        nint p, options = 0, action;
        // IPdfDocument.GetPage (6).
        WinRT.Check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)WinRT.Slot(document, 6))(document, index, &p));
        page = p;
        output = WinRT.ActivateInstance("Windows.Storage.Streams.InMemoryRandomAccessStream", IID_IRandomAccessStream);
        try
        {
            options = WinRT.ActivateInstance("Windows.Data.Pdf.PdfPageRenderOptions", IID_IPdfPageRenderOptions);
            // IPdfPageRenderOptions: put_DestinationWidth (9), put_BackgroundColor (13).
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, uint, int>)WinRT.Slot(options, 9))(options, width));
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, ArgbColor, int>)WinRT.Slot(options, 13))(options, new ArgbColor { A = 255, R = 255, G = 255, B = 255 }));
            // IPdfPage.RenderWithOptionsToStreamAsync (7); the default encoder writes PNG.
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, nint, nint, nint*, int>)WinRT.Slot(p, 7))(p, output, options, &action));
            return action;
        }
        finally { WinRT.Release(options); }
    }

    /// <summary>The whole content of a random-access stream (the rendered PNG), read from its start.</summary>
    private static unsafe byte[] ReadAll(nint stream)
    {
        ulong size;
        // IRandomAccessStream.Size (6).
        WinRT.Check(((delegate* unmanaged[Stdcall]<nint, ulong*, int>)WinRT.Slot(stream, 6))(stream, &size));
        Guid iid = IID_IStream;
        nint com = 0;
        WinRT.Check(CreateStreamOverRandomAccessStream(stream, &iid, &com));
        try
        {
            // IStream::Seek (5) to the start (STREAM_SEEK_SET), then IStream::Read (3) until all is in.
            WinRT.Check(((delegate* unmanaged[Stdcall]<nint, long, uint, ulong*, int>)WinRT.Slot(com, 5))(com, 0, 0, null));
            var data = new byte[checked((int)size)];
            int total = 0;
            fixed (byte* buffer = data)
            {
                while (total < data.Length)
                {
                    uint read;
                    WinRT.Check(((delegate* unmanaged[Stdcall]<nint, byte*, uint, uint*, int>)WinRT.Slot(com, 3))(com, buffer + total, (uint)(data.Length - total), &read));
                    if (read == 0) break;
                    total += (int)read;
                }
            }
            return total == data.Length ? data : data.AsSpan(0, total).ToArray();
        }
        finally { WinRT.Release(com); }
    }
}

// The least of the WinRT ABI that is needed:
// activation, HSTRING, async operations, and the delegate that is told of their completion.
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

    internal static class AsyncStatus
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

    [DllImport("ole32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern int CoIncrementMTAUsage(nint* cookie);

    [DllImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern int WindowsCreateString(char* sourceString, uint length, nint* hstring);

    [DllImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern char* WindowsGetStringRawBuffer(nint hstring, uint* length);

    [DllImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern int RoGetActivationFactory(nint activatableClassId, Guid* iid, nint* factory);

    [DllImport("combase.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern int RoActivateInstance(nint activatableClassId, nint* instance);

    /// <summary>
    /// This keeps the process MTA alive so WinRT calls work from thread-pool threads. The cookie is
    /// never released, so it lasts for the process.
    /// </summary>
    static unsafe WinRT()
    {
        nint cookie;
        CoIncrementMTAUsage(&cookie);
    }

    // --- exceptions ---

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

    /// <summary>Activates the class with its parameterless constructor and returns it as the given interface.</summary>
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

    // --- async ---

    // AwaitOperationAsync calls GetResults only once Status == Completed; PackageDeployment.Finish
    // also reads a failed deployment's result, through TryGetOperationResult.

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
    //  Handling IAsyncActionCompletedHandler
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

    /// <summary>IUnknown::Release; a null pointer is ignored.</summary>
    public static unsafe void Release(nint p)
    {
        if (p != 0) ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(p, 2))(p);
    }

    /// <summary>IClosable::Close when the object has it; a null pointer is ignored.</summary>
    public static unsafe void Close(nint p)
    {
        if (p == 0 || TryQueryInterface(p, IID_IClosable, out var closable) < 0) return;
        try { ((delegate* unmanaged[Stdcall]<nint, int>)Slot(closable, 6))(closable); }
        finally { Release(closable); }
    }

    /// <summary>IUnknown::QueryInterface; returns the HRESULT, the pointer is 0 on failure.</summary>
    public static unsafe int TryQueryInterface(nint p, Guid iid, out nint result)
    {
        nint r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Slot(p, 0))(p, &iid, &r);
        result = r;
        return hr;
    }

    /// <summary>IAsyncInfo.Status (7) of an async action or operation.</summary>
    public static int GetStatus(nint asyncOperation) => ReadAsyncInfo(asyncOperation, 7);

    /// <summary>IAsyncInfo.ErrorCode (8): the HRESULT the operation failed with.</summary>
    public static int GetErrorCode(nint asyncOperation) => ReadAsyncInfo(asyncOperation, 8);

    private static unsafe int ReadAsyncInfo(nint asyncOperation, int slot)
    {
        var info = QueryInterface(asyncOperation, IID_IAsyncInfo);
        try
        {
            int value;
            Check(((delegate* unmanaged[Stdcall]<nint, int*, int>)Slot(info, slot))(info, &value));
            return value;
        }
        finally { Release(info); }
    }

    /// <summary>IAsyncAction.GetResults (8), which reports the action's own failure.</summary>
    public static unsafe void CheckActionResults(nint action) =>
        Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(action, 8))(action));

    /// <summary>
    /// Completes with the action's final status once it has finished, through an
    /// AsyncActionCompletedHandler set with IAsyncAction.put_Completed (6). The action keeps its
    /// own reference to the handler; ours is dropped here.
    /// </summary>
    public static unsafe Task<int> WhenCompleted(nint action)
    {
        // Continuations run off the thread that invokes the handler, never inside the callback.
        var done = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        var handler = (CompletedHandler*)NativeMemory.Alloc((nuint)sizeof(CompletedHandler));
        handler->Vtbl = HandlerVtbl;
        handler->Refs = 1;
        handler->Target = GCHandle.ToIntPtr(GCHandle.Alloc(done));
        try { Check(((delegate* unmanaged[Stdcall]<nint, CompletedHandler*, int>)Slot(action, 6))(action, handler)); }
        finally { ReleaseHandler(handler); }
        return done.Task;
    }

    /// <summary>GetResults at the given slot of an async operation; returns the HRESULT.</summary>
    public static unsafe int TryGetOperationResult(nint operation, int slot, out nint result)
    {
        nint r = 0;
        int hr = ((delegate* unmanaged[Stdcall]<nint, nint*, int>)Slot(operation, slot))(operation, &r);
        result = r;
        return hr;
    }

    /// <summary>The handler's vtable (IUnknown, then Invoke), made once and kept for the process.</summary>
    private static unsafe void** CreateHandlerVtbl()
    {
        var vtbl = (void**)NativeMemory.Alloc((nuint)(4 * sizeof(void*)));
        vtbl[0] = (delegate* unmanaged[Stdcall]<CompletedHandler*, Guid*, void**, int>)&HandlerQueryInterface;
        vtbl[1] = (delegate* unmanaged[Stdcall]<CompletedHandler*, uint>)&HandlerAddRef;
        vtbl[2] = (delegate* unmanaged[Stdcall]<CompletedHandler*, uint>)&HandlerRelease;
        vtbl[3] = (delegate* unmanaged[Stdcall]<CompletedHandler*, nint, int, int>)&HandlerInvoke;
        return vtbl;
    }
}

/// <summary>
/// net48 has no System.Runtime.InteropServices.NativeMemory: the two calls the completion handler
/// needs, over Marshal.AllocHGlobal/FreeHGlobal.
/// </summary>
internal static unsafe class NativeMemory
{
    public static void* Alloc(nuint byteCount) => (void*)Marshal.AllocHGlobal(checked((int)byteCount));

    public static void Free(void* ptr) => Marshal.FreeHGlobal((nint)ptr);
}
