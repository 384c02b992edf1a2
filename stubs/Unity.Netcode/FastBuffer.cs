// Stand-in for Netcode's FastBufferWriter/FastBufferReader, BytePacker and ByteUnpacker. Copies of a writer or reader
// share one buffer and position, as in the library.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Netcode
{
    public struct FastBufferWriter
    {
        public struct ForPrimitives { }

        internal readonly BinaryWriter Data;
        FastBufferWriter(BinaryWriter data) { Data = data; }
        internal static FastBufferWriter Open() => new(new BinaryWriter(new MemoryStream()));
        internal byte[] ToArray() { Data.Flush(); return ((MemoryStream)Data.BaseStream).ToArray(); }

        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
            => Data.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            Data.Write(s.Length);
            foreach (char c in s)
                if (oneByteChars) Data.Write((byte)c);
                else Data.Write((ushort)c);
        }
    }

    public struct FastBufferReader
    {
        internal readonly BinaryReader Data;
        internal FastBufferReader(byte[] bytes) { Data = new BinaryReader(new MemoryStream(bytes, false)); }

        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        {
            byte[] bytes = Data.ReadBytes(Unsafe.SizeOf<T>());
            if (bytes.Length < Unsafe.SizeOf<T>()) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(bytes);
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            // Reading past the end throws BinaryReader's EndOfStreamException here, where
            // Netcode's safe read throws OverflowException.
            var chars = new char[Data.ReadInt32()];
            for (int i = 0; i < chars.Length; i++) chars[i] = oneByteChars ? (char)Data.ReadByte() : (char)Data.ReadUInt16();
            s = new string(chars);
        }
    }

    public static class BytePacker
    {
        /// <summary>
        /// Uses .NET's 7-bit integer encoding, so the bytes match only this stub's reader, not
        /// Netcode's bit-packed format.
        /// </summary>
        public static void WriteValueBitPacked(FastBufferWriter writer, int value) => writer.Data.Write7BitEncodedInt(value);
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value) => value = reader.Data.Read7BitEncodedInt();
    }
}
