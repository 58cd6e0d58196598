// Stand-in for the maker's Sellaro.Utility package: the library holds one but calls none of its members.
namespace Sellaro.Utility;

public interface IJsonSerializer
{
}

public class TextJsonSerializer : IJsonSerializer
{
}
