/*
 * Immutable record pairing a validity flag with a message string; equality compares both values.
 */
namespace QuabeTo.UI.Services;

public sealed record LicenseValidationResult(bool IsValid, string Message);
