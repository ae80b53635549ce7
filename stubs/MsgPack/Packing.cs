// Stand-in for MsgPack.Cli's packing API (Packer, Unpacker, MessagePackObject, IPackable,
// IUnpackable, PackingOptions), written from this project's calls; bytes are written and read by
// the MessagePack package's MessagePackWriter and MessagePackReader.
using System;
using System.Buffers;
using System.Collections.Generic;
using MessagePack;

namespace MsgPack
{
    public class PackingOptions
    {
    }

    public interface IPackable
    {
        void PackToMessage(Packer packer, PackingOptions options);
    }

    public interface IUnpackable
    {
        void UnpackFromMessage(Unpacker unpacker);
    }

    public class Packer
    {
        internal delegate void WriteAction(ref MessagePackWriter writer);

        private readonly ByteBufferWriter _buffer = new ByteBufferWriter();

        internal Packer()
        {
        }

        internal void Write(WriteAction write)
        {
            var writer = new MessagePackWriter(_buffer);
            write(ref writer);
            writer.Flush();
        }

        internal byte[] ToArray()
        {
            return _buffer.ToArray();
        }

        public void PackNull()
        {
            Write((ref MessagePackWriter w) => w.WriteNil());
        }

        /// <summary>Writes an array header carrying the item count of <paramref name="array"/>.</summary>
        public void PackArrayHeader<T>(IList<T> array)
        {
            PackArrayHeader(array.Count);
        }

        internal void PackArrayHeader(int count)
        {
            Write((ref MessagePackWriter w) => w.WriteArrayHeader(count));
        }

        public void Pack(byte value)
        {
            Write((ref MessagePackWriter w) => w.Write(value));
        }
    }

    /// <summary>Growable byte buffer for MessagePackWriter (ArrayBufferWriter is missing on .NET Framework).</summary>
    internal sealed class ByteBufferWriter : IBufferWriter<byte>
    {
        private byte[] _bytes = new byte[256];
        private int _count;

        public void Advance(int count) => _count += count;

        public Memory<byte> GetMemory(int sizeHint = 0) => Reserve(sizeHint).AsMemory(_count);

        public Span<byte> GetSpan(int sizeHint = 0) => Reserve(sizeHint).AsSpan(_count);

        public byte[] ToArray() => _bytes.AsSpan(0, _count).ToArray();

        private byte[] Reserve(int sizeHint)
        {
            var needed = _count + Math.Max(sizeHint, 1);
            if (needed > _bytes.Length)
                Array.Resize(ref _bytes, Math.Max(needed, _bytes.Length * 2));
            return _bytes;
        }
    }

    public class Unpacker
    {
        internal delegate T ReadFunc<T>(ref MessagePackReader reader);

        private readonly ReadOnlyMemory<byte> _data;
        private int _position;
        private int _unreadItems;

        internal Unpacker(byte[] data)
        {
            _data = data;
        }

        /// <summary>True when the item just read was an array header; LastReadData then holds its count.</summary>
        public bool IsArrayHeader { get; private set; }

        public MessagePackObject LastReadData { get; private set; }

        internal T Read<T>(ReadFunc<T> read)
        {
            var reader = new MessagePackReader(_data.Slice(_position));
            var value = read(ref reader);
            _position += (int)reader.Consumed;
            return value;
        }

        internal void Skip()
        {
            Read((ref MessagePackReader r) => { r.Skip(); return 0; });
        }

        /// <summary>Reads the next item's array header (or nil) before a type unpacks itself.</summary>
        internal void ReadHeaderForSelfUnpacking()
        {
            IsArrayHeader = !Read((ref MessagePackReader r) => r.TryReadNil());
            _unreadItems = IsArrayHeader ? Read((ref MessagePackReader r) => r.ReadArrayHeader()) : 0;
            LastReadData = new MessagePackObject(IsArrayHeader ? (object)(long)_unreadItems : null);
        }

        /// <summary>Skips the items of the current array that the self-unpacking type left unread.</summary>
        internal void SkipUnreadItems()
        {
            for (; _unreadItems > 0; _unreadItems--)
                Skip();
            IsArrayHeader = false;
        }

        /// <summary>Reads the items of the array whose header was just read; null when there is none.</summary>
        public MessagePackObject? UnpackSubtree()
        {
            if (!IsArrayHeader)
                return null;
            var items = new List<MessagePackObject>();
            for (; _unreadItems > 0; _unreadItems--)
                items.Add(Read((ref MessagePackReader r) => ReadObject(ref r)));
            return new MessagePackObject(items);
        }

        private static MessagePackObject ReadObject(ref MessagePackReader reader)
        {
            switch (reader.NextMessagePackType)
            {
                case MessagePackType.Nil:
                    reader.ReadNil();
                    return new MessagePackObject(null);
                case MessagePackType.Integer:
                    return new MessagePackObject(reader.ReadInt64());
                case MessagePackType.Array:
                    var items = new MessagePackObject[reader.ReadArrayHeader()];
                    for (var i = 0; i < items.Length; i++)
                        items[i] = ReadObject(ref reader);
                    return new MessagePackObject(items);
                // Only nil, integers (read as Int64) and arrays of these unpack in this stub;
                // strings, maps, booleans, floats and binary items throw NotSupportedException,
                // whereas MsgPack.Cli's MessagePackObject can hold any MessagePack type.
                default:
                    throw new NotSupportedException("Unsupported item type " + reader.NextMessagePackType);
            }
        }
    }

    public struct MessagePackObject
    {
        private readonly object _value;

        internal MessagePackObject(object value)
        {
            _value = value;
        }

        public int AsInt32()
        {
            return checked((int)AsInteger());
        }

        public byte AsByte()
        {
            return checked((byte)AsInteger());
        }

        public IList<MessagePackObject> AsList()
        {
            return _value as IList<MessagePackObject> ?? throw new InvalidOperationException("Not an array.");
        }

        private long AsInteger()
        {
            return _value is long value ? value : throw new InvalidOperationException("Not an integer.");
        }
    }
}
