using QuariZo.Protos;
using FluentValidation;

namespace QuariZo.Validators;

/// <summary>
/// Validator for LocationInfo message
/// Ensures location information has required name and location fields populated
/// </summary>
public class LocationInfoValidator : AbstractValidator<LocationInfo>
{
    /// <summary>
    /// NotEmpty rejects null, empty and whitespace-only strings, so both fields need visible text.
    /// </summary>
    public LocationInfoValidator()
    {
        // Name validation
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Location name cannot be empty");
        
        // Location validation
        RuleFor(x => x.Location)
            .NotEmpty()
            .WithMessage("Location cannot be empty");
    }
}
