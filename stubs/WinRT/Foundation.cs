// Stand-in for the Windows Runtime (Windows.Foundation, Windows.Storage.Streams,
// Windows.Security.Cryptography): the buffer type and helpers the Bluetooth code uses.
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        /// <summary>
        /// Only a read-only Length here; the WinRT IBuffer also has Capacity and a settable Length.
        /// </summary>
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes ?? new byte[0]; }
        public uint Length => (uint)Bytes.Length;
    }
}

namespace Windows.Security.Cryptography
{
    using Windows.Storage.Streams;

    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ByteBuffer(value == null ? null : (byte[])value.Clone());
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            value = buffer == null ? null : (byte[])((ByteBuffer)buffer).Bytes.Clone();
        }
    }
}
