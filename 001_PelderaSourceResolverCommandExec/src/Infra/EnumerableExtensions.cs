/*
 * Wraps one value in a one-element array, using a collection expression.
 */
namespace Peldera.Infra;

public static class EnumerableExtensions
{
    public static T[] ToSingleItemArray<T>(this T item) => [item];
}
