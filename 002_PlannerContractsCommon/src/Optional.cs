using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Planner.Contracts.Common {
  // A PATCH property has three states: leave it alone, set it, clear it.
  [JsonConverter(typeof(OptionalConverterFactory))]
  public readonly struct Optional<T> : IOptional {
    /// <summary>
    /// Unset instances hold default(T), so reading Value on an unset Optional gives default(T)
    /// rather than failing; check IsSet first.
    /// </summary>
    private readonly T _value;

    private Optional(T value) {
      _value = value;
      // IsSet is true only through this constructor, so default(Optional<T>) is the "not provided"
      // state.
      IsSet = true;
    }

    public bool IsSet { get; }
    public T Value => _value;

    public static Optional<T> From(T value) => new(value);

    // tells "not provided" in a PATCH apart from a value that happened to default
    public bool TryGet([MaybeNull] out T value) {
      value = _value;
      return IsSet;
    }

    // the set value, or the given current value when unset
    public T Or(T current) => IsSet ? _value : current;
  }

  // lets code that only has a boxed Optional<T> ask whether it was set
  public interface IOptional {
    bool IsSet { get; }
  }

  // reads and writes Optional<T> as its plain value: a value read from JSON is set, even null
  // (that clears); an unset one is left out of the JSON by OptionalJson.IgnoreUnset
  public sealed class OptionalConverterFactory : JsonConverterFactory {
    public override bool CanConvert(Type typeToConvert) =>
      typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(Optional<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) {
      var converterType = typeof(OptionalConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]);
      return (JsonConverter)Activator.CreateInstance(converterType)!;
    }

    private sealed class OptionalConverter<T> : JsonConverter<Optional<T>> {
      public override bool HandleNull => true;

      public override Optional<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Optional<T>.From(JsonSerializer.Deserialize<T>(ref reader, options)!);

      public override void Write(Utf8JsonWriter writer, Optional<T> value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value.Value, options);
    }
  }

  public static class OptionalJson {
    // skips Optional<T> properties that were never set
    public static void IgnoreUnset(JsonTypeInfo typeInfo) {
      foreach (var p in typeInfo.Properties) {
        // Only properties declared exactly as Optional<...> are affected; all others keep normal
        // serialization.
        if (!p.PropertyType.IsGenericType || p.PropertyType.GetGenericTypeDefinition() != typeof(Optional<>)) continue;
        // The delegate receives the property value boxed, so it goes through IOptional instead of
        // the generic type.
        p.ShouldSerialize = (_, value) => value is IOptional o && o.IsSet;
      }
    }

    // Web defaults (camelCase), adding IgnoreUnset as a modifier of the default resolver
    // instead of replacing it, plus whatever converters the caller passes.
    public static JsonSerializerOptions CreateOptions(params JsonConverter[] converters) {
      var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { IgnoreUnset } }
      };
      // Added converters come after the defaults and stay in the order passed.
      foreach (var converter in converters) options.Converters.Add(converter);
      return options;
    }
  }
}
