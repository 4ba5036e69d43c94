/*
 * Readies the PackageCatalogReference iterator type for interop once: the first read of
 * Initialized runs Init, which gives InitRcwHelper pointers to get_Current and GetMany, and
 * EnsureInitialized returns that flag.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_Collections_IIterator_1_Microsoft_Management_Deployment_PackageCatalogReference
    {
        public static bool EnsureInitialized() { return Initialized; }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<global::Microsoft.Management.Deployment.PackageCatalogReference, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
}
