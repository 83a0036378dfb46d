/*
 * Collects validation error messages, with factories for valid, failed and merged results.
 */
namespace PelbeNia.Scanner.Contracts.Api.Validation;

public sealed class ValidationResult
{
    /// <summary>
    /// Validity depends only on the list being empty, so Invalid() called with no messages still
    /// reports IsValid true.
    /// </summary>
    public bool IsValid => Errors.Count == 0;

    public required IReadOnlyList<string> Errors { get; init; }

    public static readonly ValidationResult Valid = new ValidationResult
    {
        Errors = Array.Empty<string>()
    };

    public static ValidationResult Invalid(params string[] errors)
    {
        return new ValidationResult
        {
            Errors = errors
        };
    }

    public static ValidationResult Combine(
        params ValidationResult[] results
    )
    {
        // Messages are joined in argument order with duplicates kept, e.g. [a] and [b, c] give [a,
        // b, c].
        string[] errors = results.SelectMany(r =>
            r.Errors
        ).ToArray();

        if (errors.Length > 0)
            return new ValidationResult
            {
                Errors = errors
            };

        // With no messages at all, the shared Valid instance is returned instead of a new object.
        return Valid;
    }
}
