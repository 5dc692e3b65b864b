namespace Zaltario.UDMAPI
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using UNET.Marshalling;

    /// <summary>
    /// Wraps retrieval of client data into one more managed class for ease of use alongside IDisposable
    /// 
    /// <para>
    /// This code relieves pattern is stated in the blog here: https://stackoverflow.com/questions/538060/proper-use-of-the-idisposable-interface
    /// </para>
    /// </summary>
    /// <typeparam name="DataType">The data type for the client data</typeparam>
    /// <typeparam name="Marshaller">The marshaller associated with that data type</typeparam>
    public class ClientDataWrapper<DataType, Marshaller> : IDisposable
        where Marshaller : Zaltario.UBase.IMarshaller<DataType>, new()
    {
        /// <summary>
        /// Native buffer handle owned by this wrapper. It is IntPtr.Zero once released.
        /// </summary>
        private IntPtr handle;
        private bool disposedValue;

        /// <summary>
        /// Constructs a Client Data Wrapper
        /// </summary>
        public ClientDataWrapper()
        {
            // The handle is allocated on construction, so every instance must be disposed, or
            // finalized, to release it.
            handle = Client.UCreateBufferHandle();
        }

        public bool GetData(out DataType data)
        {
            int bufferSize;
            // bufferSize is filled by the native call and is only valid when the returned pointer
            // is non-zero.
            IntPtr bufferData = Client.UGetBufferData(handle, out bufferSize);

            // An empty or missing buffer yields default data and false, without calling the
            // marshaller.
            if (bufferSize == 0 || bufferData == IntPtr.Zero)
            {
                data = default(DataType);
                return false;
            }

            byte[] dataBytes = new byte[bufferSize];
            // Copies into managed memory first, so the unmarshaller never reads native memory that
            // the client might change or free.
            Marshal.Copy(bufferData, dataBytes, 0, bufferSize);

            using (var stream = new MemoryStream(dataBytes))
            using (var reader = new UBinaryReader(stream))
            {
                // A new Marshaller is created per call; the new() constraint requires a
                // parameterless constructor.
                new Marshaller().Unmarshall(reader, out data);
                return true;
            }
        }

        /// <summary>
        /// Returns the raw handle without transferring ownership. It becomes invalid after Dispose.
        /// </summary>
        public IntPtr GetHandle()
        {
            return this.handle;
        }

        //popular pattern for IDisposable from MSDN DOcs, realted Reference URL: https://msdn.microsoft.com/en-us/library/system.idisposable.aspx

        protected virtual void Dispose(bool disposing)
        {
            // Both the Dispose and finalizer paths only release the native handle, which is valid
            // from either path. No managed objects are touched.
            if (!this.disposedValue)
            {
                if (this.handle != IntPtr.Zero)
                {
                    Client.UReleaseBufferHandle(this.handle);
                    this.handle = IntPtr.Zero;
                }

                this.disposedValue = true;
            }
        }

        //This code added to correctly implement the disposable pattern.
        ~ClientDataWrapper()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            this.Dispose(false);
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            this.Dispose(true);

            // The handle is already released, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }
    }
}
