/*
 * Immutable record pairing a customer name with a number string.
 */
using System.Text.Json.Serialization;

namespace Evralin.Runtime.Common.Contracts;

public sealed record LicenseCustomer(string Name, string Number);
