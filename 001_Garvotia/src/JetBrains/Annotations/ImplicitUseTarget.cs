using System;

namespace JetBrains.Annotations
{
	/// <summary>
	///   Specify usage kinds for elements useq with the <see cref="ImplicitUseKind" />
	/// </summary>
	[Flags]
	internal enum ImplicitUseTarget
	{
		/// <summary>
		/// Default value for all elements: the targeted element itself
		/// </summary>
		Default = Itself,

		/// <summary>
		/// Targeted element itself: class, enum, method, etc
		/// </summary>
		Itself = 1,

		/// <summary>
		/// Element marks all members implicitly with the <see cref="ImplicitUseKind" /> kind.
		/// For example when apply to a class - all methods and properties in it are getting used
		/// </summary>
		Members = 2,

		/// <summary>
		/// Apply marks to the <see cref="Itself" /> and <see cref="Members" /> elements
		/// </summary>
		WithMembers = Itself | Members
	}
}
