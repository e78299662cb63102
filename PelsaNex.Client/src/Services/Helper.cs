// Stand-in for the hidden-string holder of the scheduling services, whose original texts are not
// recovered: every string is its own number, as text.
namespace PelsaNex.Client.Services;

internal static class Helper
{
    public static string stru(uint n) => n.ToString();
}
