/*
 * Immutable record pairing a named value with a source string.
 */
using System.Text;
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record EnvironmentVariable(
    string Name,
    string Value,
    string Source)
{
    /// <summary>
    /// Replaces the record's default member listing, so ToString prints *** instead of Value; Name
    /// and Source print unchanged.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Name = ").Append(Name).Append(", Value = ***, Source = ").Append(Source);
        return true;
    }
}
