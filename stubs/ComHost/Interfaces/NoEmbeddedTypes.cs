/*
 * Part of the stand-in for Windows' COM activation and firewall: lets ComHost compile against the
 * program's NetFwTypeLib interfaces. The C# compiler hides types marked with
 * System.Runtime.InteropServices.TypeIdentifierAttribute from other assemblies (embedded interop
 * types), so in this reference the name resolves to this attribute, which means nothing.
 */
using System;

namespace NetFwTypeLib
{
    class TypeIdentifierAttribute : Attribute
    {
    }
}
