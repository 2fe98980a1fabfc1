// Stand-in for Unity Netcode's FastBufferWriter and FastBufferReader: byte buffers over managed
// arrays. Like the real structs, copies share one position and one set of bytes (a handle), so a
// writer handed to a callback by value still fills the caller's buffer. Values are written in
// memory layout (little-endian); a string is a uint char count then the chars, two bytes each or
// one with oneByteChars.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    internal sealed class BufferHandle
    {
        internal byte[] Data;
        internal int Length;
        internal int Position;
        internal int MaxCapacity;

        internal byte[] Live
        {
            get
            {
                if (Data == null) throw new ObjectDisposedException("FastBuffer", "The buffer was disposed.");
                return Data;
            }
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private BufferHandle _h;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            _h = new BufferHandle { Data = new byte[size], MaxCapacity = maxSize < size ? size : maxSize };
        }

        public int Length => Math.Max(_h.Length, _h.Position);

        public void Dispose()
        {
            if (_h != null) _h.Data = null;
        }

        // Room for `bytes` more at the position, growing the buffer up to MaxCapacity.
        public bool TryBeginWrite(int bytes)
        {
            byte[] data = _h.Live;
            int need = _h.Position + bytes;
            if (need <= data.Length) return true;
            if (need > _h.MaxCapacity) return false;
            int grown = Math.Min(_h.MaxCapacity, Math.Max(need, data.Length * 2));
            Array.Resize(ref _h.Data, grown);
            return true;
        }

        private Span<byte> Take(int bytes)
        {
            if (!TryBeginWrite(bytes))
                throw new OverflowException("Writing past the end of the buffer (" + (_h.Position + bytes) + " > " + _h.MaxCapacity + " bytes)");
            var span = new Span<byte>(_h.Data, _h.Position, bytes);
            _h.Position += bytes;
            if (_h.Position > _h.Length) _h.Length = _h.Position;
            return span;
        }

        public void WriteByteSafe(byte value) => Take(1)[0] = value;

        /// <summary>
        /// Unlike Netcode, where WriteValue and ReadValue need a TryBeginWrite or TryBeginRead
        /// first (editor builds throw without one), the non-Safe calls in this stub need none: Take
        /// checks every call and the writer grows by itself, so WriteValue and WriteValueSafe (and
        /// ReadValue and ReadValueSafe) behave the same.
        /// </summary>
        public void WriteValue<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Take(Unsafe.SizeOf<T>()), in value);
        public void WriteValueSafe<T>(in T value) where T : unmanaged => WriteValue(in value);

        public void WriteValue(string s, bool oneByteChars = false)
        {
            WriteValue((uint)s.Length);
            Span<byte> to = Take(s.Length * (oneByteChars ? 1 : 2));
            for (int i = 0; i < s.Length; i++)
            {
                if (oneByteChars) to[i] = (byte)s[i];
                else { to[2 * i] = (byte)s[i]; to[2 * i + 1] = (byte)(s[i] >> 8); }
            }
        }
        public void WriteValueSafe(string s, bool oneByteChars = false) => WriteValue(s, oneByteChars);

        public byte[] ToArray()
        {
            byte[] copy = new byte[Length];
            Array.Copy(_h.Live, copy, copy.Length);
            return copy;
        }
    }

    public struct FastBufferReader : IDisposable
    {
        private BufferHandle _h;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            if (length < 0) length = buffer.Length - offset;
            byte[] copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            _h = new BufferHandle { Data = copy, Length = length, MaxCapacity = length };
        }

        public int Position => _h.Position;
        public int Length => _h.Length;

        public void Dispose()
        {
            if (_h != null) _h.Data = null;
        }

        public void Seek(int where)
        {
            if (where < 0 || where > _h.Length) throw new ArgumentOutOfRangeException(nameof(where));
            _h.Position = where;
        }

        public bool TryBeginRead(int bytes) => _h.Live != null && _h.Position + bytes <= _h.Length;

        private ReadOnlySpan<byte> Take(int bytes)
        {
            if (!TryBeginRead(bytes))
                throw new OverflowException("Reading past the end of the buffer (" + (_h.Position + bytes) + " > " + _h.Length + " bytes)");
            var span = new ReadOnlySpan<byte>(_h.Data, _h.Position, bytes);
            _h.Position += bytes;
            return span;
        }

        public void ReadByteSafe(out byte value) => value = Take(1)[0];

        public void ReadValue<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        public void ReadValueSafe<T>(out T value) where T : unmanaged => ReadValue(out value);

        public void ReadValue(out string s, bool oneByteChars = false)
        {
            ReadValue(out uint count);
            if (count > int.MaxValue / 2) throw new OverflowException("Reading a string longer than the buffer");
            ReadOnlySpan<byte> from = Take((int)count * (oneByteChars ? 1 : 2));
            var chars = new char[count];
            for (int i = 0; i < chars.Length; i++)
                chars[i] = oneByteChars ? (char)from[i] : (char)(from[2 * i] | from[2 * i + 1] << 8);
            s = new string(chars);
        }
        public void ReadValueSafe(out string s, bool oneByteChars = false) => ReadValue(out s, oneByteChars);
    }
}
