using Garvotia.MelraVia.BuildControl;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Garvotia.MelraVia.AutoBuildExtension
{
   /// <summary>
   /// The interface offered by the sole instance of the BrineRexPackage class.
   /// It normally performs all actions asychronously, but some exceptions are marked "...Async"; have a look for them
   /// to avoid blocking the script and to save time.
   /// </summary>
   internal interface IBuildTool
   {
      AutoBuildSettings Settings { get; }
      IBuildControlReporter BuildControlReporter { get; }
      BrineRexPackage Package { get; }
      Log Log { get; }
      void BeginShowLog();

      /// <summary>
      /// Event-handler that asks for reload of RootFile
      /// </summary>
      Task ReloadRootFileAsync();  // async just to reduce the time script has to wait
      /// <summary>
      /// Blocking counterpart of ReloadRootFileAsync; calling it from a script makes the script
      /// wait for the reload.
      /// </summary>
      void ReloadRootFile();

      void BeginBuild(BuildItemVM item, ProcessCommands commands);
      /// <summary>
      /// Unlike BeginBuild, continues on through the remaining items after the given one.
      /// </summary>
      void BeginBuildToEnd(BuildItemVM item, ProcessCommands commands);
      bool CanBeginBuild { get; }
      /// <summary>
      /// Called once per component when its build finishes; ok reports success.
      /// </summary>
      void ReportBuildDone(ComponentVM comp, bool ok);
      BuildControlArguments GetBuildControlArguments(BuildItemVM buildItem);
      /// <summary>
      /// TService is the service type to look up, TInterface the interface the result is cast to;
      /// the result can be null.
      /// </summary>
      TInterface GetVsService<TService, TInterface>() where TInterface : class;

      /// <summary>
      /// Creates a new installerfor all the conponents that have InstallSelected set to true
      /// </summary>
      /// returns a task that is completed after job has finished (or can be ignore)
      Task CreateInstaller(bool buildFirst, bool mixedConfigurations, string wsxFile);

      /// <summary>
      /// returns object that signals SetIdle in Dispose
      /// wrap it in any method using "using(...)"
      /// </summary>
      IDisposable SetBusy(string busyText);
   }
}
