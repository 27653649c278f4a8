namespace System.Runtime.CompilerServices;

/// <summary>
/// net48 lacks this marker type, which records and <c>init</c> accessors need.
/// </summary>
internal static class IsExternalInit
{
}
