/*
 * Json.NET naming strategy that lowercases only the first character, so ApiToken becomes apiToken
 * and the rest is kept.
 */
using System;
using Newtonsoft.Json.Serialization;

namespace GardaRio.Helper
{
    public class LowercaseNamingStrategy : NamingStrategy
    {
        protected override string ResolvePropertyName(string name)
        {
            return Char.ToLowerInvariant(name[0]) + name.Substring(1);
        }
    }
}
