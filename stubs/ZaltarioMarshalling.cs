// Stand-in for the maker's ZaltarioMarshalling assembly: marshallers of BCL types, with only the
// members that Zaltario.UDMAPI calls. Inside these namespaces BCL types are named with global::.
namespace ZaltarioMarshalling.System
{
    using UNET.Marshalling;
    using Zaltario.UBase;

    /// <summary>A string as <see cref="global::System.IO.BinaryWriter"/> writes it: 7-bit-encoded length, then UTF-8.</summary>
    public class String : IMarshaller<string>
    {
        public void Marshall(UBinaryWriter writer, string value)
        {
            writer.Write(value);
        }

        public void Unmarshall(UBinaryReader reader, out string value)
        {
            value = reader.ReadString();
        }
    }
}

namespace ZaltarioMarshalling.System.Collections.Generic
{
    using UNET.Marshalling;
    using Zaltario.UBase;

    /// <summary>An Int32 count, then each element through <typeparamref name="TM"/>.</summary>
    public class List<T, TM> : IMarshaller<global::System.Collections.Generic.List<T>>
        where TM : IMarshaller<T>, new()
    {
        public void Marshall(UBinaryWriter writer, global::System.Collections.Generic.List<T> value)
        {
            TM element = new TM();
            writer.Write(value.Count);
            foreach (T item in value)
            {
                element.Marshall(writer, item);
            }
        }

        public void Unmarshall(UBinaryReader reader, out global::System.Collections.Generic.List<T> value)
        {
            TM element = new TM();
            int count = reader.ReadInt32();
            value = new global::System.Collections.Generic.List<T>(count);
            for (int i = 0; i < count; i++)
            {
                T item;
                element.Unmarshall(reader, out item);
                value.Add(item);
            }
        }
    }
}
