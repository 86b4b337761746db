/*
 * Checks that InternetIpLocation.Parse turns a JSON answer into an address, a city and a country
 * for one requested address family, and that malformed or oddly shaped answers give either no
 * location at all or a location with the odd field left null.
 */
using System.Net.Sockets;
using ExplorateurPlus;
using Xunit;

public class InternetSpeedTestTests
{
    [Fact]
    public void LocationAnswerIsReadForItsFamilyOnly()
    {
        var location = InternetIpLocation.Parse("{\"ip\":\"::ffff:203.0.113.9\",\"city\":\"  Lyon \",\"country\":\"France\"}", AddressFamily.InterNetwork);
        Assert.Equal("203.0.113.9", location.Address.ToString());
        Assert.Equal("Lyon", location.City);
        // An IPv4 address in an answer read for InterNetworkV6 gives no location, not a location
        // of the wrong family.
        Assert.Null(InternetIpLocation.Parse("{\"ip\":\"203.0.113.9\"}", AddressFamily.InterNetworkV6));
    }

    [Fact]
    public void MalformedOrOddAnswersGiveNoLocationOrNoField()
    {
        Assert.Null(InternetIpLocation.Parse("[\"203.0.113.9\"]", AddressFamily.InterNetwork));
        Assert.Null(InternetIpLocation.Parse("{\"ip\":", AddressFamily.InterNetwork));
        Assert.Null(InternetIpLocation.Parse("{\"ip\":\"pas une adresse\"}", AddressFamily.InterNetwork));
        // The city is a number and the country runs to 121 characters. Each of those fields is
        // dropped on its own while the location itself is still returned.
        var location = InternetIpLocation.Parse("{\"ip\":\"203.0.113.9\",\"city\":12,\"country\":\"" + new string('x', 121) + "\"}", AddressFamily.InterNetwork);
        Assert.Null(location.City);
        Assert.Null(location.Country);
    }
}
