// Stand-in for the host editor: the option type of its foundation library.
using System;

namespace Stingray.Options
{
	/// <summary>
	/// A value that may be missing.
	/// </summary>
	public sealed class Option<T>
	{
		internal Option(bool is_some, T value)
		{
			IsSome = is_some;
			_value = value;
		}

		public bool IsSome { get; }

		public bool IsNone => !IsSome;

		public T Value => IsSome ? _value : throw new InvalidOperationException("The option holds no value.");

		public void Do(Action<T> action)
		{
			if (IsSome)
				action(_value);
		}

		public void MatchDo(Action<T> some, Action none)
		{
			if (IsSome)
				some(_value);
			else
				none();
		}

		public Option<TResult> MatchFlatMap<TResult>(Func<T, Option<TResult>> some, Func<Option<TResult>> none)
		{
			return IsSome ? some(_value) : none();
		}

		public Option<TResult> OfType<TResult>()
		{
			return IsSome && _value is TResult result ? Option.Some(result) : Option.None<TResult>();
		}

		/// <summary>
		/// A value equals an option that holds that value.
		/// </summary>
		public static bool operator ==(T value, Option<T> option)
		{
			return option is not null && option.IsSome && Equals(option._value, value);
		}

		public static bool operator !=(T value, Option<T> option)
		{
			return !(value == option);
		}

		private readonly T _value;
	}

	public static class Option
	{
		public static Option<T> Some<T>(T value)
		{
			return new Option<T>(true, value);
		}

		public static Option<T> None<T>()
		{
			return new Option<T>(false, default);
		}

		public static Option<TResult> Zip<T1, T2, TResult>(Option<T1> first, Option<T2> second, Func<T1, T2, TResult> zip)
		{
			return first.IsSome && second.IsSome ? Some(zip(first.Value, second.Value)) : None<TResult>();
		}

		/// <summary>
		/// Some of the value, or None for null.
		/// </summary>
		public static Option<T> ToOption<T>(this T value)
		{
			return value == null ? None<T>() : Some(value);
		}
	}
}
