/*
 * Sets or deletes a named property value for a row by serializing the row's key list into an
 * in-memory buffer and passing it, with the UTF-8 property name and value text, to the statically
 * imported client calls. It also declares an interface for insert, update and remove row callbacks
 * read through binary readers, and a parameterless schema event delegate.
 */
using System.IO;
using static Zaltario.UDMAPI.Client;

namespace Zaltario.UDMAPI
{
  public class PropertySetterBase<T,U>: IPropertySetter<T,U> where T: IKeyRow
  {
    private readonly string property;
    public PropertySetterBase(string property)
    {
      this.property = property;
    }
    public bool SetValue(T row, U value)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        using (UNET.Marshalling.UBinaryWriter writer = new UNET.Marshalling.UBinaryWriter(stream))
        {
          // The row's keys are written as a list of strings; both methods build the same key
          // buffer this way.
          new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>().Marshall(writer, row.ToKeyList());
          // GetBuffer returns the whole backing array, which can be longer than the written data,
          // so the stream length is passed separately; a null value throws on ToString.
          return USetPropertyValue(MarshallUtils.ToUTF8(this.property), stream.GetBuffer(), (int) stream.Length, MarshallUtils.ToUTF8(value.ToString()));
        }
      }
    }
    public bool DeleteValue(T row)
    {
      using (MemoryStream stream = new MemoryStream())
      {
        using (UNET.Marshalling.UBinaryWriter writer = new UNET.Marshalling.UBinaryWriter(stream))
        {
          new ZaltarioMarshalling.System.Collections.Generic.List<string, ZaltarioMarshalling.System.String>().Marshall(writer, row.ToKeyList());
          return UDeletePropertyValue(MarshallUtils.ToUTF8(this.property), stream.GetBuffer(), (int) stream.Length);
        }
      }
    }
  }
  public interface IPropertyCallbackManager
  {
    void OnInsert(UNET.Marshalling.UBinaryReader row);
    /// <summary>
    /// Takes the row's prior state first, then its new state.
    /// </summary>
    void OnUpdate(UNET.Marshalling.UBinaryReader before, UNET.Marshalling.UBinaryReader row);
    void OnRemove(UNET.Marshalling.UBinaryReader row);
  }
  public delegate void SchemaEventHandler();
}
