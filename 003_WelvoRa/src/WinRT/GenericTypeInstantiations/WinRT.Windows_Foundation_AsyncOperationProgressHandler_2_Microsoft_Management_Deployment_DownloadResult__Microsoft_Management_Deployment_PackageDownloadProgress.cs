/*
 * Lets native code call a progress handler for a download operation that reports
 * PackageDownloadProgress and ends with a DownloadResult. Do_Abi_Invoke is an unmanaged stdcall
 * entry point. It wraps the native operation pointer as a managed IAsyncOperationWithProgress and
 * hands it, with the progress value, to the shared Abi_Invoke. The static Initialized flag is
 * computed once by Init on first access, and EnsureInitialized lets other types force that step.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_DownloadResult__Microsoft_Management_Deployment_PackageDownloadProgress
    {
        public static bool EnsureInitialized() { return Initialized; }

        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(nint thisPtr, nint asyncInfo, global::Microsoft.Management.Deployment.PackageDownloadProgress progressInfo)
        {
            // The matching operation type is initialized before its pointer is marshaled into a
            // managed object.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_DownloadResult__Microsoft_Management_Deployment_PackageDownloadProgress.EnsureInitialized();
            try
            {
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.DownloadResult, nint, global::Microsoft.Management.Deployment.PackageDownloadProgress, global::Microsoft.Management.Deployment.PackageDownloadProgress>.Abi_Invoke(thisPtr, global::WinRT.MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.DownloadResult, global::Microsoft.Management.Deployment.PackageDownloadProgress>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (global::System.Exception __exception__)
            {
                // Exceptions must not cross into the native caller, so the error info is recorded
                // and the exception's HRESULT is returned; 0 means success.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static bool Initialized { get; } = Init();
    }
}
