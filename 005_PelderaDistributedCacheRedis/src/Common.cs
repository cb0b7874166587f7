using System.Text;

namespace Peldera.Distributed.Redis.Common;

public static class StringExtensions
{
    /// <summary>
    /// The number of bytes the text takes as UTF-8.
    /// </summary>
    public static long SizeInBytes(this string value) => Encoding.UTF8.GetByteCount(value);
}
