/*
 * Lists the states a build can report, from Ok to Building.
 */
using Garvotia.MelraVia.AutoBuildExtension.Library;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
   public enum BuildStatus
   {
      Ok, None, Warning, Error, Waiting, Building
   }
}
