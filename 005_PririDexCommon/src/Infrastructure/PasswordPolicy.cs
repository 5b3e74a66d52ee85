namespace PririDex.Common.Infrastructure;

/// <summary>Pure, stateless password-policy arithmetic with no I/O and no UI.</summary>
public static class PasswordPolicy
{
    /// <summary>Parses the raw complexity setting value (0–3) leniently: missing, unparsable, or out-of-range input disables the complexity group entirely (level 0).</summary>
    public static int ParseComplexityLevel(string rawValue)
    {
        return int.TryParse(rawValue?.Trim(), out var level) && level is >= 0 and <= 3 ? level : 0;
    }

    /// <summary>Parses the raw minimum-length setting value; missing or unparsable/negative input disables the length rule (0).</summary>
    public static int ParseMinimumLength(string rawValue)
    {
        return int.TryParse(rawValue?.Trim(), out var length) && length >= 0 ? length : 0;
    }

    /// <summary>Reports which clauses <paramref name="password"/> violates: the minimum-length clause when a positive minimum is configured, plus one complexity clause per tier up to <paramref name="complexityLevel"/> (tier 1 upper case, tier 2 additionally a digit, tier 3 additionally a special character).</summary>
    public static IReadOnlyList<PasswordPolicyViolation> Validate(string password, int minimumLength, int complexityLevel)
    {
        // A null password is checked as empty, so it fails every configured clause but never
        // throws.
        var value = password ?? string.Empty;
        var violations = new List<PasswordPolicyViolation>();
        if (minimumLength > 0 && value.Length < minimumLength)
        {
            violations.Add(PasswordPolicyViolation.TooShort);
        }

        var hasUpper = false;
        var hasDigit = false;
        var hasSpecial = false;
        // Each test runs per UTF-16 char, so a surrogate pair counts as two non-letter-or-digit
        // chars and satisfies the special-character tier.
        foreach (var character in value)
        {
            hasUpper |= char.IsUpper(character);
            hasDigit |= char.IsDigit(character);
            // Whitespace and punctuation both count as special, since anything that is not a
            // letter or digit qualifies.
            hasSpecial |= !char.IsLetterOrDigit(character);
        }

        // Tiers are cumulative: level 3 checks upper case, digit and special character, and a
        // level above 3 behaves like 3.
        if (complexityLevel >= 1 && !hasUpper)
        {
            violations.Add(PasswordPolicyViolation.MissingUpperCase);
        }

        if (complexityLevel >= 2 && !hasDigit)
        {
            violations.Add(PasswordPolicyViolation.MissingDigit);
        }

        if (complexityLevel >= 3 && !hasSpecial)
        {
            violations.Add(PasswordPolicyViolation.MissingSpecialCharacter);
        }

        // Violations come back in a fixed order, length first, then the tiers in ascending order;
        // an empty list means the password passes.
        return violations;
    }
}
