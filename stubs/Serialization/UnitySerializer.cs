// Replaces the save-game serializer's UnitySerializer as the game calls it: an object's marked
// members (see Attributes.cs) to bytes, and those bytes back into an existing object of the same
// type (the player profile, the options and statistics, the keychain dictionary, the cloud copy).
using System;
using System.Collections;
using System.Text;
using System.Text.Json.Nodes;

namespace Serialization
{
    public static class UnitySerializer
    {
        /// <summary>The marked members of obj (the entries of a dictionary or list) as bytes.</summary>
        public static byte[] SerializeForDeserializeInto(object obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");
            var values = new Values(null);
            JsonNode node = obj is IEnumerable && !(obj is string) ? values.Write(obj, obj.GetType()) : values.WriteMembers(obj);
            if (ReferenceEquals(node, Values.Skip)) throw new ArgumentException("A value of type " + obj.GetType() + " can't be saved.");
            return Encoding.UTF8.GetBytes(node.ToJsonString());
        }

        /// <summary>
        /// Sets the members of target from bytes made by SerializeForDeserializeInto; members that the
        /// bytes don't hold keep their values. Throws when the bytes are not such data.
        /// </summary>
        public static void DeserializeInto(byte[] data, object target)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (target == null) throw new ArgumentNullException("target");
            JsonNode node = JsonNode.Parse(Encoding.UTF8.GetString(data));
            var values = new Values(null);
            if (target is IDictionary)
            {
                object read;
                if (!values.TryRead(node, target.GetType(), out read) || read == null) throw new FormatException("Not the data of a " + target.GetType());
                var dict = (IDictionary)target;
                dict.Clear();
                foreach (DictionaryEntry e in (IDictionary)read) dict[e.Key] = e.Value;
                return;
            }
            if (target is IList && !target.GetType().IsArray)
            {
                object read;
                if (!values.TryRead(node, target.GetType(), out read) || read == null) throw new FormatException("Not the data of a " + target.GetType());
                var list = (IList)target;
                list.Clear();
                foreach (object item in (IList)read) list.Add(item);
                return;
            }
            var o = node as JsonObject;
            if (o == null) throw new FormatException("Not the data of a " + target.GetType());
            values.ReadMembers(o, target);
        }
    }
}
