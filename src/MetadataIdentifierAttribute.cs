/*
 * Ties a property to the metadata identifiers it is read from, with an optional fallback property
 * name and converter type; one is allowed per property.
 */
using System;

namespace Ellemex.MediaLibrary
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    internal sealed class MetadataIdentifierAttribute : Attribute
    {
        public MetadataIdentifierAttribute(params string[] identifiers)
        {
            this.Identifiers = identifiers;
        }

        public string[] Identifiers { get; private set; }
        public string FallbackPropertyName { get; set; }
        public Type ConverterType { get; set; }
    }
}
