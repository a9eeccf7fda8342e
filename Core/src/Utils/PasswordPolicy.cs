namespace Core.Utils;

/// <summary>
/// Non-personal password rules for first-use setup.
/// </summary>
public static class PasswordPolicy
{
    public const int MinLength = 8;

    /// <summary>Returns null when valid; otherwise a user-facing message.</summary>
    public static string? Validate(string? password)
    {
        // Whitespace-only input is rejected whatever its length.
        if (string.IsNullOrWhiteSpace(password) || password.Length < MinLength)
            return $"Password must be at least {MinLength} characters long.";

        // char.IsUpper, IsLower and IsDigit accept any Unicode letter or digit, so non-ASCII
        // characters also satisfy these rules.
        if (!password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
            return "Password must contain uppercase, lowercase, and digits.";

        return null;
    }
}
