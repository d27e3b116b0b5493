/*
 * Builds Revit ribbon tabs, panels and buttons from module definitions, and attaches icons and
 * tooltips taken from embedded resources of each command's assembly. Build walks modules, tabs and
 * panels in order: it creates each tab, reuses or creates each panel, registers the panel's items
 * with telemetry, then adds the items. Every push button, stacked or not, goes through
 * CreateButtonData, which checks the definition, resolves the command and availability class
 * names, and loads icons and a static tooltip image. Once Revit has created a button,
 * RichToolTipBridge may copy an embedded video into a local cache folder and swap in a rich
 * tooltip that plays it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.UI;
using EvleTra.Telemetry;
using EvleTra.UiUtils;
using PushButton = Autodesk.Revit.UI.PushButton;
using PushButtonData = Autodesk.Revit.UI.PushButtonData;
using RibbonItem = Autodesk.Revit.UI.RibbonItem;
using RibbonPanel = Autodesk.Revit.UI.RibbonPanel;

namespace EvleTra.Ribbon;

public sealed class RevitRibbonBuilder
{
    /// <summary>
    /// Resource folder segments, placed between the assembly's simple name and the file name to
    /// form manifest resource names.
    /// </summary>
    private const string IconsFolder = "Resources.Icons";
    private const string ToolTipsFolder = "Resources.ToolTips";
    private const string ToolTipVideosFolder = "Resources.ToolTips.Videos";
    private const string VideoCacheRootFolder = @"SYNONIX\RibbonVideoCache";

    /// <summary>
    /// Because EnsureTab tolerates an existing tab and GetOrCreatePanel reuses a panel with the
    /// same name, two modules that name the same tab and panel add their items to one panel.
    /// Telemetry registration happens before the items are added, so a panel's items are registered
    /// even if adding them later throws.
    /// </summary>
    public void Build(UIControlledApplication application, IEnumerable<RibbonModuleDefinition> modules)
    {
        foreach (var module in modules)
        {
            foreach (var tab in module.Tabs)
            {
                EnsureTab(application, tab.Title);

                foreach (var panel in tab.Panels)
                {
                    var ribbonPanel = GetOrCreatePanel(application, tab.Title, panel.Title);
                    RevitTelemetry.RegisterRibbonButtons(tab.Title, panel.Title, panel.Items);
                    AddItems(ribbonPanel, panel.Items);
                }
            }
        }
    }

    /// <summary>
    /// CreateRibbonTab is attempted every time, and any exception it throws is silenced here, not
    /// only the one for an already existing tab.
    /// </summary>
    private static void EnsureTab(UIControlledApplication application, string tabTitle)
    {
        if (string.IsNullOrWhiteSpace(tabTitle))
        {
            throw new ArgumentException("Ribbon tab title cannot be null or empty.", nameof(tabTitle));
        }

        try
        {
            application.CreateRibbonTab(tabTitle);
        }
        catch
        {
            // Tab already exists.
        }
    }

    /// <summary>
    /// The name match is exact and case-sensitive, so "Tools" and "tools" are treated as different
    /// panels. The tab title is not checked here; Build calls EnsureTab first.
    /// </summary>
    private static RibbonPanel GetOrCreatePanel(UIControlledApplication application, string tabTitle, string panelTitle)
    {
        if (string.IsNullOrWhiteSpace(panelTitle))
        {
            throw new ArgumentException("Ribbon panel title cannot be null or empty.", nameof(panelTitle));
        }

        return application.GetRibbonPanels(tabTitle)
                   .FirstOrDefault(existing => string.Equals(existing.Name, panelTitle, StringComparison.Ordinal))
               ?? application.CreateRibbonPanel(tabTitle, panelTitle);
    }

    /// <summary>
    /// hasItemInCurrentGroup records whether a button or stack has been added since the start of
    /// the panel or since the slide-out. For example, [Separator, A, SlideOut, Separator, B] adds
    /// A, the slide-out and B, and drops both separators. Consecutive separators after a button are
    /// all added, and so is a trailing separator.
    /// </summary>
    private static void AddItems(RibbonPanel panel, IEnumerable<RibbonItemDefinition> items)
    {
        var hasItemInCurrentGroup = false;
        var hasSlideOut = false;

        foreach (var item in items)
        {
            switch (item)
            {
                case RibbonSeparatorDefinition:
                    if (!hasItemInCurrentGroup)
                    {
                        break;
                    }

                    panel.AddSeparator();
                    break;

                // A slide-out needs at least one item before it, and a panel may have only one.
                // Resetting the flag makes a separator placed directly after the slide-out get
                // dropped.
                case RibbonSlideOutDefinition:
                    if (!hasItemInCurrentGroup)
                    {
                        throw new InvalidOperationException("Ribbon slide-out cannot be the first panel item.");
                    }

                    if (hasSlideOut)
                    {
                        throw new InvalidOperationException("Ribbon panel can contain only one slide-out.");
                    }

                    panel.AddSlideOut();
                    hasSlideOut = true;
                    hasItemInCurrentGroup = false;
                    break;

                case RibbonPushButtonDefinition pushButton:
                    AddPushButton(panel, pushButton);
                    hasItemInCurrentGroup = true;
                    break;

                case RibbonStackedItemsDefinition stackedItems:
                    AddStackedButtons(panel, stackedItems);
                    hasItemInCurrentGroup = true;
                    break;

                default:
                    throw new NotSupportedException($"Ribbon item type '{item.GetType().FullName}' is not supported.");
            }
        }
    }

    private static void AddPushButton(RibbonPanel panel, RibbonPushButtonDefinition definition)
    {
        var data = CreateButtonData(definition);

        // The rich tooltip is attached only when Revit returns the created item as a PushButton.
        if (panel.AddItem(data) is PushButton pushButton)
        {
            RichToolTipBridge.TryApply(pushButton, definition);
        }
    }

    /// <summary>
    /// All button data is built, and so checked, before AddStackedItems runs. A third button with
    /// an invalid definition therefore stops the whole stack from being added.
    /// </summary>
    private static void AddStackedButtons(RibbonPanel panel, RibbonStackedItemsDefinition definition)
    {
        if (definition.Items.Count is < 2 or > 3)
        {
            throw new InvalidOperationException("Ribbon stacked items must contain 2 or 3 buttons.");
        }

        var pushButtons = definition.Items.ToArray();
        var data = pushButtons.Select(CreateStackedButtonData).ToArray();

        IList<RibbonItem>? stackedItems = data.Length switch
        {
            2 => panel.AddStackedItems(data[0], data[1]),
            3 => panel.AddStackedItems(data[0], data[1], data[2]),
            _ => throw new InvalidOperationException("Ribbon stacked items must contain 2 or 3 buttons.")
        };

        // Created items are paired with their definitions by index, and the loop is bounded by
        // both counts.
        for (var i = 0; i < stackedItems.Count && i < pushButtons.Length; i++)
        {
            if (stackedItems[i] is PushButton pushButton)
            {
                RichToolTipBridge.TryApply(pushButton, pushButtons[i]);
            }
        }
    }

    /// <summary>
    /// Throws ArgumentException for a blank name or display text, for a command type that does not
    /// implement IExternalCommand, or for an availability type that does not implement
    /// IExternalCommandAvailability. Revit is given the assembly's file location and the command's
    /// full type name.
    /// </summary>
    private static PushButtonData CreateButtonData(RibbonPushButtonDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            throw new ArgumentException("Ribbon button name cannot be null or empty.", nameof(definition));
        }

        if (string.IsNullOrWhiteSpace(definition.DisplayText))
        {
            throw new ArgumentException("Ribbon button text cannot be null or empty.", nameof(definition));
        }

        if (!typeof(IExternalCommand).IsAssignableFrom(definition.CommandType))
        {
            throw new ArgumentException(
                $"Type '{definition.CommandType.FullName}' must implement {nameof(IExternalCommand)}.",
                nameof(definition));
        }

        // An explicit Assembly on the definition overrides the command type's assembly. It is used
        // both as the command path and as the source of icon and tooltip resources.
        var assembly = definition.Assembly ?? definition.CommandType.Assembly;
        var className = definition.CommandType.FullName
                        ?? throw new ArgumentException($"Type '{definition.CommandType}' must have a full name.", nameof(definition));

        var data = new PushButtonData(
            definition.Name,
            definition.DisplayText,
            assembly.Location,
            className)
        {
            // The rich ribbon tooltip, when a video is given, is applied after the button is created.
            ToolTip = definition.ToolTipText,
            LongDescription = definition.LongDescription
        };

        if (definition.AvailabilityType is not null)
        {
            if (!typeof(IExternalCommandAvailability).IsAssignableFrom(definition.AvailabilityType))
            {
                throw new ArgumentException(
                    $"Type '{definition.AvailabilityType.FullName}' must implement {nameof(IExternalCommandAvailability)}.",
                    nameof(definition));
            }

            data.AvailabilityClassName = definition.AvailabilityType.FullName
                                         ?? throw new ArgumentException($"Type '{definition.AvailabilityType}' must have a full name.", nameof(definition));
        }

        // Icons are applied first, then the static tooltip image; each is skipped when its name is
        // blank.
        ApplyIcons(data, assembly, definition);
        ApplyTooltipImage(data, assembly, definition);

        return data;
    }

    /// <summary>
    /// ApplyIcons leaves Image null when only a 32-pixel icon is named, so in that case the stacked
    /// button shows the 32-pixel icon as its small image.
    /// </summary>
    private static PushButtonData CreateStackedButtonData(RibbonPushButtonDefinition definition)
    {
        var data = CreateButtonData(definition);

        // A stacked button falls back to its large image when no small image is set.
        data.Image ??= data.LargeImage;

        return data;
    }

    /// <summary>
    /// Icon names are used exactly as given, with no stem search. For assembly "Foo" and Icon16Name
    /// "run16.png", the resource is "Foo.Resources.Icons.run16.png". With both icons named, Image
    /// gets the 16-pixel one and LargeImage the 32-pixel one. With only 16, both get the 16-pixel
    /// icon. With only 32, only LargeImage is set.
    /// </summary>
    private static void ApplyIcons(PushButtonData data, Assembly assembly, RibbonPushButtonDefinition definition)
    {
        ImageSource? icon16 = null;
        ImageSource? icon32 = null;

        if (!string.IsNullOrWhiteSpace(definition.Icon16Name))
        {
            icon16 = LoadEmbeddedImage(
                assembly,
                BuildResourceName(assembly, IconsFolder, definition.Icon16Name));
        }

        if (!string.IsNullOrWhiteSpace(definition.Icon32Name))
        {
            icon32 = LoadEmbeddedImage(
                assembly,
                BuildResourceName(assembly, IconsFolder, definition.Icon32Name));
        }

        if (icon16 is not null)
        {
            data.Image = icon16;
        }

        if (icon32 is not null)
        {
            data.LargeImage = icon32;
            return;
        }

        if (icon16 is not null)
        {
            data.LargeImage = icon16;
        }
    }

    private static void ApplyTooltipImage(
        PushButtonData data,
        Assembly assembly,
        RibbonPushButtonDefinition definition)
    {
        // If a tooltip video exists, do not attach ToolTipImage.
        if (!string.IsNullOrWhiteSpace(definition.ToolTipVideo))
        {
            return;
        }

        // If no tooltip resource matches the name or stem, the button simply gets no tooltip
        // image.
        if (!string.IsNullOrWhiteSpace(definition.ToolTipImage))
        {
            var resourceName = FindTooltipImageResource(assembly, definition.ToolTipImage);

            if (resourceName is not null)
            {
                data.ToolTipImage = LoadEmbeddedImage(assembly, resourceName);
            }
        }
    }

    private static string BuildResourceName(Assembly assembly, string folder, string fileName)
    {
        var assemblyName = assembly.GetName().Name;
        return $"{assemblyName}.{folder}.{fileName}";
    }

    private static ImageSource LoadEmbeddedImage(Assembly assembly, string resourceName)
    {
        return new ResourceBitmapImage(assembly, resourceName).Image;
    }

    private static string? FindTooltipImageResource(Assembly assembly, string nameOrStem)
    {
        return FindEmbeddedResource(assembly, ToolTipsFolder, nameOrStem);
    }

    /// <summary>
    /// A name with an extension must equal the full resource name, ignoring case. A stem is
    /// compared with each resource under the prefix after its last dot-suffix is removed, and the
    /// first match in manifest order wins, so "run" matches "Foo.Resources.ToolTips.run.png".
    /// Path.HasExtension treats "run.v2" as having an extension, so it is matched as a full name.
    /// Resources in subfolders keep the subfolder in their stem, e.g. "Videos.run".
    /// </summary>
    private static string? FindEmbeddedResource(Assembly assembly, string folder, string nameOrStem)
    {
        var prefix = assembly.GetName().Name + "." + folder + ".";
        var resourceNames = assembly.GetManifestResourceNames();

        if (Path.HasExtension(nameOrStem))
        {
            foreach (var resourceName in resourceNames)
            {
                if (!string.Equals(resourceName, prefix + nameOrStem, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return resourceName;
            }

            return null;
        }

        foreach (var resourceName in resourceNames)
        {
            if (!resourceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fileName = resourceName[prefix.Length..];
            var lastDot = fileName.LastIndexOf('.');
            var stem = lastDot >= 0 ? fileName[..lastDot] : fileName;

            if (!string.Equals(stem, nameOrStem, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return resourceName;
        }

        return null;
    }

    /// <summary>
    /// Reaches the underlying Autodesk.Windows ribbon button through the non-public getRibbonItem
    /// method. If that method is not found, the field is null and TryApply does nothing.
    /// </summary>
    private static class RichToolTipBridge
    {
        private static readonly MethodInfo? GetRibbonItemMethod =
            typeof(RibbonItem).GetMethod("getRibbonItem", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Runs only when a video is named. The video is extracted again on every call, and any
        /// failure, including a missing resource, leaves the tooltip set by PushButtonData in
        /// place.
        /// </summary>
        public static void TryApply(PushButton pushButton, RibbonPushButtonDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(definition.ToolTipVideo))
            {
                return;
            }

            try
            {
                var assembly = definition.Assembly ?? definition.CommandType.Assembly;
                var videoPath = ExtractEmbeddedVideoToCache(assembly, definition.ToolTipVideo);

                if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
                {
                    return;
                }

                if (GetRibbonItemMethod?.Invoke(pushButton, null) is not Autodesk.Windows.RibbonButton ribbonButton)
                {
                    return;
                }

                // Newlines in the display text are replaced with spaces so the title stays on one
                // line. The short content is ToolTipText, and the expanded text follows the
                // fallback in BuildExpandedContent.
                var tooltip = new Autodesk.Windows.RibbonToolTip
                {
                    Title = definition.DisplayText.Replace("\n", " "),
                    Content = definition.ToolTipText,
                    ExpandedContent = BuildExpandedContent(definition),
                    ExpandedVideo = new Uri(videoPath, UriKind.Absolute)
                };

                ribbonButton.ToolTip = tooltip;
            }
            catch (Exception)
            {
                // Do not break add-in loading because of tooltip extras.
            }
        }

        /// <summary>
        /// Builds the expanded rich tooltip text.
        /// LongDescription is preferred, then ToolTipText, then the display text.
        /// </summary>
        private static string? BuildExpandedContent(RibbonPushButtonDefinition definition)
        {
            if (!string.IsNullOrWhiteSpace(definition.LongDescription))
            {
                return definition.LongDescription;
            }

            if (!string.IsNullOrWhiteSpace(definition.ToolTipText))
            {
                return definition.ToolTipText;
            }

            return definition.DisplayText.Replace("\n", " ");
        }

        /// <summary>
        /// Throws when the resource is missing or cannot be opened; TryApply catches this.
        /// </summary>
        private static string ExtractEmbeddedVideoToCache(Assembly assembly, string videoFileName)
        {
            var resourceName = FindEmbeddedVideoResource(assembly, videoFileName);
            if (string.IsNullOrWhiteSpace(resourceName))
            {
                throw new InvalidOperationException(
                    $"Embedded video resource '{videoFileName}' was not found in assembly '{assembly.GetName().Name}'.");
            }

            // The cache path is LocalApplicationData\SYNONIX\RibbonVideoCache\<assembly
            // name>\<assembly version>, so each assembly version gets its own folder.
            var cacheDirectory = Path.Combine(
                [
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SYNONIX",
                    "RibbonVideoCache",
                    assembly.GetName().Name ?? "UnknownAssembly",
                    assembly.GetName().Version?.ToString() ?? "0.0.0.0"
                ]);

            // CreateDirectory does nothing if the folder already exists. For ToolTipVideo "intro"
            // matched to "Foo.Resources.ToolTips.Videos.intro.mp4", the target file below is named
            // intro.mp4.
            Directory.CreateDirectory(cacheDirectory);

            // Only the file name part is kept, so the path always stays inside the cache folder. A
            // stem gets the resource's extension, so the player recognises the file.
            var targetPath = Path.Combine(cacheDirectory, Path.ChangeExtension(Path.GetFileName(videoFileName), Path.GetExtension(resourceName)));

            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                throw new InvalidOperationException($"Unable to open embedded video resource '{resourceName}'.");
            }

            // File.Create overwrites any existing file, so each load rewrites the cached copy.
            using var fileStream = File.Create(targetPath);
            stream.CopyTo(fileStream);

            return targetPath;
        }

        private static string? FindEmbeddedVideoResource(Assembly assembly, string fileNameOrStem)
        {
            return FindEmbeddedResource(assembly, ToolTipVideosFolder, fileNameOrStem);
        }
    }
}
