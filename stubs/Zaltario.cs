// Stand-in for the maker's Zaltario base, cell, naming and spatial ownership assemblies, with only
// the members that Zaltario.UDMAPI calls. The two schema classes stand in for generated schemas of
// other packages: they construct and connect, and hold no data.
namespace Zaltario.UBase
{
    using UNET.Marshalling;

    public interface IMarshaller<T>
    {
        void Marshall(UBinaryWriter writer, T value);

        void Unmarshall(UBinaryReader reader, out T value);
    }

    public interface IObject
    {
        long Id { get; }

        string DynamicType { get; }
    }

    /// <summary>Marks a generated schema class.</summary>
    public interface IConvertibleSchema
    {
    }
}

namespace Zaltario.UCell
{
    public struct Cell
    {
        public Cell(long id)
        {
            this.Id = id;
        }

        public long Id { get; }

        /// <summary>True for the nil cell, whose id is 0.</summary>
        public bool Nil()
        {
            return this.Id == 0;
        }
    }
}

namespace Zaltario.UName.Naming
{
    using System;
    using Zaltario.UBase;

    public class Schema : IConvertibleSchema, IDisposable
    {
        public Schema(bool dataless) { }

        public void ConnectAsClient() { }

        public void ConnectAsClient(string cellName) { }

        public void Dispose() { }
    }
}

namespace Zaltario.USpatial.Ownership
{
    using System;
    using Zaltario.UBase;

    public class Schema : IConvertibleSchema, IDisposable
    {
        public Schema(bool dataless) { }

        public void ConnectAsClient() { }

        public void ConnectAsClient(string cellName) { }

        public void Dispose() { }
    }
}
