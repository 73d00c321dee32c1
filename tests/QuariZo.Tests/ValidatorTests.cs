/*
 * Checks the FluentValidation validators directly, with no service involved: endpoint and address
 * formats, key size and encoding, required parts, the ranges of optional settings, and the address
 * families in a key update. The tests start from ServiceFixture.Configuration, which passes
 * validation, and change one part at a time. Where the exact errors matter, the messages are
 * joined into one string and each expected message is checked as a substring. This also shows that
 * one invalid request reports all of its errors together.
 */
using QuariZo.Protos;
using QuariZo.Validators;
using Xunit;

namespace QuariZo.Tests;

/// <summary>
/// The checks of the validators that decide whether a request reaches the bridge.
/// </summary>
public class ValidatorTests
{
    /// <summary>
    /// Messages are joined with "; ", so Assert.Contains can find any one message in the combined
    /// text.
    /// </summary>
    private static string Errors(FluentValidation.Results.ValidationResult result) =>
        string.Join("; ", result.Errors.Select(e => e.ErrorMessage));

    [Theory]
    [InlineData("127.0.0.1:51820", true)]
    [InlineData("vpn.example:51820", true)]
    [InlineData("[::1]:51820", false)]
    [InlineData("127.0.0.1:0", false)]
    [InlineData(":51820", false)]
    public void WireGuardConfiguration_EndpointIsHostOrIpv4WithAPort(string endpoint, bool valid)
    {
        var configuration = ServiceFixture.Configuration(endpoint);

        Assert.Equal(valid, new WireGuardConfigurationValidator().Validate(configuration).IsValid);
    }

    [Theory]
    [InlineData("10.64.0.2/32", true)]
    [InlineData("10.64.0.2/33", false)]
    [InlineData("fd00::2/128", true)]
    [InlineData("fd00::2/129", false)]
    [InlineData("10.64.0.2", false)]
    public void WireGuardConfiguration_AddressPrefixIsBoundedByItsFamily(string address, bool valid)
    {
        var configuration = ServiceFixture.Configuration("127.0.0.1:51820");
        configuration.Addresses.Clear();
        configuration.Addresses.Add(address);

        Assert.Equal(valid, new WireGuardConfigurationValidator().Validate(configuration).IsValid);
    }

    [Fact]
    public void WireGuardConfiguration_RefusesWhitespaceDnsAndMissingParts()
    {
        var configuration = ServiceFixture.Configuration("127.0.0.1:51820");
        // A DNS entry of only whitespace is added to the valid one, so the DNS rule has to check
        // each entry.
        configuration.Dns.Add(" ");
        configuration.Keypair = null;
        configuration.Location = null;

        var errors = Errors(new WireGuardConfigurationValidator().Validate(configuration));

        Assert.Contains("Each DNS entry must be a valid IP address", errors);
        Assert.Contains("KeyPair is required", errors);
        Assert.Contains("Location information is required", errors);
    }

    [Fact]
    public void KeyPairAndLocation_NeedA32ByteBase64KeyAndVisibleText()
    {
        // Forty-four '!' characters have the length of a key but are not Base64. Thirty-one zero
        // bytes are valid Base64 but one byte short of a key.
        var notBase64 = new string('!', 44);
        var shortKey = Convert.ToBase64String(new byte[31]);

        var keys = Errors(new KeyPairValidator().Validate(new KeyPair { PublicKey = notBase64, PrivateKey = shortKey }));
        var location = Errors(new LocationInfoValidator().Validate(new LocationInfo { Name = " ", Location = "Loopback" }));

        Assert.Contains("Public key must be a valid base64-encoded WireGuard key", keys);
        Assert.Contains("Private key must be a valid base64-encoded WireGuard key", keys);
        Assert.True(new KeyPairValidator().Validate(new KeyPair { PublicKey = ServiceFixture.NewKey(), PrivateKey = ServiceFixture.NewKey() }).IsValid);
        // Equal, not Contains, so a name of only whitespace produces exactly one error and the
        // location itself passes.
        Assert.Equal("Location name cannot be empty", location);
    }

    [Fact]
    public void OptionalConfiguration_ZeroMeansNotSetAndRangesApplyOtherwise()
    {
        var validator = new OptionalConfigurationInnerValidator();

        // Zero in every numeric field counts as not set and passes.
        Assert.True(validator.Validate(new OptionalConfiguration { ListenPort = 0, MTU = 0, PersistentKeepalive = 0, EndpointPort = 0 }).IsValid);
        // 65536 and 9001 are one above their maximums, and 301 is one above the keepalive limit,
        // so each of these bounds is checked exactly.
        var errors = Errors(validator.Validate(new OptionalConfiguration { ListenPort = 65536, MTU = 9001, PersistentKeepalive = 301, EndpointPort = 70000, DNS = { "not-an-ip" } }));

        Assert.Contains("ListenPort must be between 1 and 65535", errors);
        Assert.Contains("MTU must be between 576 and 9000", errors);
        Assert.Contains("PersistentKeepalive must be between 0 and 300 seconds", errors);
        Assert.Contains("EndpointPort must be between 1 and 65535", errors);
        Assert.Contains("Each DNS entry must be a valid IP address", errors);
    }

    [Theory]
    [InlineData("10.64.0.3/32", "fd00::3/128", true)]
    [InlineData("fd00::3/128", "fd00::3/128", false)]
    [InlineData("10.64.0.3/32", "10.64.0.3/32", false)]
    [InlineData("10.64.0.3/33", "fd00::3/128", false)]
    [InlineData("10.64.0.3/32", "fd00::3/129", false)]
    [InlineData("10.64.0.3", "fd00::3/128", false)]
    public void UpdateConfigPrivateKeyRequest_EachAddressIsCidrOfItsOwnFamily(string ipv4, string ipv6, bool valid)
    {
        var request = new UpdateConfigPrivateKeyRequest { PrivateKey = ServiceFixture.NewKey(), Ipv4 = ipv4, Ipv6 = ipv6 };

        Assert.Equal(valid, new UpdateConfigPrivateKeyRequestValidator().Validate(request).IsValid);
    }
}
