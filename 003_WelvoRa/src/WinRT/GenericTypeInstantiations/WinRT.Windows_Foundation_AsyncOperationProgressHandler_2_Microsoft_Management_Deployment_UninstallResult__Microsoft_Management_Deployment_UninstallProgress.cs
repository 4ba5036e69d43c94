/*
 * Lets native code call a progress handler for an uninstall operation that reports
 * UninstallProgress and ends with an UninstallResult. Do_Abi_Invoke is an unmanaged stdcall entry
 * point. It wraps the native operation pointer as a managed IAsyncOperationWithProgress and
 * forwards it, with the progress value, to the shared Abi_Invoke. Initialized is computed once by
 * Init when first read, and EnsureInitialized lets other types force that.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_UninstallResult__Microsoft_Management_Deployment_UninstallProgress
    {
        public static bool EnsureInitialized() { return Initialized; }

        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(nint thisPtr, nint asyncInfo, global::Microsoft.Management.Deployment.UninstallProgress progressInfo)
        {
            // The matching operation type is initialized before its pointer is wrapped.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_UninstallResult__Microsoft_Management_Deployment_UninstallProgress.EnsureInitialized();
            try
            {
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.UninstallResult, nint, global::Microsoft.Management.Deployment.UninstallProgress, global::Microsoft.Management.Deployment.UninstallProgress>.Abi_Invoke(thisPtr, global::WinRT.MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.UninstallResult, global::Microsoft.Management.Deployment.UninstallProgress>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (global::System.Exception __exception__)
            {
                // Exceptions are kept from reaching native code: the error info is recorded and
                // the exception's HRESULT returned, while 0 reports success.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static bool Initialized { get; } = Init();
    }
}
