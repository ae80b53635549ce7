// Stand-in for MsgPack.Cli's serialization attributes (MessagePackMember, MessagePackKnownType,
// MessagePackIgnore, NilImplication), written from this project's calls.
using System;

namespace MsgPack.Serialization
{
    /// <summary>How a nil or missing item reads; either way the member is left at its default.</summary>
    public enum NilImplication
    {
        MemberDefault,
        Null
    }

    /// <summary>Marks a packed member; <see cref="Id"/> is its position in the packed array.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class MessagePackMemberAttribute : Attribute
    {
        public MessagePackMemberAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; }

        public string Name { get; set; }

        public NilImplication NilImplication { get; set; }
    }

    /// <summary>
    /// Binds a wire tag to a concrete type, on a member or on its declared type; such values pack
    /// as [tag, object].
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class MessagePackKnownTypeAttribute : Attribute
    {
        public MessagePackKnownTypeAttribute(string typeIdentifier, Type bindingType)
        {
            TypeIdentifier = typeIdentifier;
            BindingType = bindingType;
        }

        public string TypeIdentifier { get; }

        public Type BindingType { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class MessagePackIgnoreAttribute : Attribute
    {
    }
}
