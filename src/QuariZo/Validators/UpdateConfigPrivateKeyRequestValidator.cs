using QuariZo.Protos;
using FluentValidation;
using System.Net;

namespace QuariZo.Validators;

/// <summary>
/// Validator for UpdateConfigPrivateKeyRequest message
/// Ensures private key update request has all required fields with valid formats
/// </summary>
public class UpdateConfigPrivateKeyRequestValidator : AbstractValidator<UpdateConfigPrivateKeyRequest>
{
    /// <summary>
    /// All three fields are required here, unlike the optional settings. A blank value fails
    /// NotEmpty, and the Must check runs after it as well.
    /// </summary>
    public UpdateConfigPrivateKeyRequestValidator()
    {
        // Private key validation
        RuleFor(x => x.PrivateKey)
            .NotEmpty()
            .WithMessage("Private key cannot be empty")
            .Must(BeValidBase64Key)
            .WithMessage("Private key must be a valid base64-encoded WireGuard key (44 characters)");
        
        // IPv4 validation (required for update)
        RuleFor(x => x.Ipv4)
            .NotEmpty()
            .WithMessage("IPv4 address cannot be empty")
            .Must(BeValidIPv4CIDR)
            .WithMessage("IPv4 must be in valid CIDR notation");
        
        // IPv6 validation (required for update)
        RuleFor(x => x.Ipv6)
            .NotEmpty()
            .WithMessage("IPv6 address cannot be empty")
            .Must(BeValidIPv6CIDR)
            .WithMessage("IPv6 must be in valid CIDR notation");
    }
    
    /// <summary>
    /// Validates that a string is a valid base64-encoded WireGuard key (32 bytes = 44 base64 chars)
    /// </summary>
    private bool BeValidBase64Key(string key)
    {
        // A 32-byte value encodes to exactly 44 base64 characters ending in one '=' pad, since
        // ceil(32/3)*4 = 44. Checking the length first rejects wrong sizes before any decoding.
        if (string.IsNullOrWhiteSpace(key) || key.Length != 44)
            return false;
        
        // FromBase64String throws on bad characters or padding. The catch turns that into a plain
        // validation failure instead of an exception.
        try
        {
            var bytes = Convert.FromBase64String(key);
            // This guards the byte count even for strings that are 44 characters long.
            return bytes.Length == 32;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Validates that a string is valid IPv4 CIDR notation
    /// </summary>
    private bool BeValidIPv4CIDR(string cidr)
    {
        if (string.IsNullOrWhiteSpace(cidr))
            return false;
        
        var parts = cidr.Split('/');
        if (parts.Length != 2)
            return false;
        
        return IPAddress.TryParse(parts[0], out var ip) &&
               ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
               int.TryParse(parts[1], out var prefix) &&
               prefix >= 0 && prefix <= 32;
    }
    
    /// <summary>
    /// Validates that a string is valid IPv6 CIDR notation
    /// </summary>
    private bool BeValidIPv6CIDR(string cidr)
    {
        // This mirrors the IPv4 check with the IPv6 family and a prefix limit of 128.
        if (string.IsNullOrWhiteSpace(cidr))
            return false;
        
        var parts = cidr.Split('/');
        if (parts.Length != 2)
            return false;
        
        // An IPv4 address with a valid prefix still fails here because its family is not
        // InterNetworkV6.
        return IPAddress.TryParse(parts[0], out var ip) &&
               ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 &&
               int.TryParse(parts[1], out var prefix) &&
               prefix >= 0 && prefix <= 128;
    }
}
