namespace JetBrains.Annotations
{
	/// <summary>
	///   Specify which usage kind of code’s elements should have the strict used marking.
	///   These kinds is used whith the <see cref="ImplicitUseTarget" />
	/// </summary>
	[System.Flags]
	internal enum ImplicitUseKind
	{
		/// <summary>
		/// Combines bits 1, 2 and 4, so Default has the value 7 and does not include
		/// InstantiatedNoFixedConstructorSignature (8).
		/// </summary>
		Default = ImplicitUseKind.Access | ImplicitUseKind.Assign | ImplicitUseKind.InstantiatedWithFixedConstructorSignature,

		/// <summary>
		/// Targeted element is accessed, for example: Type, Field, Method, Parameter, Constructor, Property, Event, Namespace
		/// </summary>
		Access = 1,

		/// <summary>
		/// Targeted element is assigned, for example: Type, Field, Property, Event
		/// </summary>
		Assign = 2,

		/// <summary>
		/// Targeted element is instantiated in source code followed by fixed constructor signature usage.
		/// So it assumes that constructor signature would never changed for target type.
		/// For example: Type, Constructor
		/// </summary>
		InstantiatedWithFixedConstructorSignature = 4,

		/// <summary>
		/// Targeted element is instantiated in source code followed in case constructor signature usage was changed.
		/// So it assumes that constructor signature would can be changed for target type.
		/// For example: Type, Constructor
		/// </summary>
		InstantiatedNoFixedConstructorSignature = 8
	}
}
