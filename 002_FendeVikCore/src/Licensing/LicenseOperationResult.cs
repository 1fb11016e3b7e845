/*
 * Defines the result of a license request or verification step.
 */
namespace FendeVik.Core.Licensing;

public sealed record LicenseOperationResult(bool Success, string Message, string? CompanyName = null);
