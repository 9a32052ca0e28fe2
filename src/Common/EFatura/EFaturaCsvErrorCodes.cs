/*
 * Error codes for CSV imports, with whole-file failures kept apart from per-row failures.
 */
namespace PririVel.Common.EFatura;

public enum EFaturaCsvFileErrorCode
{
    EmptyFile = 0,
    InvalidEncoding = 1,
    MissingHeader = 2,
    TooManyRows = 3,
}

public enum EFaturaCsvRowErrorCode
{
    ColumnCountMismatch = 0,
    FieldTooLarge = 1,
    MalformedRow = 2,
}
