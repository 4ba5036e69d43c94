/*
 * Readies the Icon iterable type for interop once: the first read of Initialized runs Init, which
 * passes a pointer to First to InitRcwHelper, and EnsureInitialized returns that flag.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_Collections_IIterable_1_Microsoft_Management_Deployment_Icon
    {
        public static bool EnsureInitialized() { return Initialized; }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumerableMethods<global::Microsoft.Management.Deployment.Icon, nint>.InitRcwHelper(&First);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
}
