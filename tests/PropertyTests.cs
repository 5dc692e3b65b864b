/*
 * Exercises the property setters, the reverse getter and BatchChange on rows keyed by an int id
 * and a name. Row and RowMarshaller give the key shape that each getter decodes. Setter<U> passes
 * deletes to the batch but refuses direct sets, so the tests call BatchChange.Set themselves.
 * Values written under a property name are read back through a separate getter built with the same
 * name, and each test uses property names of its own.
 */
namespace Zaltario.UDMAPI.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UNET.Marshalling;
    using Xunit;
    using Zaltario.UBase;
    using KeyList = ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>;
    using StringMarshaller = ZaltarioMarshalling.System.String;

    public class Row : IKeyRow
    {
        public Row(int id, string name)
        {
            this.Id = id;
            this.Name = name;
        }

        public int Id { get; }

        public string Name { get; }

        /// <summary>
        /// Keys is virtual so that LongKeyRow can replace it with a single long key.
        /// </summary>
        public virtual IEnumerable<object> Keys => new object[] { this.Id, this.Name };

        /// <summary>
        /// The id is written in invariant culture so that RowMarshaller's int.Parse reads it back
        /// the same way under any culture.
        /// </summary>
        public List<string> ToKeyList() => new List<string> { this.Id.ToString(CultureInfo.InvariantCulture), this.Name };
    }

    public class RowMarshaller : IMarshaller<Row>
    {
        public void Marshall(UBinaryWriter writer, Row row) => new KeyList().Marshall(writer, row.ToKeyList());

        public void Unmarshall(UBinaryReader reader, out Row row)
        {
            new KeyList().Unmarshall(reader, out List<string> keys);
            // keys[0] must hold the id and keys[1] the name, matching the order of ToKeyList.
            row = new Row(int.Parse(keys[0], CultureInfo.InvariantCulture), keys[1]);
        }
    }

    public class Setter<U> : IPropertyBatchSetter<Row, U>
    {
        public Setter(string property) => this.Property = property;

        public string Property { get; }

        /// <summary>
        /// Direct sets throw here; only DeleteValue passes through to the batch.
        /// </summary>
        public bool SetValue(BatchChange batch, Row key, U value) => throw new NotSupportedException("the tests call BatchChange.Set");

        public bool DeleteValue(BatchChange batch, Row key) => batch.Delete(this, key);
    }

    public class PropertyTests
    {
        private class LongKeyRow : Row
        {
            public LongKeyRow() : base(0, "") { }

            /// <summary>
            /// A key list holding one long, which BatchChange.Set is expected to reject with
            /// NotSupportedException.
            /// </summary>
            public override IEnumerable<object> Keys => new object[] { 1L };
        }

        /// <summary>
        /// Door's fixed Id and DynamicType give the text "7:Door" that the batch test reads back.
        /// </summary>
        private class Door : IObject
        {
            public long Id => 7;

            public string DynamicType => "Door";
        }

        private static PropertyReverseGetterBase<Row, string, RowMarshaller, StringMarshaller> Getter(string property)
        {
            return new PropertyReverseGetterBase<Row, string, RowMarshaller, StringMarshaller>(property);
        }

        private static void AssertFinds(string property, string value, int id, string name)
        {
            // A new getter is built for each lookup, and the found row's id and name are compared
            // as a pair.
            Assert.True(Getter(property).GetKey(value, out Row row));
            Assert.Equal((id, name), (row.Id, row.Name));
        }

        [Fact]
        public void SetValueThenGetKeyFindsEachRow()
        {
            var setter = new PropertySetterBase<Row, string>("colour");
            Assert.True(setter.SetValue(new Row(1, "front"), "red"));
            Assert.True(setter.SetValue(new Row(2, "back"), "blue"));

            AssertFinds("colour", "red", 1, "front");
            AssertFinds("colour", "blue", 2, "back");
            // A value that no row holds gives false and a null row.
            Assert.False(Getter("colour").GetKey("green", out Row none));
            Assert.Null(none);
        }

        [Fact]
        public void DeleteValueClearsTheRow()
        {
            var setter = new PropertySetterBase<Row, int>("floor");
            var row = new Row(3, "lift");
            Assert.True(setter.SetValue(row, 5));
            Assert.True(setter.DeleteValue(row));

            // The int 5 is looked up through the string getter as the text "5". After the delete
            // it is no longer found, and a second delete of the same row returns false.
            Assert.False(Getter("floor").GetKey("5", out _));
            Assert.False(setter.DeleteValue(row));
        }

        [Fact]
        public void BatchCommitsEveryKindOfChangeInOneCall()
        {
            var gone = new Row(9, "gone");
            // The row gets a value outside the batch first, so the batched delete has something to
            // remove.
            new PropertySetterBase<Row, string>("batch.deleted").SetValue(gone, "old");

            var batch = new BatchChange();
            Assert.True(batch.Set(new Setter<string>("batch.text"), new Row(1, "a"), "hello \"world\""));
            Assert.True(batch.Set(new Setter<bool>("batch.flag"), new Row(2, "b"), true));
            Assert.True(batch.Set(new Setter<int>("batch.count"), new Row(3, "c"), -42));
            Assert.True(batch.Set(new Setter<double>("batch.ratio"), new Row(4, "d"), 0.1));
            Assert.True(batch.Set(new Setter<DateTime>("batch.time"), new Row(5, "e"), new DateTime(1970, 1, 1, 0, 0, 1, 500)));
            Assert.True(batch.Set(new Setter<Door>("batch.door"), new Row(6, "f"), new Door()));
            Assert.True(new Setter<string>("batch.deleted").DeleteValue(batch, gone));
            // Six sets and one delete make 7 pending changes.
            Assert.Equal(7, batch.Count);

            Assert.True(batch.Commit());
            Assert.Equal(0, batch.Count);
            AssertFinds("batch.text", "hello \"world\"", 1, "a");
            // Each value is read back as text. true becomes "true", -42 becomes "-42", 0.1 becomes
            // "0.1", and a DateTime 1.5 seconds after the Unix epoch becomes "1500", its
            // milliseconds since the epoch. A Door becomes its Id and DynamicType joined by a
            // colon.
            AssertFinds("batch.flag", "true", 2, "b");
            AssertFinds("batch.count", "-42", 3, "c");
            AssertFinds("batch.ratio", "0.1", 4, "d");
            AssertFinds("batch.time", "1500", 5, "e");
            AssertFinds("batch.door", "7:Door", 6, "f");
            Assert.False(Getter("batch.deleted").GetKey("old", out _));
        }

        [Fact]
        public void BatchRefusesWhatItCannotSend()
        {
            var batch = new BatchChange();
            var row = new Row(1, "a");
            // A null value is refused with false, not an exception. A DateTime before the epoch, a
            // long key, a null setter and a null key each throw.
            Assert.False(batch.Set(new Setter<string>("rules.text"), row, null));
            Assert.False(batch.Set(new Setter<Door>("rules.door"), row, null));
            Assert.Throws<ArgumentOutOfRangeException>(() => batch.Set(new Setter<DateTime>("rules.time"), row, new DateTime(1969, 12, 31)));
            Assert.Throws<NotSupportedException>(() => batch.Set(new Setter<string>("rules.text"), new LongKeyRow(), "x"));
            Assert.Throws<ArgumentNullException>(() => batch.Set(null, row, "x"));
            Assert.Throws<ArgumentNullException>(() => batch.Set(new Setter<string>("rules.text"), null, "x"));

            // None of the refused changes is queued, and committing the empty batch still returns
            // true.
            Assert.Equal(0, batch.Count);
            Assert.True(batch.Commit());
        }
    }
}
