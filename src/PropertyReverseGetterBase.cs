/*
 * Finds the key row whose named property holds a given value by marshalling the value with UM into
 * a memory buffer and handing it, along with the UTF-8 property name, to the client lookup.
 */
using System.IO;
using Zaltario.UBase;
using UNET.Marshalling;

namespace Zaltario.UDMAPI
{
    public class PropertyReverseGetterBase<T, U, TM, UM> : IPropertyReverseGetter<T, U>
	    where T : IKeyRow where TM : IMarshaller<T>, new() where UM : IMarshaller<U>, new()
    {
	    private readonly string property;

	    public PropertyReverseGetterBase(string property)
	    {
		    this.property = property;
	    }

	    public bool GetKey(U value, out T row)
	    {
	    	using (MemoryStream ms = new MemoryStream())
	    	{
	    		using (UBinaryWriter uw = new UBinaryWriter(ms))
	    		{
	    			using (ClientDataWrapper<T, TM> cw = new ClientDataWrapper<T, TM>())
	    			{
	    				new UM().Marshall(uw, value);
	    				// GetBuffer can be longer than the bytes actually written, so ms.Length is
	    				// passed as the valid length; if the lookup fails, row is set to its
	    				// default and the wrapper is never read.
	    				if (!Client.UGetPropertyKeyFromTypedInjection(cw.GetHandle(), MarshallUtils.ToUTF8(property), ms.GetBuffer(), (int)ms.Length))
	    				{
	    					row = default(T);
	    					return false;
	    				}
	    				cw.GetData(out row);
	    				return true;
	    			}	
	    		}
	    	}
	    }
    }
}
