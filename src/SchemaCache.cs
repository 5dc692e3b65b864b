using System;
using System.Collections.Concurrent;
using System.Reflection;
using Zaltario.UBase;
using Zaltario.UCell;
using UNET.Monitoring;

namespace Zaltario.UDMAPI
{
	internal static class SchemaMonitor
	{
		internal static readonly MonitorStream Stream = new MonitorStream("typed_api_schemas");
	}

	/// <summary>
	/// Holds one lazily connected schema per type and cell; a null cellName means the globally
	/// served instance.
	/// </summary>
	internal sealed class SchemaHolder<T> where T : class, IDisposable
	{
		private readonly string cellName;
		private readonly object gate = new object();
		private T schema;

		internal SchemaHolder(string cellName)
		{
			this.cellName = cellName;
		}

		internal T Schema
		{
			get
			{
				// The lock ensures concurrent first callers create and connect only one instance.
				lock (gate)
				{
					if (schema == null)
					{
						T created = SchemaReflection<T>.Create();
						try
						{
							SchemaReflection<T>.Connect(created, cellName);
						}
						catch
						{
							// A failed connect disposes the unused instance, so retries leak nothing.
							created.Dispose();
							throw;
						}
						// Assigned only after Connect succeeds, so a failed connect leaves the
						// field null and the next call retries from scratch.
						schema = created;
						SchemaMonitor.Stream.WriteLine("connected shared schema " + Describe());
					}
					return schema;
				}
			}
		}

		private string Describe()
		{
			return cellName == null ? typeof(T).FullName : typeof(T).FullName + " [cell " + cellName + "]";
		}
	}

	internal static class SchemaReflection<T> where T : class
	{
		// Validate the shape of the schema class once each; a missing member is a
		// packaging error worth reporting with a clear message.
		private static readonly ConstructorInfo constructor;
		private static readonly MethodInfo connectGlobal;
		private static readonly MethodInfo connectCellular;
		private static readonly string bindingError;

		/// <summary>
		/// Runs once per schema type; the resulting error is raised on every Create or Connect
		/// instead of failing at type initialisation.
		/// </summary>
		static SchemaReflection()
		{
			Type type = typeof(T);
			var missing = new System.Collections.Generic.List<string>();

			// The bool argument is the dataless flag; Create always passes false.
			constructor = type.GetConstructor(new Type[] { typeof(bool) });
			if (constructor == null)
				missing.Add("a public constructor taking a single bool (dataless)");

			connectGlobal = type.GetMethod("ConnectAsClient", Type.EmptyTypes);
			if (connectGlobal == null)
				missing.Add("ConnectAsClient()");

			connectCellular = type.GetMethod("ConnectAsClient", new Type[] { typeof(string) });
			if (connectCellular == null)
				missing.Add("ConnectAsClient(string)");

			bindingError = missing.Count == 0
				? null
				: type.FullName + " is not a usable schema class: it is missing " + string.Join(", ", missing.ToArray()) +
				  ". Schemas.Get is intended for the generated schema classes in ZaltarioPlatform and ZaltarioSmartSpace.";
		}

		internal static T Create()
		{
			Validate();
			try
			{
				return (T)constructor.Invoke(new object[] { false });
			}
			catch (TargetInvocationException e)
			{
				throw Wrap("construct", e);
			}
		}

		internal static void Connect(T schema, string cellName)
		{
			Validate();
			try
			{
				if (cellName == null)
					connectGlobal.Invoke(schema, null);
				else
					connectCellular.Invoke(schema, new object[] { cellName });
			}
			catch (TargetInvocationException e)
			{
				throw Wrap("connect", e);
			}
		}

		private static void Validate()
		{
			if (bindingError != null)
				throw new SchemaConnectionException(bindingError);
		}

		private static SchemaConnectionException Wrap(string action, TargetInvocationException e)
		{
			// Reports the exception thrown inside the reflected call rather than the reflection
			// wrapper.
			Exception root = e.InnerException ?? e;
			return new SchemaConnectionException("Failed to " + action + " shared schema " + typeof(T).FullName + ": " + root.Message, root);
		}
	}

	public static class Schemas
	{
		private static readonly ConcurrentDictionary<SchemaKey, object> holders = new ConcurrentDictionary<SchemaKey, object>();

		/// <summary>Gets (creating and connecting on first use) the globally served shared schema instance.</summary>
		/// <typeparam name="T">Generated schema class, e.g. <c>Zaltario.UName.Naming.Schema</c>.</typeparam>
		public static T Get<T>() where T : class, IConvertibleSchema, IDisposable
		{
			return Get<T>((string)null);
		}

		/// <summary>Gets (creating and connecting on first use) the shared schema instance connected to the specified cellular host.</summary>
		/// <typeparam name="T">Generated schema class, e.g. <c>Zaltario.UName.Naming.Schema</c>.</typeparam>
		public static T Get<T>(string cellName) where T : class, IConvertibleSchema, IDisposable
		{
			// An empty cell name is treated as the global schema, so "" and null share one cache
			// entry and one connection.
			if (cellName != null && cellName.Length == 0)
				cellName = null;
			var key = new SchemaKey(typeof(T), cellName);
			// GetOrAdd may run the factory more than once under contention, but only one holder is
			// stored, and holders connect only when Schema is read, so a discarded one never
			// connects.
			var holder = (SchemaHolder<T>)holders.GetOrAdd(key, k => new SchemaHolder<T>(cellName));
			return holder.Schema;
		}

		/// <summary>Gets (creating and connecting on first use) the shared schema instance connected to the specified cellular host.</summary>
		/// <typeparam name="T">Generated schema class, e.g. <c>Zaltario.UName.Naming.Schema</c>.</typeparam>
		public static T Get<T>(Cell cell) where T : class, IConvertibleSchema, IDisposable
		{
			// A nil cell has no cellular host, so only the parameterless overload can serve it.
			if (cell.Nil())
				throw new SchemaConnectionException("Cannot get " + typeof(T).FullName + " for a nil cell. Only globally served schemas are available outside a cellular host.");
			return Get<T>(cell.Id.ToString());
		}

		/// <summary>Shortcut for the globally served naming schema.</summary>
		public static Zaltario.UName.Naming.Schema Naming
		{
			get { return Get<Zaltario.UName.Naming.Schema>(); }
		}

		/// <summary>Shortcut for the globally served spatial ownership schema.</summary>
		public static Zaltario.USpatial.Ownership.Schema SpatialOwnership
		{
			get { return Get<Zaltario.USpatial.Ownership.Schema>(); }
		}
	}

	internal struct SchemaKey : IEquatable<SchemaKey>
	{
		private readonly Type type;
		private readonly string cell;

		internal SchemaKey(Type type, string cellName)
		{
			this.type = type;
			// Null is stored as empty so equality and hashing never meet a null cell; this matches
			// the empty-to-null mapping in Get.
			this.cell = cellName ?? string.Empty;
		}

		public bool Equals(SchemaKey other)
		{
			return type == other.type && string.Equals(cell, other.cell, StringComparison.Ordinal);
		}

		public override bool Equals(object obj)
		{
			return obj is SchemaKey && Equals((SchemaKey)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// 397 is an odd multiplier that spreads the type hash before mixing in the cell
				// hash; unchecked lets the product wrap instead of throwing.
				return ((type == null ? 0 : type.GetHashCode()) * 397) ^ cell.GetHashCode();
			}
		}

		public override string ToString()
		{
			return cell.Length == 0 ? type.FullName : type.FullName + " [cell " + cell + "]";
		}
	}

	/// <summary>
	/// A shared schema could not be constructed or connected.
	/// </summary>
	public class SchemaConnectionException : Exception
	{
		public SchemaConnectionException(string message) : base(message) { }
		public SchemaConnectionException(string message, Exception innerException) : base(message, innerException) { }
	}
}
