/*
 * Lets native code call a progress handler for an install operation that reports InstallProgress
 * and ends with an InstallResult. Do_Abi_Invoke is an unmanaged stdcall entry point. It turns the
 * native operation pointer into a managed IAsyncOperationWithProgress and passes it, with the
 * progress value, to the shared Abi_Invoke. Initialized is computed once by Init on first access,
 * and EnsureInitialized lets other types trigger that.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_AsyncOperationProgressHandler_2_Microsoft_Management_Deployment_InstallResult__Microsoft_Management_Deployment_InstallProgress
    {
        public static bool EnsureInitialized() { return Initialized; }

        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        private static unsafe int Do_Abi_Invoke(nint thisPtr, nint asyncInfo, global::Microsoft.Management.Deployment.InstallProgress progressInfo)
        {
            // The matching operation type is made ready before its pointer is wrapped.
            Windows_Foundation_IAsyncOperationWithProgress_2_Microsoft_Management_Deployment_InstallResult__Microsoft_Management_Deployment_InstallProgress.EnsureInitialized();
            try
            {
                global::ABI.Windows.Foundation.AsyncOperationProgressHandlerMethods<global::Microsoft.Management.Deployment.InstallResult, nint, global::Microsoft.Management.Deployment.InstallProgress, global::Microsoft.Management.Deployment.InstallProgress>.Abi_Invoke(thisPtr, global::WinRT.MarshalInterface<global::Windows.Foundation.IAsyncOperationWithProgress<global::Microsoft.Management.Deployment.InstallResult, global::Microsoft.Management.Deployment.InstallProgress>>.FromAbi(asyncInfo), progressInfo);
            }
            catch (global::System.Exception __exception__)
            {
                // No exception may escape to native code, so the error info is set and an HRESULT
                // is returned in place of the exception; 0 signals success.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }

        private static bool Initialized { get; } = Init();
    }
}
