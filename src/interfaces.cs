/*
 * Declares the contracts of the typed property API: getters, reverse getters, setters and batch
 * setters keyed by an IKeyRow type, plus typed change events and an untyped callback that receives
 * rows as binary readers.
 */
using System.Collections.Generic;
using UNET.Marshalling;



namespace Zaltario.UDMAPI
{
    public delegate void InsertHandler<T, U>(T key, U newValue); 
	public delegate void UpdateHandler<T, U>(T key, U oldValue, U newValue);
	public delegate void DeleteHandler<T, U>(T key, U newValue);

	/// <summary>
	/// The full callback adds insert and delete events on top of the update-only interface, so
	/// update-only listeners can depend on the narrower type.
	/// </summary>
	public interface IPropertyCallback<T, U> : IPropertyUpdateCallback<T, U>
	{
		event InsertHandler<T, U> insert;
		event DeleteHandler<T, U> delete;
	}

	public interface IPropertyUpdateCallback<T, U>
	{
		event UpdateHandler<T, U> update;
	}

	public interface IPropertyCallback
	{
		void OnInsert(UBinaryReader row);
		void OnUpdate(UBinaryReader before, UBinaryReader row);
		void OnDelete(UBinaryReader row);
	}

	public interface IKeyRow
	{
		IEnumerable<object> Keys {get;}
		List<string> ToKeyList();
	}

	public interface IPropertySetter<T, U> where T : IKeyRow
	{
		bool SetValue(T key, U value);
		bool DeleteValue(T key);
	}
	
	public interface IPropertyGetter<T, U> where T : IKeyRow
	{
		bool GetValue(T key, out U value);
		List<KeyValuePair<T, U>> GetAllRows();
	}

	public interface IPropertyReverseGetter<T, U> where T : IKeyRow
	{
		bool GetKey(U value, out T key);
	}
	
	/// <summary>
	/// Each batch write or delete takes the BatchChange it belongs to as its first argument, and
	/// the setter exposes the name of the property it writes.
	/// </summary>
	public interface IPropertyBatchSetter<T, U> where T : IKeyRow
	{
		string Property { get; }
		
		bool SetValue(BatchChange batch, T key, U value);
		bool DeleteValue(BatchChange batch, T key);
	}
}
