using QuariZo.Protos;
using FluentValidation;
using System.Net;

namespace QuariZo.Validators;

/// <summary>
/// Validator for OptionalConfiguration message
/// Ensures optional configuration settings are within valid ranges
/// </summary>
public class OptionalConfigurationInnerValidator : AbstractValidator<OptionalConfiguration>
{
    /// <summary>
    /// Each range rule runs only when its field is not zero, so zero (the proto default) means
    /// "not set" and passes, and a negative value fails. The DNS rule has no guard, so an empty
    /// list passes.
    /// </summary>
    public OptionalConfigurationInnerValidator()
    {
        // ListenPort validation (if specified, must be valid port range)
        RuleFor(x => x.ListenPort)
            .InclusiveBetween(1, 65535)
            .WithMessage("ListenPort must be between 1 and 65535")
            .When(x => x.ListenPort != 0);
        
        // PersistentKeepalive validation (if specified, must be 0-300 seconds)
        RuleFor(x => x.PersistentKeepalive)
            .InclusiveBetween(0, 300)
            .WithMessage("PersistentKeepalive must be between 0 and 300 seconds")
            .When(x => x.PersistentKeepalive != 0);
        
        // MTU validation (if specified, must be within reasonable range)
        RuleFor(x => x.MTU)
            .InclusiveBetween(576, 9000)
            .WithMessage("MTU must be between 576 and 9000")
            .When(x => x.MTU != 0);
        
        // EndpointPort validation (if specified, must be valid port range)
        RuleFor(x => x.EndpointPort)
            .InclusiveBetween(1, 65535)
            .WithMessage("EndpointPort must be between 1 and 65535")
            .When(x => x.EndpointPort != 0);
        
        // DNS validation (if specified, each entry must be valid IP address)
        RuleForEach(x => x.DNS)
            .Must(BeValidIPAddress)
            .WithMessage("Each DNS entry must be a valid IP address");
    }
    
    /// <summary>
    /// Validates that a string is a valid IP address (IPv4 or IPv6)
    /// </summary>
    private bool BeValidIPAddress(string ip)
    {
        // A blank entry fails here, before parsing, so whitespace-only DNS entries are rejected.
        if (string.IsNullOrWhiteSpace(ip))
            return false;
        
        // TryParse accepts both IPv4 and IPv6 forms.
        return IPAddress.TryParse(ip, out _);
    }
}
