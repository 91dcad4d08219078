// Stand-in for the host editor: its SJSON reader and JSON helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Stingray.Options;

namespace Stingray.Json
{
	/// <summary>
	/// Reads SJSON: a top-level object without braces, <c>key = value</c> (or <c>key: value</c>), optional commas,
	/// bare or quoted keys, <c>//</c> and <c>/* */</c> comments. Numbers are doubles, lists List&lt;object&gt; and
	/// objects Dictionary&lt;string, object&gt;.
	/// </summary>
	public static class SJSON
	{
		public static ConfigValue Load(string path)
		{
			return new ConfigValue(Parse(File.ReadAllText(path)));
		}

		public static Dictionary<string, object> Parse(string text)
		{
			var reader = new Reader(text);
			// A file written as plain JSON keeps its outer braces.
			var result = reader.SkipSpace() == '{' ? (Dictionary<string, object>)reader.ReadValue() : reader.ReadMembers('\0');
			if (reader.SkipSpace() != '\0')
				throw reader.Error("end of text expected");
			return result;
		}

		private sealed class Reader
		{
			public Reader(string text)
			{
				_text = text;
			}

			private char Peek => _position < _text.Length ? _text[_position] : '\0';

			/// <summary>
			/// Skips white space, commas and comments, and returns the next character.
			/// </summary>
			public char SkipSpace()
			{
				while (true)
				{
					if (char.IsWhiteSpace(Peek) || Peek == ',')
						_position++;
					else if (_text.AsSpan(_position).StartsWith("//"))
						_position = _text.IndexOf('\n', _position) is var end && end < 0 ? _text.Length : end;
					else if (_text.AsSpan(_position).StartsWith("/*"))
						_position = _text.IndexOf("*/", _position, StringComparison.Ordinal) is var end && end < 0 ? throw Error("unclosed comment") : end + 2;
					else
						return Peek;
				}
			}

			public Dictionary<string, object> ReadMembers(char end)
			{
				var members = new Dictionary<string, object>();
				while (SkipSpace() != end)
				{
					if (Peek == '\0')
						throw Error($"'{end}' expected");
					string key = Peek == '"' ? ReadString() : ReadWord();
					if (SkipSpace() != '=' && Peek != ':')
						throw Error($"'=' expected after {key}");
					_position++;
					members[key] = ReadValue();
				}
				if (end != '\0')
					_position++;
				return members;
			}

			public object ReadValue()
			{
				switch (SkipSpace())
				{
					case '{':
						_position++;
						return ReadMembers('}');
					case '[':
						_position++;
						var list = new List<object>();
						while (SkipSpace() != ']')
						{
							if (Peek == '\0')
								throw Error("']' expected");
							list.Add(ReadValue());
						}
						_position++;
						return list;
					case '"':
						return ReadString();
				}
				string word = ReadWord();
				switch (word)
				{
					case "true":
						return true;
					case "false":
						return false;
					case "null":
						return null;
				}
				if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
					return number;
				throw Error($"unexpected '{word}'");
			}

			private string ReadWord()
			{
				int start = _position;
				while (char.IsLetterOrDigit(Peek) || "_-+.".IndexOf(Peek) >= 0)
					_position++;
				if (start == _position)
					throw Error($"unexpected '{Peek}'");
				return _text.Substring(start, _position - start);
			}

			private string ReadString()
			{
				var result = new StringBuilder();
				_position++;
				while (Peek != '"')
				{
					if (Peek == '\0')
						throw Error("unclosed string");
					char c = _text[_position++];
					if (c == '\\')
					{
						c = Peek;
						_position++;
						switch (c)
						{
							case 'n': c = '\n'; break;
							case 'r': c = '\r'; break;
							case 't': c = '\t'; break;
							case 'b': c = '\b'; break;
							case 'f': c = '\f'; break;
							case 'u':
								c = (char)int.Parse(_text.Substring(_position, 4), NumberStyles.HexNumber);
								_position += 4;
								break;
						}
					}
					result.Append(c);
				}
				_position++;
				return result.ToString();
			}

			public FormatException Error(string message)
			{
				int line = _text.Take(Math.Min(_position, _text.Length)).Count(c => c == '\n') + 1;
				return new FormatException($"SJSON: {message} at line {line}.");
			}

			private readonly string _text;
			private int _position;
		}
	}

	/// <summary>
	/// A value read from SJSON, indexed by key; a missing key gives a value that does not exist.
	/// </summary>
	public sealed class ConfigValue
	{
		public ConfigValue(object value)
		{
			_value = value;
		}

		public ConfigValue this[string key] =>
			new ConfigValue(_value is Dictionary<string, object> members && members.TryGetValue(key, out var value) ? value : null);

		public bool Exists => _value != null;

		public bool IsBool => _value is bool;

		public bool IsString => _value is string;

		public bool ToBool()
		{
			return (bool)_value;
		}

		/// <summary>
		/// The string, or null when the value is missing or not a string.
		/// </summary>
		public string AsString()
		{
			return _value as string;
		}

		public override string ToString()
		{
			return Convert.ToString(_value, CultureInfo.InvariantCulture);
		}

		public static implicit operator Dictionary<string, object>(ConfigValue value)
		{
			return value._value as Dictionary<string, object>;
		}

		private readonly object _value;
	}

	public static class JsonUtils
	{
		public static List<object> ParseJsonArray(Dictionary<string, object> json, string key)
		{
			return (List<object>)json[key];
		}

		public static Dictionary<string, object> ParseJsonObject(Dictionary<string, object> json, string key)
		{
			return (Dictionary<string, object>)json[key];
		}

		/// <summary>
		/// The object's public readable properties as JSON values: strings, numbers and booleans as they are,
		/// sequences as lists, other objects as dictionaries. What has no JSON form is left out.
		/// </summary>
		public static Dictionary<string, object> ConvertToSanitizeJson(object value)
		{
			var json = new Dictionary<string, object>();
			foreach (var property in value.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
			{
				if (TrySanitize(property.GetValue(value), out object json_value))
					json[property.Name] = json_value;
			}
			return json;
		}

		private static bool TrySanitize(object value, out object json_value)
		{
			switch (value)
			{
				case null:
				case string _:
				case bool _:
				case var _ when value.GetType().IsPrimitive || value is decimal:
					json_value = value;
					return true;
				case IEnumerable items:
					var list = new List<object>();
					foreach (object item in items)
					{
						if (TrySanitize(item, out object json_item))
							list.Add(json_item);
					}
					json_value = list;
					return true;
				case var _ when value.GetType().IsClass && !(value is Delegate):
					json_value = ConvertToSanitizeJson(value);
					return true;
			}
			json_value = null;
			return false;
		}

		public static Option<string> TryParseString(this Dictionary<string, object> json, string key)
		{
			return json.TryGetValue(key, out object value) && value is string text ? Option.Some(text) : Option.None<string>();
		}
	}

	public static class JsonSerializer
	{
		/// <summary>
		/// Sets each public writable property of the target that the JSON names, converted to the property's type.
		/// </summary>
		public static void Load(object target, Dictionary<string, object> json)
		{
			foreach (var property in target.GetType().GetProperties().Where(p => p.GetSetMethod() != null && json.ContainsKey(p.Name)))
				property.SetValue(target, Convert(json[property.Name], property.PropertyType));
		}

		private static object Convert(object value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value))
				return value;
			if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
			{
				var list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IEnumerable)value)
					list.Add(Convert(item, type.GetGenericArguments()[0]));
				return list;
			}
			if (value is Dictionary<string, object> members)
			{
				object result = Activator.CreateInstance(type);
				Load(result, members);
				return result;
			}
			return System.Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
		}
	}
}

namespace Stingray.Foundation.Json
{
	/// <summary>
	/// An object that writes itself as a Lua value.
	/// </summary>
	public interface ILuaSerializable
	{
		string ToLua();
	}
}
