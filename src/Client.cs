namespace Zaltario.UDMAPI
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Calls into the native UDM client library. Strings are passed as NUL-terminated UTF-8
    /// (see <see cref="MarshallUtils.ToUTF8"/>); marshalled data is passed with its length.
    /// </summary>
    internal static class Client
    {
        private const string Library = "udm";

        [DllImport(Library)]
        internal static extern IntPtr UCreateBufferHandle();

        [DllImport(Library)]
        internal static extern IntPtr UGetBufferData(IntPtr handle, out int size);

        [DllImport(Library)]
        internal static extern void UReleaseBufferHandle(IntPtr handle);

        [DllImport(Library)]
        internal static extern bool USetPropertyValue(byte[] property, byte[] keys, int keysLength, byte[] value);

        [DllImport(Library)]
        internal static extern bool UDeletePropertyValue(byte[] property, byte[] keys, int keysLength);

        [DllImport(Library)]
        internal static extern bool UGetPropertyKeyFromTypedInjection(IntPtr handle, byte[] property, byte[] value, int valueLength);

        [DllImport(Library)]
        internal static extern bool UCommitChanges(byte[] source, byte[] changes);
    }
}
