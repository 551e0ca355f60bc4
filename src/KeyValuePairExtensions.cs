// .NET Framework 4.8 has no KeyValuePair<TKey, TValue>.Deconstruct, which the
// foreach (var (id, item) in ...) loops over dictionaries need. Newer frameworks have it built in.
namespace TDAi.Desktop;

static class KeyValuePairExtensions
{
    internal static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
    {
        key = pair.Key;
        value = pair.Value;
    }
}
