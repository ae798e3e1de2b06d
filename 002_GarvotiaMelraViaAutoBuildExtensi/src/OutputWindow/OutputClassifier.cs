/*
 * Colors the lines of Visual Studio Output window text by build-output category.
 * OutputClassifierProvider gives the editor one shared OutputClassifier. That classifier tests
 * each span's text in a fixed order and tags it with one of the classification types named in
 * OutputClassDefinitions. Each type's format definition takes its first colors from
 * ClassificationColorManager when it is constructed. The manager picks a per-theme color table by
 * reading the theme GUID from the registry, and rewrites the editor's format map when the theme
 * later changes. Most of this work asserts that it runs on the UI thread.
 */
namespace Garvotia.MelraVia.AutoBuildExtension.OutputWindow
{
   using Microsoft.VisualStudio.Editor;
   using Microsoft.VisualStudio.PlatformUI;
   using Microsoft.VisualStudio.Shell;
   using Microsoft.VisualStudio.Text;
   using Microsoft.VisualStudio.Text.Classification;
   using Microsoft.VisualStudio.Text.Formatting;
   using Microsoft.VisualStudio.Utilities;
   using System;
   using System.Collections.Generic;
   using System.ComponentModel.Composition;
   using System.Threading.Tasks;
   using System.Windows.Media;

   /// <summary>
   /// Each name here is used in three places that must stay in step: as an exported classification
   /// type derived from "autobuild", as a key in ClassificationColorManager's color tables, and as
   /// the Name and ClassificationType of the matching format class below.
   /// </summary>
   internal class OutputClassDefinitions
   {
      public const string Timestamp = "autobuild.timestamp";
      public const string ComponentName = "autobuild.componentName";
      public const string Header = "autobuild.header";
      public const string BuildLine = "autobuild.buildLine";
      public const string TargetName = "autobuild.targetName";
      public const string ErrorMessage = "autobuild.error";
      public const string WarningMessage = "autobuild.warning";
      public const string InfoMessage = "autobuild.information";

      /// <summary>
      /// These fields stay null. MEF reads only their Export, Name and BaseDefinition attributes to
      /// register the types, and each category below declares this one as its base.
      /// </summary>
      [Export]
      [Name("autobuild")]
      internal static ClassificationTypeDefinition AutobuildClassificationDefinition = null;
      [Export]
      [Name(Timestamp)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition TimestampDefinition = null;
      [Export]
      [Name(ComponentName)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition ComponentNameDefinition = null;
      [Export]
      [Name(Header)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition HeaderDefinition = null;
      [Export]
      [Name(BuildLine)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition BuildLineDefinition = null;
      [Export]
      [Name(TargetName)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition TargetNameDefinition = null;
      [Export]
      [Name(ErrorMessage)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition ErrorDefinition = null;
      [Export]
      [Name(WarningMessage)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition WarningDefinition = null;
      [Export]
      [Name(InfoMessage)]
      [BaseDefinition("autobuild")]
      internal static ClassificationTypeDefinition InformationDefinition = null;

      /// <summary>
      /// Each format class follows the same pattern. MEF constructs it with the imported color
      /// manager, and it must be built on the UI thread. It copies foreground, background and bold
      /// from the entry for its own name, under whatever theme is current at construction.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = Timestamp)]
      [Name(Timestamp)]
      internal sealed class TimestampFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public TimestampFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            // GetColor never returns null. A name missing from the table gets a plain foreground
            // only, with no background and no bold.
            var colors = colorManager.GetColor(Timestamp);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }


      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = ComponentName)]
      [Name(ComponentName)]
      internal sealed class ComponentNameFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public ComponentNameFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            var colors = colorManager.GetColor(ComponentName);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }


      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = Header)]
      [Name(Header)]
      internal sealed class HeaderFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public HeaderFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            var colors = colorManager.GetColor(Header);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }


      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = BuildLine)]
      [Name(BuildLine)]
      internal sealed class BuildLineFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public BuildLineFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            var colors = colorManager.GetColor(BuildLine);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }


      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = TargetName)]
      [Name(TargetName)]
      internal sealed class TargetNameFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public TargetNameFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            var colors = colorManager.GetColor(TargetName);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }


      /// <summary>
      /// The constant used in GetColor must equal the Name and ClassificationType values above. If
      /// it differs, the category falls back to the default black or white-smoke foreground.
      /// </summary>
      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = ErrorMessage)]
      [Name(ErrorMessage)]
      internal sealed class ErrorMessageFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public ErrorMessageFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            var colors = colorManager.GetColor(ErrorMessage);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }


      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = WarningMessage)]
      [Name(WarningMessage)]
      internal sealed class WarningMessageFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public WarningMessageFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            var colors = colorManager.GetColor(WarningMessage);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }


      [Export(typeof(EditorFormatDefinition))]
      [ClassificationType(ClassificationTypeNames = InfoMessage)]
      [Name(InfoMessage)]
      internal sealed class InfoMessageFormat : ClassificationFormatDefinition
      {
         [ImportingConstructor]
         public InfoMessageFormat(ClassificationColorManager colorManager)
         {
            ThreadHelper.ThrowIfNotOnUIThread();
            var colors = colorManager.GetColor(InfoMessage);

            ForegroundColor = colors.Foreground;
            BackgroundColor = colors.Background;
            IsBold = colors.IsBold;
         }
      }
   }

   /// <summary>
   /// Immutable color entry. A null Foreground or Background means that side has no color: the
   /// format definitions copy the null through, and UpdateColors turns it into a null brush.
   /// </summary>
   public class FontColor
   {
      public readonly Color? Foreground;
      public readonly Color? Background;
      public readonly bool IsBold;

      public FontColor(Color? foreground = null, Color? background = null, bool isBold = false)
      {
         Foreground = foreground;
         Background = background;
         IsBold = isBold;
      }
   }

   /// <summary>
   /// Exported so the format definitions can import it. It holds one color table per theme and
   /// reapplies those colors to the editor format map after an IDE theme change.
   /// </summary>
   [Export]
   public class ClassificationColorManager
   {
      //Visual Studio theme constants
      public enum VisualStudioTheme { Dark, White, Blue }
      /// <summary>
      /// Theme ids that GetVisualStudioTheme compares with the GUID it finds in the registry value.
      /// </summary>
      static readonly Guid LightThemeGuid = new Guid("de3dbbcd-f642-433c-8353-8f1df4370aba");
      static readonly Guid DarkThemeGuid = new Guid("1ded0138-47ce-435e-84ef-9ec1f439b749");
      static readonly Guid BlueThemeGuid = new Guid("a4d6a176-b948-4b29-8c66-53c97a1ed7d0");

      //Store which theme is currently in use
      VisualStudioTheme m_lastTheme;

      /// <summary>
      /// Reads the color theme from the current user's registry settings and maps it to the enum.
      /// The settings root comes from the DTE's RegistryRoot, or from the fixed default when no DTE
      /// is available. An empty, missing or unrecognised value falls back to Blue, so callers
      /// always get a key present in m_themeColors.
      /// </summary>
      static VisualStudioTheme GetVisualStudioTheme()
      {
         ThreadHelper.ThrowIfNotOnUIThread(nameof(GetVisualStudioTheme));

         //Get the root of the current Visual Studio settings
         var vsSettingsRoot = @"Software\Microsoft\VisualStudio";
         // The default root is kept if the global service is absent or is not a DTE.
         var serviceProvider = Package.GetGlobalService(typeof(EnvDTE._DTE));
         if (serviceProvider is EnvDTE.DTE dte)
         {
            vsSettingsRoot = dte.RegistryRoot;
         }
         //Read the ColorTheme property from the global application settings; a missing key gives null
         string themeValue = Microsoft.Win32.Registry.GetValue(
             @"HKEY_CURRENT_USER\" + vsSettingsRoot + @"\ApplicationPrivateSettings\Microsoft\VisualStudio",
             "ColorTheme", "")?.ToString() ?? "";

         Guid themeId = Guid.Empty;

         //Theme string has format "*<color_scheme_options>*InstalledThemes\<theme_guid>)". 
         //Look for a string guid within the token list.
         foreach (string token in themeValue.Split(new char[] { '*' }))
         {
            // On failure TryParse writes Guid.Empty, so if no token parses, the loop ends with
            // Guid.Empty and the Blue fallback applies. For example, "*a*b" splits into "", "a"
            // and "b", and none of them parse.
            if (Guid.TryParse(token, out themeId))
            {
               break;  //Break when a valid Guid has been found
            }
         }

         // select colors based on our theme
         if (themeId == LightThemeGuid)
            return VisualStudioTheme.White;
         if (themeId == DarkThemeGuid)
            return VisualStudioTheme.Dark;
         if (themeId == BlueThemeGuid)
            return VisualStudioTheme.Blue;
         // Any other id, including Guid.Empty, also maps to Blue.
         return VisualStudioTheme.Blue;
      }

      /// <summary>
      /// Maps theme to a table of classification name to colors. It is filled once in the
      /// constructor for all three enum values, and White and Blue share one dictionary instance,
      /// so changing one changes the other.
      /// </summary>
      readonly IDictionary<VisualStudioTheme, IDictionary<string, FontColor>> m_themeColors =
        new Dictionary<VisualStudioTheme, IDictionary<string, FontColor>>();

      /// <summary>
      /// MEF fills these imports after the constructor runs, so they are still null inside the
      /// constructor and are only used later, in UpdateColors.
      /// </summary>
      [Import]
      IClassificationFormatMapService m_classificationFormatMapService = null;

      [Import]
      IClassificationTypeRegistryService m_classificationTypeRegistry = null;



      /// <summary>
      /// Must run on the UI thread because it reads the theme. The theme read here becomes
      /// m_lastTheme, so UpdateColors does nothing until a later event reports a different theme.
      /// </summary>
      public ClassificationColorManager()
      {
         ThreadHelper.ThrowIfNotOnUIThread();

         // these colors dictated by advice in https://msdn.microsoft.com/en-gb/library/microsoft.visualstudio.platformui.environmentcolors.aspx

         var blueColors = new Dictionary<string, FontColor>
         {
            { OutputClassDefinitions.Header     , new FontColor(foreground: Colors.DarkSlateBlue, isBold: true)},
            { OutputClassDefinitions.BuildLine  , new FontColor(foreground: Colors.DarkGreen) },
            { OutputClassDefinitions.Timestamp  , new FontColor(foreground: Colors.DarkMagenta, isBold: true) },
            { OutputClassDefinitions.ComponentName , new FontColor(foreground: Colors.Chocolate) },
            { OutputClassDefinitions.TargetName , new FontColor(foreground: Colors.DarkOliveGreen) },
            { OutputClassDefinitions.ErrorMessage   , new FontColor(foreground: Colors.DarkRed) },
            { OutputClassDefinitions.WarningMessage , new FontColor(foreground: Colors.DarkOrange) },
            { OutputClassDefinitions.InfoMessage , new FontColor(foreground: Colors.DimGray) },
         };

         m_themeColors.Add(VisualStudioTheme.Blue, blueColors);
         m_themeColors.Add(VisualStudioTheme.White, blueColors);

         var darkColors = new Dictionary<string, FontColor>
         {
            { OutputClassDefinitions.Header     , new FontColor(foreground: Colors.LightSteelBlue, isBold: true)},
            { OutputClassDefinitions.BuildLine  , new FontColor(foreground: Colors.OliveDrab) },
            { OutputClassDefinitions.Timestamp  , new FontColor(foreground: Colors.MediumOrchid, isBold: true) },
            { OutputClassDefinitions.ComponentName , new FontColor(foreground: Colors.Chocolate ) },
            { OutputClassDefinitions.TargetName , new FontColor(foreground: Colors.DarkSeaGreen) },
            { OutputClassDefinitions.ErrorMessage   , new FontColor(foreground: Colors.Red) },
            { OutputClassDefinitions.WarningMessage , new FontColor(foreground: Colors.LightSalmon) },
            { OutputClassDefinitions.InfoMessage , new FontColor(foreground: Colors.LightSlateGray) },
         };

         m_themeColors.Add(VisualStudioTheme.Dark, darkColors);

         m_lastTheme = GetVisualStudioTheme();

         // start listening for per-IDE-window theme change notifications.
         // non-UI thread.
         VSColorTheme.ThemeChanged += OnThemeChanged;
      }

      /// <summary>
      /// The theme event can arrive off the UI thread. The handler does not block: it starts
      /// UpdateColorsThreadSafe and passes the returned task to Watch instead of awaiting it.
      /// </summary>
      void OnThemeChanged(ThemeChangedEventArgs e)
      {
         UpdateColorsThreadSafe().Watch();
      }

      /// <summary>
      /// Reads the theme fresh from the registry on every call rather than using m_lastTheme. Names
      /// not in that theme's table get WhiteSmoke on Dark and Black on the other themes.
      /// </summary>
      public FontColor GetColor(string category)
      {
         ThreadHelper.ThrowIfNotOnUIThread(nameof(GetColor));

         var theme = GetVisualStudioTheme();
         // This lookup cannot miss, because every value GetVisualStudioTheme returns was added in
         // the constructor.
         var colors = m_themeColors[theme];
         if (colors.TryGetValue(category, out FontColor color))
         {
            return color;
         }

         // default
         return new FontColor(
            foreground: theme == VisualStudioTheme.Dark ? Colors.WhiteSmoke : Colors.Black
         );
      }

      /// <summary>
      /// Moves to the main thread first. Called directly from the theme event's thread,
      /// UpdateColors would fail its ThrowIfNotOnUIThread check.
      /// </summary>
      async Task UpdateColorsThreadSafe()
      {
         await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
         UpdateColors();
      }

      /// <summary>
      /// Rewrites the editor format of every category in the current theme's table, but only when
      /// the theme differs from the one last recorded. For example, switching Blue to White still
      /// passes the check and rewrites the formats, but with identical colors, because both themes
      /// share one table.
      /// </summary>
      void UpdateColors()
      {
         ThreadHelper.ThrowIfNotOnUIThread(nameof(UpdateColors));

         // select colors based on our theme
         var currentTheme = GetVisualStudioTheme();
         if (currentTheme != m_lastTheme)
         {
            // The new theme is recorded before the update runs. If the update below throws, a
            // repeat event for the same theme will not retry it.
            m_lastTheme = currentTheme;
            var colors = m_themeColors[currentTheme];

            var appearanceCategory = new FontsAndColorsCategory(
                Guid.Empty
                , Guid.Parse("{9973EFDF-317D-431c-8BC1-5E88CBFD4F7F}")
                , Guid.Parse("{9973EFDF-317D-431c-8BC1-5E88CBFD4F7F}")
            );

            var formatMap = m_classificationFormatMapService.GetClassificationFormatMap(appearanceCategory.AppearanceCategory);
            try
            {
               // Batching groups all the property changes between Begin and End. The finally
               // ensures EndBatchUpdate runs even if a lookup or a set throws partway through the
               // loop.
               formatMap.BeginBatchUpdate();

               // loop through all category keys and update accordingly
               // Appearance category URL
               // https://msdn.microsoft.com/en-us/library/microsoft.visualstudio.text.classification.classificationformatdefinition.aspx
               foreach (var entry in colors)
               {
                  var classificationCategory = entry.Key;
                  var fontColors = entry.Value;

                  // Every key in the tables is one of the eight names exported in
                  // OutputClassDefinitions, so each lookup finds a registered type.
                  var classificationType = m_classificationTypeRegistry.GetClassificationType(classificationCategory);
                  var originalProps = formatMap.GetTextProperties(classificationType);
                  // insert into a brush
                  var foregroundBrush = fontColors.Foreground.HasValue ? new SolidColorBrush(fontColors.Foreground.Value) : null;
                  var backgroundBrush = fontColors.Background.HasValue ? new SolidColorBrush(fontColors.Background.Value) : null;

                  // update
                  var updatedTextProperties = TextFormattingRunProperties.CreateTextFormattingRunProperties(
                      foregroundBrush,
                      backgroundBrush,
                      originalProps.Typeface,
                      null,
                      null,
                      originalProps.TextDecorations,
                      originalProps.TextEffects,
                      originalProps.CultureInfo);

                  formatMap.SetTextProperties(classificationType, updatedTextProperties);
               }
            }
            finally
            {
               formatMap.EndBatchUpdate();
            }
         }
      }
   }


   /// <summary>
   /// Gives each span exactly one category, except component build lines, which also get name and
   /// target sub-spans. Apart from the registry it keeps no state between calls, so one instance
   /// can serve every buffer.
   /// </summary>
   public class OutputClassifier : IClassifier
   {
      private readonly IClassificationTypeRegistryService m_registry;

      public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

      public OutputClassifier(IClassificationTypeRegistryService registry)
      {
         m_registry = registry;
      }

      /// <summary>
      /// Unanchored, so it can match mid-line. For example, "Building component Foo [Debug]"
      /// captures ComponentName "Foo" and TargetName "Debug". The greedy name group backs off so
      /// that the space before "[" stays outside it.
      /// </summary>
      static readonly System.Text.RegularExpressions.Regex s_buildingComponentRegex
         = new System.Text.RegularExpressions.Regex(@"[a-zA-Z,]+ component (?<ComponentName>[^\[]+) \[(?<TargetName>\w+)\]",
            System.Text.RegularExpressions.RegexOptions.Compiled);

      /// <summary>
      /// Anchored at the start and case-sensitive: only lines beginning "Generating Wix", "Linking
      /// Wix" or "Compiling Wix" match.
      /// </summary>
      static readonly System.Text.RegularExpressions.Regex s_buildingWixRegex
         = new System.Text.RegularExpressions.Regex(@"^(Generating|Linking|Compiling) Wix",
            System.Text.RegularExpressions.RegexOptions.Compiled);

      /// <summary>
      /// Tests the span's text in a fixed order, and the first test that matches decides the
      /// category. For example, "error in component X [Debug]" is classified as an error, not a
      /// build line, because IsError is checked before the component regex.
      /// </summary>
      public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan span)
      {
         var snapshot = span.Snapshot;
         var spans = new List<ClassificationSpan>();
         // do nothing for empty snapshots
         if (snapshot.Length == 0 || !IsAutobuildOutput(snapshot))
            return spans;

         string text = span.GetText();
         // Text starting with " *** " is a header over its whole length.
         if (text.StartsWith(" *** "))
         {
            var header = m_registry.GetClassificationType(OutputClassDefinitions.Header);
            spans.Add(new ClassificationSpan(span, header));
         }
         else if (text.Contains(" *** ")) // The status block
         {
            var timestamp = m_registry.GetClassificationType(OutputClassDefinitions.Timestamp);
            // A " *** " later in the text marks a status line. The first 8 characters are taken as
            // the timestamp and the rest, from offset 8, as the header. For example, "12:00:01 ***
            // Done" splits into "12:00:01" and " *** Done".
            spans.Add(new ClassificationSpan(new SnapshotSpan(span.Start, 8), timestamp));

            var header = m_registry.GetClassificationType(OutputClassDefinitions.Header);
            spans.Add(new ClassificationSpan(new SnapshotSpan(span.Start.Add(8), span.End), header));
         }
         else if (IsError(text))
         {
            var error = m_registry.GetClassificationType(OutputClassDefinitions.ErrorMessage);
            spans.Add(new ClassificationSpan(span, error));
         }
         else if (IsWarning(text))
         {
            var warning = m_registry.GetClassificationType(OutputClassDefinitions.WarningMessage);
            spans.Add(new ClassificationSpan(span, warning));
         }
         else if (s_buildingComponentRegex.Match(text) is System.Text.RegularExpressions.Match m && m.Success)
         {
            // Component lines get a whole-line BuildLine span, followed by narrower spans for the
            // captured name and target.
            FormatBuildLine(span, m, spans);
         }
         else if (s_buildingWixRegex.Match(text) is System.Text.RegularExpressions.Match mw && mw.Success)
         {
            var buildLine = m_registry.GetClassificationType(OutputClassDefinitions.BuildLine);
            spans.Add(new ClassificationSpan(span, buildLine));
         }
         else
         {
            // Anything that matched nothing above, including an empty span in a non-empty Output
            // snapshot, is classed as information.
            var info = m_registry.GetClassificationType(OutputClassDefinitions.InfoMessage);
            spans.Add(new ClassificationSpan(span, info));
         }

         return spans;
      }

      /// <summary>
      /// Decides by content type name alone. The == comparison is ordinal and case-sensitive, so it
      /// passes only when TypeName is exactly "Output", and a null ContentType gives false.
      /// </summary>
      private bool IsAutobuildOutput(ITextSnapshot snapshot)
      {
         // for some reason when this is used for 'Information'-level messages, snapshot.TextBuffer is null,
         // but relevant snapshot.ContentType.TypeName = "output"
         // for Error-level messages, these are both available
         if (snapshot.ContentType?.TypeName == "Output")
            return true;

         return false;
      }

      /// <summary>
      /// Group indexes are offsets into the span's text, so adding them to span.Start maps them
      /// into the snapshot. For example, in "Building component Foo [Debug]" the name starts at 19
      /// with length 3, and the target starts at 24 with length 5.
      /// </summary>
      void FormatBuildLine(SnapshotSpan span, System.Text.RegularExpressions.Match m, List<ClassificationSpan> spans)
      {
         var buildLine = m_registry.GetClassificationType(OutputClassDefinitions.BuildLine);
         spans.Add(new ClassificationSpan(span, buildLine));

         var componentNameGroup = m.Groups["ComponentName"];
         // Neither group is optional in the pattern, so after a successful match both report
         // Success. These checks only guard against that changing.
         if (componentNameGroup.Success)
         {
            AddClassificationToLine(componentNameGroup.Index, componentNameGroup.Length, OutputClassDefinitions.ComponentName);
         }

         var targetNameGroup = m.Groups["TargetName"];
         if (targetNameGroup.Success)
         {
            AddClassificationToLine(targetNameGroup.Index, targetNameGroup.Length, OutputClassDefinitions.TargetName);
         }

         // local func to avoid capturing
         void AddClassificationToLine(in int start, in int length, in string definition)
         {
            var classificationType = m_registry.GetClassificationType(definition);
            var classificationSpan = new ClassificationSpan(new SnapshotSpan(span.Start.Add(start), length), classificationType);
            spans.Add(classificationSpan);
         }
      }

      /// <summary>
      /// Case-insensitive prefix test, so text beginning "Error:" or "ERROR 12" counts as an error.
      /// </summary>
      static bool IsError(string text) => text.StartsWith("error", StringComparison.OrdinalIgnoreCase) ? true : false;
      /// <summary>
      /// Matches text that starts with "warning" in any case, or that contains the dependency
      /// phrase anywhere, matched case-sensitively. Because it runs after IsError, text starting
      /// with "error" that contains the phrase stays an error.
      /// </summary>
      static bool IsWarning(string text)
      {
         if (text.StartsWith("warning", StringComparison.OrdinalIgnoreCase))
            return true;

         // special case for the Output window in the build tool; this is AutoBuild's logic
         if (text.Contains("Unable to resolve dependency"))
            return true;
         return false;
      }

      /// <summary>
      /// Raises ClassificationChanged, which tells the editor that a range needs its spans
      /// requested again.
      /// </summary>
      protected virtual void OnClassificationChanged(ClassificationChangedEventArgs e)
      {
         ClassificationChanged?.Invoke(this, e);
      }
   }

   /// <summary>
   /// Registered for the "output" content type. Every call returns the same static
   /// OutputClassifier, created on the first call with this provider's registry. The textBuffer
   /// argument is not read, so all Output buffers share one classifier.
   /// </summary>
   [Export(typeof(IClassifierProvider))]
   [ContentType("output")]
   public class OutputClassifierProvider : IClassifierProvider
   {
      /// <summary>
      /// GetClassifier reads only ClassificationRegistry from these imported services.
      /// </summary>
      [Import]
      internal IClassificationTypeRegistryService ClassificationRegistry;

      [Import]
      internal SVsServiceProvider ServiceProvider;

      [Import]
      internal IClassificationFormatMapService ClassificationFormatMapService;

      /// <summary>
      /// Static, so a single classifier is shared across provider instances. It is assigned only
      /// inside GetClassifier.
      /// </summary>
      public static OutputClassifier OutputClassifier { get; private set; }

      // to supply our custom classifier rather than the default one
      public IClassifier GetClassifier(Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
      {
         if (OutputClassifier == null)
         {
            OutputClassifier = new OutputClassifier(ClassificationRegistry);
         }

         return OutputClassifier;
      }

      void ResetColors()
      {
         if (ClassificationFormatMapService is null)
            return;

         var formatMap = ClassificationFormatMapService.GetClassificationFormatMap("text");
      }

      void VSColorTheme_ThemeChanged(ThemeChangedEventArgs e)
      {

      }
   }
}
