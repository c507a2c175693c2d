// Replaces the save-game serializer's attributes (the game marks its saved members with them).
// What they mean here, read off the game's classes:
//  - public instance fields are saved unless marked [DoNotSerialize] (or [NonSerialized]);
//  - [Serialize] adds a private field or a property;
//  - [SerializeAll] on a type saves all its instance fields, private ones too;
//  - [SaveGameSerialize], [SaveGameCoroutineSerialize] and [SaveGameSerializeInterface] mark the
//    types that take part in a save; the values of every type are written by the rules above, so
//    these only mark (running coroutines are not saved by this replacement).
using System;
using System.Collections.Generic;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class SerializeAttribute : Attribute { }

[AttributeUsage(AttributeTargets.All)]
public class DoNotSerialize : Attribute { }

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class SerializeAll : Attribute { }

[AttributeUsage(AttributeTargets.All)]
public class SaveGameSerializeAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public class SaveGameCoroutineSerializeAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Interface)]
public class SaveGameSerializeInterfaceAttribute : Attribute { }

namespace Serialization
{
    /// <summary>
    /// Marks a SerializerExtensionBase&lt;T&gt; class as the writer and reader of values of type T.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SerializerAttribute : Attribute
    {
        public readonly Type SerializesType;
        public SerializerAttribute(Type serializesType) { SerializesType = serializesType; }
    }

    /// <summary>
    /// Like SerializerAttribute, for the type and every type derived from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SubTypeSerializerAttribute : Attribute
    {
        public readonly Type SerializesType;
        public SubTypeSerializerAttribute(Type serializesType) { SerializesType = serializesType; }
    }

    /// <summary>
    /// Marks an ICreateObject class that makes the instances of every type implementing the interface
    /// (the deserializer fills the object it returns).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CreatorForInterface : Attribute
    {
        public readonly Type InterfaceType;
        public CreatorForInterface(Type interfaceType) { InterfaceType = interfaceType; }
    }

    public interface ICreateObject
    {
        object Create(Type itemType);
    }

    /// <summary>
    /// A member marked [Specialist(typeof(X))] is saved as X.Serialize(value) and read back through
    /// X.Deserialize.
    /// </summary>
    public interface ISpecialist
    {
        object Serialize(object value);
        object Deserialize(object value);
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class SpecialistAttribute : Attribute
    {
        public readonly Type Type;
        public SpecialistAttribute(Type type) { Type = type; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SpecialistProvider : Attribute { }

    /// <summary>
    /// Base of the classes that write a value of type T as a list of values (Save) and make it again
    /// from them (Load).
    /// </summary>
    public abstract class SerializerExtensionBase<T> : ISerializerExtension
    {
        public abstract IEnumerable<object> Save(T target);
        public abstract object Load(object[] data, object instance);

        IEnumerable<object> ISerializerExtension.SaveObject(object target) { return Save((T)target); }
    }

    internal interface ISerializerExtension
    {
        IEnumerable<object> SaveObject(object target);
        object Load(object[] data, object instance);
    }
}
