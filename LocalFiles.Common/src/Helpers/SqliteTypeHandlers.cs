/*
 * Dapper type handlers read DateTimeOffset, Guid and TimeSpan columns stored as text in SQLite by
 * parsing the string. They write values by putting them on the parameter unchanged.
 */
using System.Data;
using Dapper;

namespace LocalFiles.Common.Helpers;

abstract class SqliteTypeHandler<T> : SqlMapper.TypeHandler<T>
{
    public override void SetValue(IDbDataParameter parameter, T? value)
    {
        parameter.Value = value;
    }
}

class DateTimeOffsetHandler : SqliteTypeHandler<DateTimeOffset>
{
    public override DateTimeOffset Parse(object value)
    {
        // The cast throws InvalidCastException if the column holds a value that is not a string.
        return DateTimeOffset.Parse((string)value);
    }
}

class GuidHandler : SqliteTypeHandler<Guid>
{
    public override Guid Parse(object value)
    {
        return Guid.Parse((string)value);
    }
}

class TimeSpanHandler : SqliteTypeHandler<TimeSpan>
{
    public override TimeSpan Parse(object value)
    {
        return TimeSpan.Parse((string)value);
    }
}
