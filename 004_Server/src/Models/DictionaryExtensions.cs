/*
 * Adds TryRemove to a plain Dictionary: it returns the removed value and true, or default and
 * false when the key is absent.
 */
namespace DraneZa.Server;

public static class DictionaryExtensions
{
    public static bool TryRemove<TKey, TValue>(
        this Dictionary<TKey, TValue> dict,
        TKey key,
        out TValue value) where TKey : notnull
    {
        if (dict.TryGetValue(key, out value!))
        {
            dict.Remove(key);
            return true;
        }
        value = default!;
        return false;
    }
}
