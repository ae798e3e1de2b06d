using System;
namespace JetBrains.Annotations
{
    enum AssertionConditionType
    {
        IS_TRUE = 0,
        IS_FALSE = 1,
        IS_NULL = 2,
        IS_NOT_NULL = 3
    }

    [Flags]
    enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default combines Access, Assign and InstantiatedWithFixedConstructorSignature but leaves
        /// out InstantiatedNoFixedConstructorSignature.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        ///Only entity marked with attribute considered used
        Access = 1,

        ///Indicates implicit assignment to a member 
        Assign = 2,

        ///<summary>
        ///Indicates implicit instantiation of a type with fixed constructor signature. 
        ///That means any unused constructor parameters won't be reported as such.
        ///</summary>
        InstantiatedWithFixedConstructorSignature = 4,

        ///Indicates implicit instantiation of a type
        InstantiatedNoFixedConstructorSignature = 8
    }

    [Flags]
    enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default equals Itself; members are covered only by Members or WithMembers.
        /// </summary>
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }

    /// <summary>
    /// UpdatedContent includes the ModifyExistingContent bit, so testing for that bit also matches
    /// it.
    /// </summary>
    [Flags]
    enum CollectionAccessType
    {
        ///<summary>Method does not use or modify content of the collection.</summary>
        None = 0,
        ///<summary>Method only reads content of the collection but does not modify it.</summary>
        Read = 1,
        ///<summary>Method can change content of the collection but does not add new elements.</summary>
        ModifyExistingContent = 2,
        ///<summary>Method can add new elements to the collection.</summary>
        UpdatedContent = ModifyExistingContent | 4
    }
}
