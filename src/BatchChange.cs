namespace Zaltario.UDMAPI
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// Batch changes that combine multiple property sets into one request to the UDM.
    ///
    /// <para>
    /// This provides a tradeoff between performance and convenience. Like <see cref="CellularWriteTransaction"/>
    /// it makes all changes atomically - a reader using the <see cref="Client"/> will see either all
    /// changes or none of the changes. However, the lifetime of the transaction object is explicit rather
    /// than scoped to a dispose block.
    /// </para>
    ///
    /// <para>
    /// Because the changes are batched on the client they are made by a single UDM call, the cost of
    /// which is shared across the changes in the batch. This is therefore faster than using individual
    /// property set methods (e.g. <see cref="ICellularDefinition.Get(string)"/>.<see cref="ITextWrite.Set(string)"/>).
    /// However for a small number of changes the difference is unlikely to be significant.
    /// </para>
    /// </summary>
    public class BatchChange
    {
        /// <summary>
        /// Unspecified-kind epoch; the comparison and tick subtraction below ignore DateTimeKind,
        /// so callers must pass values on the same clock the UDM expects.
        /// </summary>
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Kept in call order and serialized as a JSON array, so later commands for the same
        /// property and row follow earlier ones in the commit.
        /// </summary>
        private readonly List<Command> commands = new List<Command>();

        /// <summary>
        /// The number of changes that will be made by this batch.
        ///
        /// <para>
        /// Returns 0 if no changes have been made, or the changes have been committed.
        /// </para>
        /// </summary>
        public int Count
        {
            get
            {
                return this.commands.Count;
            }
        }

        /// <summary>
        /// Commits all changes batched into this transaction.
        ///
        /// <para>
        /// The changes will be made atomically and will update the UDM in a single event.
        /// This ensures better performance than making a call to the UDM for each change
        /// individually, especially for high numbers of changes.
        /// </para>
        /// </summary>
        /// <returns><c>true</c> if the UDM was successfully updated with the batch</returns>
        public bool Commit()
        {
            // An empty batch makes no native call and counts as success.
            if (this.commands.Count == 0)
            {
                return true;
            }

            // Both strings go through ToUTF8 so the native side receives null-terminated UTF-8.
            bool committed = Client.UCommitChanges(
                MarshallUtils.ToUTF8("UDMAPI"),
                MarshallUtils.ToUTF8(JsonConvert.SerializeObject(this.commands)));

            // Only a successful commit empties the batch, so a failed one can be retried.
            if (committed)
            {
                this.commands.Clear();
            }

            return committed;
        }

        /// <summary>
        /// Batch changes a string property.
        /// </summary>
        public bool Set<T>(IPropertyBatchSetter<T, string> setter, T row, string value)
            where T : IKeyRow
        {
            // A null string is refused rather than queued, because a null Value is how Delete
            // marks a cleared property.
            if (value == null)
            {
                return false;
            }

            return this.Add(setter, row, value);
        }

        /// <summary>
        /// Batch changes a bool property.
        /// </summary>
        public bool Set<T>(IPropertyBatchSetter<T, bool> setter, T row, bool value)
            where T : IKeyRow
        {
            return this.Add(setter, row, ToJson(value));
        }

        /// <summary>
        /// Batch changes an integer property.
        /// </summary>
        public bool Set<T>(IPropertyBatchSetter<T, int> setter, T row, int value)
            where T : IKeyRow
        {
            return this.Add(setter, row, ToJson(value));
        }

        /// <summary>
        /// Batch changes an real property.
        /// </summary>
        public bool Set<T>(IPropertyBatchSetter<T, double> setter, T row, double value)
            where T : IKeyRow
        {
            return this.Add(setter, row, ToJson(value));
        }

        /// <summary>
        /// Batch changes a <see cref="DateTime"/> property. <see cref="DateTime"/> values in UDM
        /// must have times after 1970-01-01 00:00.
        /// </summary>
        public bool Set<T>(IPropertyBatchSetter<T, DateTime> setter, T row, DateTime value)
            where T : IKeyRow
        {
            return this.Add(setter, row, ToJson(value));
        }

        /// <summary>
        /// Batch change an <see cref="Zaltario.UBase.IObject"/> reference property.
        /// </summary>
        public bool Set<T, U>(IPropertyBatchSetter<T, U> setter, T row, U value)
            where T : IKeyRow
            where U : Zaltario.UBase.IObject
        {
            // A null reference is refused for the same reason: a null Value in a command means
            // delete.
            if (value == null)
            {
                return false;
            }

            return this.Add(setter, row, ToJson(value));
        }

        /// <summary>
        /// Batch clear any value for the given property and row.
        /// </summary>
        public bool Delete<T, U>(IPropertyBatchSetter<T, U> setter, T row)
            where T : IKeyRow
        {
            // A null Value serializes as JSON null, which the commit treats as clearing the
            // property for this row.
            return this.Add(setter, row, null);
        }

        private bool Add<T, U>(IPropertyBatchSetter<T, U> setter, T row, string value)
            where T : IKeyRow
        {
            // Both checks run before anything is queued, so a bad call leaves the batch unchanged.
            // Key conversion can still throw NotSupportedException before the add.
            if (setter == null)
            {
                throw new ArgumentNullException("setter");
            }

            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            // Each key becomes a string with the same encoding used for values, so row keys and
            // values share one format.
            this.commands.Add(new Command {
                Property = setter.Property,
                Args = ToJson(row.Keys),
                Value = value,
            });

            return true;
        }

        private static List<string> ToJson(IEnumerable<object> keys)
        {
            List<string> args = new List<string>();

            foreach (var key in keys)
            {
                args.Add(ToJson(key));
            }

            return args;
        }

        /// <summary>
        /// Boxed keys are matched in a fixed order: bool, int, double, string, DateTime, then
        /// object reference. Any other type, including null, throws. A long or float key is not
        /// matched by int? or double? and is rejected.
        /// </summary>
        private static string ToJson(object key)
        {
            {
                var value = key as bool?;
                if (value != null)
                {
                    return ToJson(value.Value);
                }
            }

            {
                var value = key as int?;
                if (value != null)
                {
                    return ToJson(value.Value);
                }
            }

            {
                var value = key as double?;
                if (value != null)
                {
                    return ToJson(value.Value);
                }
            }

            {
                var value = key as string;
                if (value != null)
                {
                    return ToJson(value);
                }
            }

            {
                var value = key as DateTime?;
                if (value != null)
                {
                    return ToJson(value.Value);
                }
            }

            {
                var value = key as Zaltario.UBase.IObject;
                if (value != null)
                {
                    return ToJson(value);
                }
            }

            // Unsupported keys throw instead of being skipped, so a row is never addressed with a
            // partial key list.
            throw new NotSupportedException("cannot use a value of type " + (key == null ? "null" : key.GetType().FullName) + " in a batch");
        }

        private static string ToJson(string value)
        {
            return value;
        }

        private static string ToJson(bool value)
        {
            // Lowercase literals, unlike bool.ToString(), which gives "True".
            return value ? "true" : "false";
        }

        private static string ToJson(int value)
        {
            // Invariant culture keeps the digits free of locale group separators.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string ToJson(double value)
        {
            // "R" means give all the digits in the exact value
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Encoded as "Id:DynamicType", so the reference is unique per type even for non-persistent
        /// objects.
        /// </summary>
        private static string ToJson(Zaltario.UBase.IObject value)
        {
            // Can't rely on PersistenceId because that's only there if the object is persistent
            return value.Id.ToString() + ":" + value.DynamicType.ToString();
        }

        private static string ToJson(DateTime value)
        {
            // Older timestamps can't be set: the UDM can't yet represent values before 1970
            if (value < UnixEpoch)
            {
                // Throws before queuing, so an out-of-range time never enters the batch.
                throw new ArgumentOutOfRangeException(nameof(value), "times before 1970-01-01 cannot be set in a batch");
            }

            // Ticks are in hundreds of nanoseconds
            long millisSinceEpoch = (value.Ticks - UnixEpoch.Ticks) / 10000;
            // Whole milliseconds since the epoch; sub-millisecond ticks are truncated. For
            // example, 1970-01-01 00:00:01.5 gives 15000000 ticks, so 1500.
            return millisSinceEpoch.ToString(CultureInfo.InvariantCulture);
        }

        private class Command
        {
            [JsonProperty("property")]
            public string Property { get; set; }

            [JsonProperty("args")]
            public List<string> Args { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }
        }
    }
}
