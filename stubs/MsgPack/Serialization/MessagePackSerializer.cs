// Stand-in for MsgPack.Cli's MessagePackSerializer, written from this project's calls. Only the
// reflection layer is here; the MessagePack package writes and reads the bytes. An object packs as
// an array in member-id order (gaps as nil); a value whose declared type is abstract or has known
// types packs as [tag, object]; enums by name, Guid and byte[] as bin, DateTime as timestamp.
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using MessagePack;

namespace MsgPack.Serialization
{
    public static class MessagePackSerializer
    {
        public static MessagePackSerializer<T> Get<T>()
        {
            return MessagePackSerializer<T>.Instance;
        }
    }

    public sealed class MessagePackSerializer<T>
    {
        internal static readonly MessagePackSerializer<T> Instance = new MessagePackSerializer<T>();

        public byte[] PackSingleObject(T objectTree)
        {
            var packer = new Packer();
            ObjectPacking.Pack(packer, objectTree, typeof(T), null);
            return packer.ToArray();
        }

        public T UnpackSingleObject(byte[] buffer)
        {
            return (T)ObjectPacking.Unpack(new Unpacker(buffer), typeof(T), null);
        }
    }

    internal static class ObjectPacking
    {
        private sealed class Member
        {
            public PropertyInfo Property;

            /// <summary>The member's own known types, or null to use those of its declared type.</summary>
            public MessagePackKnownTypeAttribute[] KnownTypes;
        }

        private static readonly PackingOptions Options = new PackingOptions();
        private static readonly ConcurrentDictionary<Type, Member[]> MembersByType = new ConcurrentDictionary<Type, Member[]>();
        private static readonly ConcurrentDictionary<Type, MessagePackKnownTypeAttribute[]> KnownTypesByType =
            new ConcurrentDictionary<Type, MessagePackKnownTypeAttribute[]>();

        internal static void Pack(Packer packer, object value, Type declared, MessagePackKnownTypeAttribute[] knownTypes)
        {
            if (value == null)
            {
                packer.PackNull();
                return;
            }
            declared = Nullable.GetUnderlyingType(declared) ?? declared;
            knownTypes = knownTypes ?? KnownTypesOf(declared);
            if (knownTypes.Length == 0 && !declared.IsAbstract)
            {
                PackValue(packer, value, declared);
                return;
            }
            var type = value.GetType();
            var tag = knownTypes.FirstOrDefault(k => k.BindingType == type)?.TypeIdentifier
                ?? throw new SerializationException("No known type tag for " + type + " as " + declared + ".");
            packer.PackArrayHeader(2);
            packer.Write((ref MessagePackWriter w) => w.Write(tag));
            PackValue(packer, value, type);
        }

        private static void PackValue(Packer packer, object value, Type type)
        {
            if (value is IPackable packable)
            {
                packable.PackToMessage(packer, Options);
                return;
            }
            switch (value)
            {
                case byte[] bytes:
                    packer.Write((ref MessagePackWriter w) => w.Write(bytes));
                    return;
                case Guid guid:
                    packer.Write((ref MessagePackWriter w) => w.Write(guid.ToByteArray()));
                    return;
                case Array array:
                    packer.PackArrayHeader(array.Length);
                    foreach (var item in array)
                        Pack(packer, item, type.GetElementType(), null);
                    return;
                case ITuple tuple:
                    packer.PackArrayHeader(tuple.Length);
                    for (var i = 0; i < tuple.Length; i++)
                        Pack(packer, tuple[i], type.GetGenericArguments()[i], null);
                    return;
            }
            if (type.IsEnum)
            {
                packer.Write((ref MessagePackWriter w) => w.Write(value.ToString()));
                return;
            }
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    packer.Write((ref MessagePackWriter w) => w.Write((bool)value));
                    return;
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
                    packer.Write((ref MessagePackWriter w) => w.Write(Convert.ToInt64(value)));
                    return;
                case TypeCode.String:
                    packer.Write((ref MessagePackWriter w) => w.Write((string)value));
                    return;
                case TypeCode.DateTime:
                    packer.Write((ref MessagePackWriter w) => w.Write((DateTime)value));
                    return;
            }
            var members = MembersOf(type);
            packer.PackArrayHeader(members.Length);
            foreach (var member in members)
            {
                if (member == null)
                    packer.PackNull();
                else
                    Pack(packer, member.Property.GetValue(value), member.Property.PropertyType, member.KnownTypes);
            }
        }

        internal static object Unpack(Unpacker unpacker, Type declared, MessagePackKnownTypeAttribute[] knownTypes)
        {
            if (unpacker.Read((ref MessagePackReader r) => r.TryReadNil()))
                return null;
            declared = Nullable.GetUnderlyingType(declared) ?? declared;
            knownTypes = knownTypes ?? KnownTypesOf(declared);
            if (knownTypes.Length == 0 && !declared.IsAbstract)
                return UnpackValue(unpacker, declared);
            if (ReadArrayHeader(unpacker) != 2)
                throw new SerializationException("Expected [tag, object] for " + declared + ".");
            var tag = unpacker.Read((ref MessagePackReader r) => r.ReadString());
            var type = knownTypes.FirstOrDefault(k => k.TypeIdentifier == tag)?.BindingType
                ?? throw new SerializationException("Unknown type tag '" + tag + "' for " + declared + ".");
            return UnpackValue(unpacker, type);
        }

        private static object UnpackValue(Unpacker unpacker, Type type)
        {
            if (typeof(IUnpackable).IsAssignableFrom(type))
            {
                var unpackable = (IUnpackable)Create(type);
                unpacker.ReadHeaderForSelfUnpacking();
                unpackable.UnpackFromMessage(unpacker);
                unpacker.SkipUnreadItems();
                return unpackable;
            }
            if (type == typeof(byte[]))
                return unpacker.Read((ref MessagePackReader r) => r.ReadBytes()?.ToArray());
            if (type == typeof(Guid))
                return new Guid(unpacker.Read((ref MessagePackReader r) => r.ReadBytes().Value.ToArray()));
            if (type.IsEnum)
                return Enum.Parse(type, unpacker.Read((ref MessagePackReader r) => r.ReadString()));
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return unpacker.Read((ref MessagePackReader r) => r.ReadBoolean());
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
                    var number = unpacker.Read((ref MessagePackReader r) => r.ReadInt64());
                    return Convert.ChangeType(number, type);
                case TypeCode.String:
                    return unpacker.Read((ref MessagePackReader r) => r.ReadString());
                case TypeCode.DateTime:
                    return unpacker.Read((ref MessagePackReader r) => r.ReadDateTime());
            }
            var count = ReadArrayHeader(unpacker);
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), count);
                for (var i = 0; i < count; i++)
                    array.SetValue(Unpack(unpacker, type.GetElementType(), null), i);
                return array;
            }
            if (typeof(ITuple).IsAssignableFrom(type))
            {
                var itemTypes = type.GetGenericArguments();
                var items = new object[itemTypes.Length];
                for (var i = 0; i < count; i++)
                {
                    if (i < items.Length)
                        items[i] = Unpack(unpacker, itemTypes[i], null);
                    else
                        unpacker.Skip();
                }
                return Activator.CreateInstance(type, items);
            }
            var members = MembersOf(type);
            var obj = Create(type);
            for (var i = 0; i < count; i++)
            {
                var member = i < members.Length ? members[i] : null;
                if (member == null)
                {
                    unpacker.Skip();
                    continue;
                }
                // Nil leaves the member at its default, which is null for reference types
                // (NilImplication.Null) and the type's default otherwise (MemberDefault).
                var value = Unpack(unpacker, member.Property.PropertyType, member.KnownTypes);
                if (value != null)
                    member.Property.SetValue(obj, value);
            }
            return obj;
        }

        private static int ReadArrayHeader(Unpacker unpacker)
        {
            return unpacker.Read((ref MessagePackReader r) => r.ReadArrayHeader());
        }

        /// <summary>Types without a parameterless constructor are created uninitialized and then filled.</summary>
        private static object Create(Type type)
        {
            if (type.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(type);
#if NETFRAMEWORK
            return FormatterServices.GetUninitializedObject(type);
#else
            return RuntimeHelpers.GetUninitializedObject(type);
#endif
        }

        private static MessagePackKnownTypeAttribute[] KnownTypesOf(Type type)
        {
            return KnownTypesByType.GetOrAdd(type, t => t.GetCustomAttributes<MessagePackKnownTypeAttribute>(false).ToArray());
        }

        /// <summary>
        /// Members indexed by id: the [MessagePackMember] properties, or when a type has none, its
        /// public read-write properties by name. Null entries are gaps.
        /// </summary>
        private static Member[] MembersOf(Type type)
        {
            return MembersByType.GetOrAdd(type, t =>
            {
                var properties = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetCustomAttribute<MessagePackIgnoreAttribute>() == null).ToArray();
                var numbered = properties.Where(p => p.GetCustomAttribute<MessagePackMemberAttribute>() != null).ToArray();
                var byId = numbered.Length > 0
                    ? numbered.Select(p => (Property: p, Id: p.GetCustomAttribute<MessagePackMemberAttribute>().Id)).ToArray()
                    : properties.Where(p => p.CanWrite).OrderBy(p => p.Name, StringComparer.Ordinal).Select((p, i) => (Property: p, Id: i)).ToArray();
                var members = new Member[byId.Length == 0 ? 0 : byId.Max(m => m.Id) + 1];
                foreach (var (property, id) in byId)
                {
                    var knownTypes = property.GetCustomAttributes<MessagePackKnownTypeAttribute>(false).ToArray();
                    members[id] = new Member { Property = property, KnownTypes = knownTypes.Length > 0 ? knownTypes : null };
                }
                return members;
            });
        }
    }
}
