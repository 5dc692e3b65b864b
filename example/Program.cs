// A short tour of Zaltario.UDMAPI, as a caller uses it. Rooms are rows keyed by floor and name.
using System;
using System.Collections.Generic;
using System.Globalization;
using UNET.Marshalling;
using Zaltario.UBase;
using Zaltario.UDMAPI;
using KeyList = ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>;
using StringMarshaller = ZaltarioMarshalling.System.String;

// The setter here and the reverse getter at 16 reach the same values only because both are given
// the property name "room.colour".
var colour = new PropertySetterBase<Room, string>("room.colour");
colour.SetValue(new Room(1, "kitchen"), "yellow");
colour.SetValue(new Room(1, "hall"), "white");
colour.SetValue(new Room(2, "study"), "green");
// The marshaller type arguments are for the key type, Room, and for the value type, string.
var byColour = new PropertyReverseGetterBase<Room, string, RoomMarshaller, StringMarshaller>("room.colour");
// The bool returned by GetKey is not checked here. On a miss, the tests expect the out row to be
// null.
byColour.GetKey("green", out Room room);
Console.WriteLine($"green room: floor {room.Floor}, {room.Name}");
// The room being deleted was rebuilt by RoomMarshaller from the keys "2" and "study". So the
// delete matches rows by key values, not by object identity.
colour.DeleteValue(room);
Console.WriteLine($"green room found after clearing it: {byColour.GetKey("green", out _)}");

var batch = new BatchChange();
var use = new StringBatchSetter("room.use");
use.SetValue(batch, new Room(1, "kitchen"), "cooking");
use.SetValue(batch, new Room(2, "study"), "reading");
use.DeleteValue(batch, new Room(1, "hall"));
// Count includes the delete as well as the two sets.
Console.WriteLine($"batched changes: {batch.Count}");
bool committed = batch.Commit();
// After a successful Commit, the tests expect Count to be 0.
Console.WriteLine($"committed: {committed}, changes left: {batch.Count}");
new PropertyReverseGetterBase<Room, string, RoomMarshaller, StringMarshaller>("room.use").GetKey("reading", out room);
Console.WriteLine($"reading room: floor {room.Floor}, {room.Name}");

// Inside this block the thread already holds a write transaction, so constructing a second one
// throws InvalidOperationException.
using (new CellularWriteTransaction())
{
    try
    {
        new CellularWriteTransaction();
    }
    catch (InvalidOperationException)
    {
        Console.WriteLine("second write transaction on this thread: refused");
    }
}

Console.WriteLine($"Schemas.Naming twice gives one instance: {ReferenceEquals(Schemas.Naming, Schemas.Naming)}");

/// <summary>
/// Room's key list puts the floor first, as invariant-culture text, then the name. RoomMarshaller
/// writes and parses the keys in that order.
/// </summary>
class Room : IKeyRow
{
    public Room(int floor, string name)
    {
        this.Floor = floor;
        this.Name = name;
    }

    public int Floor { get; }

    public string Name { get; }

    public IEnumerable<object> Keys => new object[] { this.Floor, this.Name };

    public List<string> ToKeyList() => new List<string> { this.Floor.ToString(CultureInfo.InvariantCulture), this.Name };
}

/// <summary>
/// A room goes out as a string list: an Int32 count, then each string. For example, Room(2,
/// "study") becomes 2, then "2", then "study".
/// </summary>
class RoomMarshaller : IMarshaller<Room>
{
    public void Marshall(UBinaryWriter writer, Room room) => new KeyList().Marshall(writer, room.ToKeyList());

    public void Unmarshall(UBinaryReader reader, out Room room)
    {
        new KeyList().Unmarshall(reader, out List<string> keys);
        room = new Room(int.Parse(keys[0], CultureInfo.InvariantCulture), keys[1]);
    }
}

class StringBatchSetter : IPropertyBatchSetter<Room, string>
{
    public StringBatchSetter(string property) => this.Property = property;

    public string Property { get; }

    public bool SetValue(BatchChange batch, Room key, string value) => batch.Set(this, key, value);

    public bool DeleteValue(BatchChange batch, Room key) => batch.Delete(this, key);
}
