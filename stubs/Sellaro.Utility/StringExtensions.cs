// Stand-in for the maker's Sellaro.Utility package: only the members the library calls.
using System.Text;

namespace Sellaro.Utility;

public static class StringExtensions
{
    public static byte[] GetBytesUtf8(this string value)
    {
        return Encoding.UTF8.GetBytes(value);
    }
}
