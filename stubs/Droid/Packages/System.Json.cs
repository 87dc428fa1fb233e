// Stand-in for the System.Json package (JsonValue and its kinds), parsing with System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace System.Json {
	public enum JsonType { String, Number, Object, Array, Boolean }

	public abstract class JsonValue : IEnumerable {
		public abstract JsonType JsonType { get; }
		public virtual int Count => throw new InvalidOperationException();
		public virtual JsonValue this[int index] => throw new InvalidOperationException();
		public virtual JsonValue this[string key] => throw new InvalidOperationException();
		public virtual bool ContainsKey(string key) => throw new InvalidOperationException();
		public virtual IEnumerator GetEnumerator() => throw new InvalidOperationException();

		public static JsonValue Parse(string jsonString) {
			using(JsonDocument doc = JsonDocument.Parse(jsonString)) return From(doc.RootElement);
		}

		public static JsonValue Load(Stream stream) {
			using(JsonDocument doc = JsonDocument.Parse(stream)) return From(doc.RootElement);
		}

		static JsonValue From(JsonElement e) {
			switch(e.ValueKind) {
			case JsonValueKind.Object: return new JsonObject(e.EnumerateObject().Select(p => new KeyValuePair<string, JsonValue>(p.Name, From(p.Value))));
			case JsonValueKind.Array: return new JsonArray(e.EnumerateArray().Select(From));
			case JsonValueKind.String: return e.GetString();
			case JsonValueKind.True: return true;
			case JsonValueKind.False: return false;
			case JsonValueKind.Number:
				if(e.TryGetInt32(out int i)) return i;
				if(e.TryGetInt64(out long l)) return l;
				if(e.TryGetDecimal(out decimal m)) return m;
				return e.GetDouble();
			default: return null;
			}
		}

		internal static string Text(JsonValue value) => value is null ? "null" : value.ToString();

		static object Raw(JsonValue value) {
			if(value is null) throw new ArgumentNullException(nameof(value));
			return ((JsonPrimitive)value).Value;
		}

		public static implicit operator JsonValue(string value) => new JsonPrimitive(value);
		public static implicit operator JsonValue(int value) => new JsonPrimitive(value);
		public static implicit operator JsonValue(long value) => new JsonPrimitive(value);
		public static implicit operator JsonValue(double value) => new JsonPrimitive(value);
		public static implicit operator JsonValue(decimal value) => new JsonPrimitive(value);
		public static implicit operator JsonValue(bool value) => new JsonPrimitive(value);

		/// <summary>
		/// This stub converts a JsonValue only to string, int and long; System.Json also converts
		/// to bool, double, decimal and other number types.
		/// </summary>
		public static implicit operator string(JsonValue value) => value is null ? null : (string)((JsonPrimitive)value).Value;
		public static implicit operator int(JsonValue value) => Convert.ToInt32(Raw(value), NumberFormatInfo.InvariantInfo);
		public static implicit operator long(JsonValue value) => Convert.ToInt64(Raw(value), NumberFormatInfo.InvariantInfo);
	}

	public class JsonPrimitive : JsonValue {
		internal readonly object Value;

		internal JsonPrimitive(object value) {
			Value = value;
		}

		public override JsonType JsonType => Value is string ? JsonType.String : Value is bool ? JsonType.Boolean : JsonType.Number;

		public override string ToString() {
			switch(JsonType) {
			case JsonType.String: return "\"" + JsonEncodedText.Encode((string)Value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping) + "\"";
			case JsonType.Boolean: return (bool)Value ? "true" : "false";
			default: return ((IFormattable)Value).ToString(Value is double ? "R" : "G", NumberFormatInfo.InvariantInfo);
			}
		}
	}

	public class JsonObject : JsonValue {
		readonly Dictionary<string, JsonValue> map = new Dictionary<string, JsonValue>();

		public JsonObject(IEnumerable<KeyValuePair<string, JsonValue>> items) {
			foreach(var item in items) map[item.Key] = item.Value;
		}

		public override JsonType JsonType => JsonType.Object;
		public override int Count => map.Count;
		/// <summary>
		/// Objects and arrays are read-only in this stub, while System.Json's JsonObject and
		/// JsonArray also accept Add, Remove and assignment through the indexer.
		/// </summary>
		public override JsonValue this[string key] => map[key];
		public override bool ContainsKey(string key) => map.ContainsKey(key);
		public override string ToString() => "{" + string.Join(", ", map.Select(p => new JsonPrimitive(p.Key).ToString() + ": " + Text(p.Value))) + "}";
	}

	public class JsonArray : JsonValue {
		readonly List<JsonValue> list;

		public JsonArray(IEnumerable<JsonValue> items) {
			list = new List<JsonValue>(items);
		}

		public override JsonType JsonType => JsonType.Array;
		public override int Count => list.Count;
		public override JsonValue this[int index] => list[index];
		public override IEnumerator GetEnumerator() => list.GetEnumerator();
		public override string ToString() => "[" + string.Join(", ", list.Select(Text)) + "]";
	}
}
