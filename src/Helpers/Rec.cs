/*
 * Turns loosely typed stored data into rows of string-keyed dictionaries and reads typed values
 * out of them. Rows and Row accept either in-memory dictionaries or JsonElement values. Every
 * typed reader goes through Raw, which unwraps JSON scalars first, so a value reads the same
 * whichever form it arrived in. When a key is missing or its value does not parse, the readers
 * return a default: empty string, Guid.Empty, 0, false or null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Dorravel.Workspace.App.Tuition.Helpers;

internal static class Rec
{
	/// <summary>
	/// Null or an unsupported type gives an empty list, and a list of dictionaries is returned as
	/// the same instance rather than a copy. Items that are not objects or dictionaries are
	/// skipped, so a JSON array of one object and the number 5 yields one row.
	/// </summary>
	public static List<Dictionary<string, object?>> Rows(object? data)
	{
		var rows = new List<Dictionary<string, object?>>();
		if (data is null) return rows;
		if (data is List<Dictionary<string, object?>> dictionaryList) return dictionaryList;
		if (data is JsonElement element)
		{
			if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) if (Row(item) is { } row) rows.Add(row);
			return rows;
		}
		if (data is IEnumerable enumerable and not string) foreach (var item in enumerable) if (Row(item) is { } row) rows.Add(row);
		return rows;
	}
	public static Dictionary<string, object?>? Row(object? value)
	{
		switch (value)
		{
			case null: return null;
			case Dictionary<string, object?> d: return d;
			// Other dictionary types are copied into a Dictionary. JSON objects become a
			// dictionary whose values are still JsonElement, and Raw unwraps them later.
			case IDictionary<string, object?> d: return new Dictionary<string, object?>(d);
			case JsonElement e when e.ValueKind == JsonValueKind.Object:
				var r = new Dictionary<string, object?>(); foreach (var p in e.EnumerateObject()) r[p.Name] = p.Value; return r;
			default: return null;
		}
	}
	private static object? Raw(Dictionary<string, object?> row, string key)
	{
		if (row is null || !row.TryGetValue(key, out var value) || value is null) return null;
		// JSON numbers come back as decimal, so Dec never sees a JsonElement. Arrays and objects
		// stay as JsonElement, which lets Id follow a nested object.
		if (value is JsonElement e) return e.ValueKind switch { JsonValueKind.String => e.GetString(), JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Number => e.GetDecimal(), JsonValueKind.Null or JsonValueKind.Undefined => null, _ => e };
		return value;
	}
	public static string Str(this Dictionary<string, object?> row, string key) => Raw(row, key) switch { string s => s, IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), null => "", var o => o.ToString() ?? "" };
	/// <summary>
	/// A nested object or dictionary under the key is read by its own Id, so a Tutor value holding
	/// an object with an Id resolves like a flat Guid string.
	/// </summary>
	public static Guid Id(this Dictionary<string, object?> row, string key = "Id") => Raw(row, key) switch { null => Guid.Empty, Guid g => g, string s when Guid.TryParse(s, out var g) => g, var other => Row(other) is { } nested ? Id(nested) : Guid.TryParse(other.ToString(), out var parsed) ? parsed : Guid.Empty };
	public static decimal Dec(this Dictionary<string, object?> row, string key) => Raw(row, key) switch { null => 0m, decimal d => d, double d => (decimal)d, float f => (decimal)f, int i => i, long l => l, var o => decimal.TryParse(o.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m };
	/// <summary>
	/// Math.Round on decimal rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
	/// </summary>
	public static int Int(this Dictionary<string, object?> row, string key) => (int)Math.Round(Dec(row, key));
	/// <summary>
	/// Only a value whose text parses as a boolean counts, so a JSON number 1 becomes "1" and reads
	/// as false.
	/// </summary>
	public static bool Bool(this Dictionary<string, object?> row, string key) => Raw(row, key) switch { null => false, bool b => b, var o => bool.TryParse(o.ToString(), out var b) && b };
	public static DateTime? Date(this Dictionary<string, object?> row, string key) => Raw(row, key) switch { null => null, DateTime d => Utc(d), DateTimeOffset o => o.UtcDateTime, var o => DateTime.TryParse(o.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null };
	/// <summary>
	/// An Unspecified value is relabelled as UTC without shifting its clock time; only Local values
	/// are converted.
	/// </summary>
	public static DateTime Utc(this DateTime value) => value.Kind switch { DateTimeKind.Utc => value, DateTimeKind.Local => value.ToUniversalTime(), _ => DateTime.SpecifyKind(value, DateTimeKind.Utc) };
}
