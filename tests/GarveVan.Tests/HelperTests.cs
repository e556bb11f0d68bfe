using Shared;

namespace GarveVan.Tests;

public class HelperTests
{
    [Fact]
    public void Password_hash_accepts_the_right_password_only()
    {
        var hash = PasswordHasher.Hash("parola");
        Assert.True(PasswordHasher.Verify("parola", hash));
        Assert.False(PasswordHasher.Verify("Parola", hash));
        // A hash of another scheme and a malformed string both verify as false instead of
        // throwing.
        Assert.False(PasswordHasher.Verify("parola", "sha1$1$AAAA$AAAA"));
        Assert.False(PasswordHasher.Verify("parola", "bozuk"));
    }

    [Fact]
    public void Host_ids_are_nine_digits_not_starting_with_zero()
    {
        Assert.True(HostIds.IsValid(HostIds.Generate()));
        // Nine digits are not enough: a leading zero makes the id invalid.
        Assert.False(HostIds.IsValid("012345678"));
        Assert.False(HostIds.IsValid("12345678a"));
        Assert.Equal("123 456 789", HostIds.Format("123456789"));
        // Only a nine-digit id is grouped. Other lengths come back unchanged.
        Assert.Equal("12345", HostIds.Format("12345"));
    }

    [Theory]
    [InlineData("sunucu.example.com", true, "sunucu.example.com", NetUtil.DefaultServerPort)]
    [InlineData(" 10.0.0.5:8443 ", true, "10.0.0.5", 8443)]
    [InlineData("fe80::1", true, "fe80::1", NetUtil.DefaultServerPort)]
    [InlineData("sunucu:70000", false, "sunucu", 0)]
    [InlineData("", false, "", NetUtil.DefaultServerPort)]
    public void Server_address_is_host_with_an_optional_port(string input, bool ok, string host, int port)
    {
        Assert.Equal(ok, NetUtil.TryParseServer(input, out var parsedHost, out var parsedPort));
        Assert.Equal(host, parsedHost);
        // On failure the port is not checked, although the host part is still compared.
        if (ok) Assert.Equal(port, parsedPort);
    }
}
