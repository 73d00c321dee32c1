using QuariZo.Protos;
using FluentValidation;
using System.Net;

namespace QuariZo.Validators;

/// <summary>
/// Validator for WireGuardConfiguration message
/// Ensures all WireGuard configuration parameters are valid and complete
/// </summary>
public class WireGuardConfigurationValidator : AbstractValidator<WireGuardConfiguration>
{
    /// <summary>
    /// Addresses and Dns each pair a NotEmpty list rule with a per-item rule, so both an empty list
    /// and a bad entry are reported. KeyPair and Location run nested validators only when present,
    /// and NotNull reports their absence.
    /// </summary>
    public WireGuardConfigurationValidator()
    {
        // Endpoint validation (hostname:port or ipv4:port format, port 1-65535)
        RuleFor(x => x.Endpoint)
            .NotEmpty()
            .WithMessage("Endpoint cannot be empty")
            .Must(BeValidHostname)
            .WithMessage("Endpoint must be in format 'hostname:port' or 'ipv4:port' with valid port (1-65535)");
        
        // Addresses validation (must have at least one, each must be valid CIDR notation)
        RuleFor(x => x.Addresses)
            .NotEmpty()
            .WithMessage("At least one address is required");
        
        // Entries may mix IPv4 and IPv6, each checked against its own prefix limit.
        RuleForEach(x => x.Addresses)
            .Must(BeValidCIDR)
            .WithMessage("Each address must be in valid CIDR notation");
        
        // KeyPair validation (must exist with valid keys)
        RuleFor(x => x.Keypair)
            .NotNull()
            .WithMessage("KeyPair is required")
            .SetValidator(new KeyPairValidator());
        
        // DNS validation (must have at least one, each must be valid IP)
        RuleFor(x => x.Dns)
            .NotEmpty()
            .WithMessage("At least one DNS server is required");
        
        // A whitespace-only entry fails even though the list itself is non-empty.
        RuleForEach(x => x.Dns)
            .Must(BeValidIPAddress)
            .WithMessage("Each DNS entry must be a valid IP address");
        
        // Location validation (must exist with name and location)
        RuleFor(x => x.Location)
            .NotNull()
            .WithMessage("Location information is required")
            .SetValidator(new LocationInfoValidator());
    }
    
    /// <summary>
    /// Validates that a string is in format "hostname:port" or "ipv4:port" with valid port number (1-65535)
    /// </summary>
    private bool BeValidHostname(string endpoint)
    {
        // The endpoint is split on every ':' character. Any IPv6 literal, bracketed or not, yields
        // more than two parts and is rejected, so only IPv4 or hostname endpoints pass.
        if (string.IsNullOrWhiteSpace(endpoint))
            return false;
        
        var parts = endpoint.Split(':');
        if (parts.Length != 2)
            return false;
        
        var hostname = parts[0];
        // Port 0 is rejected here. For example, "vpn.example:51820" passes and "vpn.example:0"
        // fails.
        if (!int.TryParse(parts[1], out var port) || port < 1 || port > 65535)
            return false;
        
        // Check if hostname is valid IP or valid hostname
        if (IPAddress.TryParse(hostname, out _))
            return true;
        
        // CheckHostName returns Unknown for syntactically invalid names. An empty host, as in
        // ":51820", gives Unknown and fails.
        return Uri.CheckHostName(hostname) != UriHostNameType.Unknown;
    }
    
    /// <summary>
    /// Validates that a string is valid CIDR notation (e.g., "10.64.0.1/32" or "2001:db8::1/128")
    /// </summary>
    private bool BeValidCIDR(string cidr)
    {
        // Unlike the single-family checks, this accepts either address family. The family is
        // decided by the parsed address, not by the prefix.
        if (string.IsNullOrWhiteSpace(cidr))
            return false;
        
        var parts = cidr.Split('/');
        if (parts.Length != 2)
            return false;
        
        if (!IPAddress.TryParse(parts[0], out var ip))
            return false;
        
        if (!int.TryParse(parts[1], out var prefix))
            return false;
        
        // Check prefix length validity for IP version
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return prefix >= 0 && prefix <= 32;
        else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return prefix >= 0 && prefix <= 128;
        
        // This is reached only for address families other than IPv4 and IPv6.
        return false;
    }
    
    /// <summary>
    /// Validates that a string is a valid IP address (IPv4 or IPv6)
    /// </summary>
    private bool BeValidIPAddress(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
            return false;
        
        return IPAddress.TryParse(ip, out _);
    }
}
