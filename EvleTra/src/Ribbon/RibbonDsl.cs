using System;
using System.Linq;
using System.Reflection;

namespace EvleTra.Ribbon;

/// 
/// A helper class for defining custom Revit ribbon UI components, including tabs, panels, buttons, and more.
/// 
/// RibbonDsl provides a set of static methods that facilitate the creation of structured ribbon interfaces
/// for Revit add-ins. These methods enable developers to define ribbon modules, tabs, panels, and individual items
/// in a concise and organized manner. It also includes support for separators, slide-out panels, and stacked item
/// groupings, ensuring flexibility in ribbon customization. 
/// The methods in this class are typically used to populate the Revit ribbon interface with custom commands 
/// and controls, tailored to the specific needs of the add-in. Each method returns a structured definition, 
/// which can then be applied to the Revit environment during add-in initialization.
/// 
public static class RibbonDsl
{
    /// 
    /// Creates a ribbon module definition containing the specified tabs.
    /// 
    /// The tabs to include in the ribbon module. Cannot be null.
    /// A RibbonModuleDefinition containing the specified tabs.
    public static RibbonModuleDefinition Module(params RibbonTabDefinition[] tabs) 
        => new(tabs);

    /// 
    /// Creates a new ribbon tab with the specified title and panels.
    /// 
    /// The text to display on the ribbon tab. Cannot be null or empty.
    /// The panels to include within the ribbon tab. May be empty to create a tab with no panels.
    /// A new instance of RibbonTabDefinition configured with the specified title and panels.
    public static RibbonTabDefinition Tab(string Title, params RibbonPanelDefinition[] panels)
        => new(Title, panels);

    /// 
    /// Creates a new ribbon panel with the specified title and associated ribbon items.
    /// 
    /// The text displayed as the panel's title in the ribbon interface. Cannot be null or empty.
    /// One or more ribbon item definitions to include in the panel.
    /// A RibbonPanelDefinition instance for the specified title and items.
    public static RibbonPanelDefinition Panel(string Title, params RibbonItemDefinition[] items)
        => new(Title, items);

    /// 
    /// Creates a new separator definition for use as a visual divider item in a ribbon or toolbar interface.
    /// 
    /// A RibbonSeparatorDefinition instance representing a separator element.
    public static RibbonSeparatorDefinition Separator()
        => new();

    /// 
    /// Creates a new instance of a slide-out ribbon definition.
    /// 
    /// A RibbonSlideOutDefinition object representing a slide-out control.
    public static RibbonSlideOutDefinition SlideOut()
        => new();

    /// 
    /// Creates a stacked items ribbon definition from the specified push button items.
    /// 
    /// One or more push button definitions to include in the stacked items. Must contain between 2 and 3 items,
    /// inclusive.
    /// A RibbonStackedItemsDefinition containing the specified push button items arranged in a stack.
    /// Thrown if the number of items is less than 2 or greater than 3.
    public static RibbonStackedItemsDefinition StackedItems(params RibbonPushButtonDefinition[] items)
    {
        // Only two or three buttons are accepted. A stack of one or four buttons fails here, while
        // the module is still being defined, and the exception names the items argument.
        if (items.Length < 2 || items.Length > 3)
        {
            throw new ArgumentException("Stacked items must contain 2 or 3 buttons.", nameof(items));
        }

        return new RibbonStackedItemsDefinition(items);
    }

    /// 
    /// Creates a new push button definition for use in a ribbon command UI configuration.
    /// 
    /// This factory method simplifies the creation of RibbonPushButtonDefinition instances by providing
    /// sensible defaults and common overloads. The method uses reflection-based command discovery via the
    /// CommandType.Assembly parameter, which locates the external command by matching its CommandClassName. 
    /// The command discovery requires both the Assembly and CommandType parameters to be correctly configured, as the
    /// string-based command name matching alone cannot reliably locate commands outside the calling assembly. This
    /// ensures that the correct IExternalCommand type is resolved when the button is activated.
    /// 
    /// The unique identifier for the button. Used to register and reference the button in the ribbon.
    /// The text displayed on the button in the ribbon UI.
    /// The type of the IExternalCommand implementation to execute when the button is clicked. IMPORTANT: Revit will
    /// use the CommandType to locate the command via reflection.
    /// An optional tooltip shown when hovering over the button. If null, no tooltip is displayed.
    /// An optional detailed description of the button's functionality. Used in contextual help and documentation.
    /// Optional path or URI to an image shown in the tooltip on hover. Defaults to null (no tooltip image).
    /// Optional path or URI to a video shown in the tooltip on hover. Defaults to null (no tooltip video).
    /// Optional resource key or name for the 16x16 pixel icon displayed on the button. If null, the button will display
    /// without an icon in the small size.
    /// Optional resource key or name for the 32x32 pixel icon displayed on the button. If null, the button will display
    /// without an icon in the large size.
    /// Optional assembly containing the command type. If null, uses the assembly of CommandType.
    /// Optional type implementing IExternalCommandAvailability to control when the button is enabled in the ribbon.
    /// If null, the button is always available.
    /// A RibbonPushButtonDefinition instance configured with the specified name, display text, command type, and
    /// behavior options.
    public static RibbonPushButtonDefinition Button(
        string Name,
        string DisplayText,
        Type CommandType,
        string? ToolTipText = null,
        string? LongDescription = null,
        string? ToolTipImage = null,
        string? ToolTipVideo = null,
        string? Icon16Name = null,
        string? Icon32Name = null,
        Assembly? Assembly = null,
        Type? AvailabilityType = null)
            => new(
                Name,
                DisplayText,
                CommandType,
                ToolTipText,
                LongDescription,
                ToolTipImage,
                ToolTipVideo,
                Icon16Name,
                Icon32Name,
                Assembly ?? CommandType.Assembly, // Command discovery via reflection requires Assembly and CommandType to be set properly, as it uses the assembly to locate the external command by matching the CommandClassName. Without the correct assembly, it won't be able to find the command type by name. Therefore, if the Assembly is not explicitly provided, we default it to the assembly of the CommandType to ensure proper command resolution.
                AvailabilityType
                );
}
