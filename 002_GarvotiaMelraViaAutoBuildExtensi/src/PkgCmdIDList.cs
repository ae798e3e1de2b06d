/*
 * Holds the integer IDs of the extension's commands, grouped by the menu they come from, plus
 * toolbar and toolbar group IDs.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
   static class PkgCmdIDList
   {
      // from toolWindow's ContextMenu
      public const int cmdidAutoBuildToolWindow = 0x101;

      // from Menu/Tools
      public const int cmdidConfigAutoBuild = 0x132;
      public const int cmdidBuildInstallSelected = 0x133;
      public const int cmdidInstallSelected = 0x134;
      // from Menu/Extensions
      public const int cmdidCancelBuild = 0x135;
      public const int cmdidSelectActiveComponent = 0x136;
      public const int cmdidBuildCurrentSolution = 0x137;
      public const int cmdidBuildToEnd = 0x138;

      public const int cmdidResumeBuild = 0x139;
      public const int cmdidBuildActiveComponent = 0x140;

      public const int cmdidAutoBuildHelp = 0x141;

      /// <summary>
      /// Toolbar and group IDs sit in a 0x1000 range, apart from the command IDs 0x101 to 0x141.
      /// </summary>
      public const int ToolbarID = 0x1000;
      public const int ToolbarGroupID = 0x1001;

      public const int ToolbarBuildGroupID = 0x1002;
      public const int ToolbarMiscGroupID = 0x1003;
      /// <summary>
      /// The main toolbar and its group share the value 0x1010.
      /// </summary>
      public const int MainToolbarGroupID = 0x1010;
      public const int MainToolbarId = 0x1010;
   }
}
