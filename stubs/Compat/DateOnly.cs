// net48 stand-in for System.DateOnly (.NET 6), with the "yyyy-MM-dd" System.Text.Json converter .NET has built in.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System;

/// <summary>
/// Only part of System.DateOnly is present. Parse, ParseExact, TryParse, DayOfWeek and DayOfYear
/// are absent, unlike .NET 6 and later, where DateOnly provides them.
/// </summary>
[JsonConverter(typeof(DateOnlyJsonConverter))]
public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
{
    private const int MaxDayNumber = 3_652_058; // 9999-12-31
    private readonly int _dayNumber;

    private DateOnly(int dayNumber) => _dayNumber = dayNumber;

    public DateOnly(int year, int month, int day) => _dayNumber = DayNumberOf(new DateTime(year, month, day));

    public static DateOnly MinValue => new(0);
    public static DateOnly MaxValue => new(MaxDayNumber);

    public int DayNumber => _dayNumber;
    public int Year => AsDateTime().Year;
    public int Month => AsDateTime().Month;
    public int Day => AsDateTime().Day;

    public static DateOnly FromDayNumber(int dayNumber)
    {
        if ((uint)dayNumber > MaxDayNumber) throw new ArgumentOutOfRangeException(nameof(dayNumber), "Day number must be between 0 and DateOnly.MaxValue.DayNumber.");
        return new DateOnly(dayNumber);
    }

    public static DateOnly FromDateTime(DateTime dateTime) => new(DayNumberOf(dateTime));

    public DateOnly AddDays(int value)
    {
        var n = (long)_dayNumber + value;
        if ((ulong)n > MaxDayNumber) throw new ArgumentOutOfRangeException(nameof(value), "The resulting DateOnly is out of range.");
        return new DateOnly((int)n);
    }

    public DateOnly AddMonths(int value) => FromDateTime(AsDateTime().AddMonths(value));

    public DateTime ToDateTime(TimeOnly time) => new(_dayNumber * TimeSpan.TicksPerDay + time.Ticks);

    public DateTime ToDateTime(TimeOnly time, DateTimeKind kind) => new(_dayNumber * TimeSpan.TicksPerDay + time.Ticks, kind);

    public static bool TryParseExact(string? s, string? format, out DateOnly result)
    {
        result = default;
        if (s is null || format is null) return false;
        IFormatProvider? provider = null;
        if (format.Length == 1)
        {
            switch (format[0])
            {
                case 'o': case 'O': format = "yyyy'-'MM'-'dd"; provider = CultureInfo.InvariantCulture; break;
                case 'r': case 'R': format = "ddd, dd MMM yyyy"; provider = CultureInfo.InvariantCulture; break;
                case 'd': case 'D': case 'm': case 'M': case 'y': case 'Y': break;
                default: return false;
            }
        }
        else if (HasTimePart(format)) return false;
        if (!DateTime.TryParseExact(s, format, provider, DateTimeStyles.None, out var dt)) return false;
        result = FromDateTime(dt);
        return true;
    }

    public int CompareTo(DateOnly value) => _dayNumber.CompareTo(value._dayNumber);
    public bool Equals(DateOnly value) => _dayNumber == value._dayNumber;
    public override bool Equals(object? value) => value is DateOnly d && _dayNumber == d._dayNumber;
    public override int GetHashCode() => _dayNumber;

    public static bool operator ==(DateOnly left, DateOnly right) => left._dayNumber == right._dayNumber;
    public static bool operator !=(DateOnly left, DateOnly right) => left._dayNumber != right._dayNumber;
    public static bool operator >(DateOnly left, DateOnly right) => left._dayNumber > right._dayNumber;
    public static bool operator >=(DateOnly left, DateOnly right) => left._dayNumber >= right._dayNumber;
    public static bool operator <(DateOnly left, DateOnly right) => left._dayNumber < right._dayNumber;
    public static bool operator <=(DateOnly left, DateOnly right) => left._dayNumber <= right._dayNumber;

    public override string ToString() => ToString("d", null);

    public string ToString(string? format, IFormatProvider? provider)
    {
        if (string.IsNullOrEmpty(format)) format = "d";
        if (format!.Length == 1)
        {
            switch (format[0])
            {
                case 'o': case 'O': return AsDateTime().ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture);
                case 'r': case 'R': return AsDateTime().ToString("ddd, dd MMM yyyy", CultureInfo.InvariantCulture);
                case 'd': case 'D': case 'm': case 'M': case 'y': case 'Y': return AsDateTime().ToString(format, provider);
                default: throw new FormatException("Input string was not in a correct format.");
            }
        }
        if (HasTimePart(format)) throw new FormatException("Input string was not in a correct format.");
        return AsDateTime().ToString(format, provider);
    }

    private DateTime AsDateTime() => new(_dayNumber * TimeSpan.TicksPerDay);

    private static int DayNumberOf(DateTime dateTime) => (int)(dateTime.Ticks / TimeSpan.TicksPerDay);

    // A custom DateOnly format may not name time fields (outside quotes and escapes), as in .NET.
    private static bool HasTimePart(string format)
    {
        for (var i = 0; i < format.Length; i++)
        {
            var c = format[i];
            if (c == '\\') { i++; continue; }
            if (c is '\'' or '"')
            {
                var end = format.IndexOf(c, i + 1);
                if (end < 0) return true;
                i = end;
                continue;
            }
            if (c is 'f' or 'F' or 'h' or 'H' or 'm' or 's' or 't' or 'z' or 'K' or ':') return true;
        }
        return false;
    }
}

/// <summary>Reads and writes <see cref="DateOnly"/> as an ISO 8601 "yyyy-MM-dd" JSON string, as .NET does.</summary>
public sealed class DateOnlyJsonConverter : JsonConverter<DateOnly>
{
    public override DateOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new InvalidOperationException($"Cannot get the value of a token type '{reader.TokenType}' as a string.");
        var s = reader.GetString()!;
        if (s.Length == 10 && s[4] == '-' && s[7] == '-'
            && int.TryParse(s.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out var y)
            && int.TryParse(s.Substring(5, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var m)
            && int.TryParse(s.Substring(8, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var d)
            && y >= 1 && m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, m))
            return new DateOnly(y, m, d);
        throw new JsonException("The JSON value is not in a supported DateOnly format.");
    }

    public override void Write(Utf8JsonWriter writer, DateOnly value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("O", CultureInfo.InvariantCulture));
}
