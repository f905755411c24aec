namespace System.Runtime.CompilerServices;

/// <summary>
/// Lets the compiler emit <c>init</c> accessors on net48, whose class library lacks this type.
/// </summary>
internal static class IsExternalInit
{
}
