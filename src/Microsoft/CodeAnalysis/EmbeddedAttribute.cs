using System;

namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Indicates that the compiler can emit this type into referencing assemblies, if needed
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
	internal sealed class EmbeddedAttribute : Attribute
	{
	}
}
