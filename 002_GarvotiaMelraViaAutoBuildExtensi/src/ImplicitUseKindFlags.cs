/*
 * Defines flag enums whose values are distinct powers of two, so members combine with bitwise OR.
 */
using System;

namespace Garvotia.MelraVia.AutoBuildExtension
{
   [Flags]
   public enum ImplicitUseTargetFlags
   {
      Default = Itself,
      Itself = 1,
      Members = 2,
      WithMembers = Itself | Members
   }

   [Flags]
   public enum ImplicitUseKindFlags
   {
      /// <summary>
      /// Default combines 1, 2 and 4 into 7.
      /// </summary>
      Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
      Access = 1,
      Assign = 2,
      InstantiatedWithFixedConstructorSignature = 4,
      InstantiatedNoFixedConstructorSignature = 8
   }
}
