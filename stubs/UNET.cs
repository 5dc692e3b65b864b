// Stand-in for the maker's UNET assemblies (marshalling streams and monitoring), with only the
// members that Zaltario.UDMAPI calls.
namespace UNET.Marshalling
{
    using System.IO;

    /// <summary>Writes straight through to the stream, as <see cref="BinaryWriter"/> does.</summary>
    public class UBinaryWriter : BinaryWriter
    {
        public UBinaryWriter(Stream stream) : base(stream) { }
    }

    /// <summary>Reads straight from the stream, as <see cref="BinaryReader"/> does.</summary>
    public class UBinaryReader : BinaryReader
    {
        public UBinaryReader(Stream stream) : base(stream) { }
    }
}

namespace UNET.Monitoring
{
    using System.Diagnostics;

    /// <summary>A named stream of monitoring lines, written to <see cref="Trace"/>.</summary>
    public class MonitorStream
    {
        private readonly string name;

        public MonitorStream(string name)
        {
            this.name = name;
        }

        public void WriteLine(string line)
        {
            Trace.WriteLine(line, this.name);
        }
    }
}
