// A plain stand-in for Windows' WinRT API (Windows.Foundation and Windows.Storage.Streams) on a
// machine without Windows, answering as a PC with no Bluetooth radio. Only what the program calls.
using System;
using System.Runtime.InteropServices;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        T GetResults();
        void Cancel();
    }

    /// <summary>An operation that has already completed with its result.</summary>
    internal sealed class Done<T> : IAsyncOperation<T>
    {
        private readonly T result;
        private AsyncOperationCompletedHandler<T> completed;

        public Done(T result) { this.result = result; }

        /// <summary>Setting a handler after completion calls it at once, as WinRT does.</summary>
        public AsyncOperationCompletedHandler<T> Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                if (value != null)
                {
                    value(this, AsyncStatus.Completed);
                }
            }
        }

        public AsyncStatus Status { get { return AsyncStatus.Completed; } }
        public Exception ErrorCode { get { return null; } }
        public T GetResults() { return result; }

        /// <summary>Cancelling a finished operation does nothing.</summary>
        public void Cancel() { }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>A buffer over a byte array.</summary>
    internal sealed class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;
        public ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public uint Length { get { return (uint)Bytes.Length; } }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] bytes;
        private int pos;

        private DataReader(byte[] bytes) { this.bytes = bytes; }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public byte ReadByte()
        {
            if (pos >= bytes.Length)
            {
                // E_BOUNDS, as Windows reports a read past the end of the loaded data.
                throw new COMException("The operation attempted to access data outside the valid range.", unchecked((int)0x8000000B));
            }
            return bytes[pos++];
        }

        public void Dispose() { }
    }
}
