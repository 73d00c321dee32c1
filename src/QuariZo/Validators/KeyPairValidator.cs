using QuariZo.Protos;
using FluentValidation;

namespace QuariZo.Validators;

/// <summary>
/// Validator for KeyPair message
/// Ensures public and private keys are valid base64-encoded WireGuard keys (32 bytes = 44 base64 chars)
/// </summary>
public class KeyPairValidator : AbstractValidator<KeyPair>
{
    /// <summary>
    /// Both keys use the same 44-character, 32-byte rule. A blank key gets the empty message, and
    /// its format check fails as well.
    /// </summary>
    public KeyPairValidator()
    {
        // Public key validation
        RuleFor(x => x.PublicKey)
            .NotEmpty()
            .WithMessage("Public key cannot be empty")
            .Must(BeValidBase64Key)
            .WithMessage("Public key must be a valid base64-encoded WireGuard key (44 characters)");
        
        // Private key validation
        RuleFor(x => x.PrivateKey)
            .NotEmpty()
            .WithMessage("Private key cannot be empty")
            .Must(BeValidBase64Key)
            .WithMessage("Private key must be a valid base64-encoded WireGuard key (44 characters)");
    }
    
    /// <summary>
    /// Validates that a string is a valid base64-encoded WireGuard key (32 bytes = 44 base64 chars)
    /// </summary>
    private bool BeValidBase64Key(string key)
    {
        // 44 characters is the padded base64 length of 32 bytes. Other lengths are rejected
        // without decoding.
        if (string.IsNullOrWhiteSpace(key) || key.Length != 44)
            return false;
        
        // Malformed base64 throws, and the catch reports it as a failed check.
        try
        {
            var bytes = Convert.FromBase64String(key);
            return bytes.Length == 32;
        }
        catch
        {
            return false;
        }
    }
}
