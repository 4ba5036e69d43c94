/*
 * Readies the string iterator type for interop once: reading Initialized first runs Init, which
 * passes pointers to get_Current and GetMany to InitRcwHelper, and EnsureInitialized returns it.
 */
namespace WinRT.GenericTypeInstantiations
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    internal static partial class Windows_Foundation_Collections_IIterator_1_String
    {
        public static bool EnsureInitialized() { return Initialized; }

        private static unsafe bool Init()
        {
            global::ABI.System.Collections.Generic.IEnumeratorMethods<string, nint>.InitRcwHelper(&get_Current, &GetMany);
            return true;
        }

        private static bool Initialized { get; } = Init();
    }
}
