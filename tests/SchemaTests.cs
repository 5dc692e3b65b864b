/*
 * Checks that Schemas.Get creates, connects and caches one schema instance per type and cell.
 * CellSchema records which ConnectAsClient overload ran. FlakySchema fails only its first
 * connection, which shows that failures are not cached. NotASchema has no constructor taking a
 * bool, unlike the others, and Get refuses it.
 */
namespace Zaltario.UDMAPI.Tests
{
    using System;
    using Xunit;
    using Zaltario.UBase;
    using Zaltario.UCell;

    public class SchemaTests
    {
        public class CellSchema : IConvertibleSchema, IDisposable
        {
            public CellSchema(bool dataless) { }

            public string ConnectedTo { get; private set; }

            public void ConnectAsClient() { this.ConnectedTo = "global"; }

            public void ConnectAsClient(string cellName) { this.ConnectedTo = cellName; }

            public void Dispose() { }
        }

        public class FlakySchema : IConvertibleSchema, IDisposable
        {
            /// <summary>
            /// The counter is static, so it lasts across Get calls: the first connection throws and
            /// every later one succeeds.
            /// </summary>
            private static int attempts;

            public FlakySchema(bool dataless) { }

            public void ConnectAsClient()
            {
                if (attempts++ == 0)
                {
                    throw new InvalidOperationException("host unreachable");
                }
            }

            public void ConnectAsClient(string cellName) { }

            public void Dispose() { }
        }

        public class NotASchema : IConvertibleSchema, IDisposable
        {
            public void Dispose() { }
        }

        [Fact]
        public void OneConnectedInstancePerTypeAndCell()
        {
            // Get with no argument uses the global overload. An empty or null cell name then
            // returns that same cached instance.
            CellSchema global = Schemas.Get<CellSchema>();
            Assert.Equal("global", global.ConnectedTo);
            Assert.Same(global, Schemas.Get<CellSchema>(""));
            Assert.Same(global, Schemas.Get<CellSchema>((string)null));

            CellSchema north = Schemas.Get<CellSchema>("north");
            Assert.NotSame(global, north);
            Assert.Equal("north", north.ConnectedTo);
            Assert.Same(north, Schemas.Get<CellSchema>("north"));

            // A Cell connects by its id as text, so Cell(42) connects to "42". The nil cell, with
            // id 0, throws SchemaConnectionException.
            Assert.Equal("42", Schemas.Get<CellSchema>(new Cell(42)).ConnectedTo);
            Assert.Throws<SchemaConnectionException>(() => Schemas.Get<CellSchema>(new Cell(0)));
        }

        [Fact]
        public void UnusableOrFailingSchemasThrowAndRetry()
        {
            Assert.Throws<SchemaConnectionException>(() => Schemas.Get<NotASchema>());

            // The wrapped exception carries the inner message, and the next Get retries the
            // connection and succeeds.
            var failure = Assert.Throws<SchemaConnectionException>(() => Schemas.Get<FlakySchema>());
            Assert.Contains("host unreachable", failure.Message);
            Assert.NotNull(Schemas.Get<FlakySchema>());
        }

        [Fact]
        public void ShortcutsGiveTheSharedSchemas()
        {
            // Naming and SpatialOwnership return the global instances of those two schema types.
            Assert.Same(Schemas.Get<Zaltario.UName.Naming.Schema>(), Schemas.Naming);
            Assert.Same(Schemas.Get<Zaltario.USpatial.Ownership.Schema>(), Schemas.SpatialOwnership);
        }
    }
}
