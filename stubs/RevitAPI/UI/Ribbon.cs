// Stand-in for Revit's API (Autodesk.Revit.UI ribbon: UIControlledApplication, RibbonPanel, RibbonItem, RibbonItemData, ButtonData, PushButtonData, SplitButtonData, PushButton, SplitButton): records the tabs, panels and buttons an add-in makes.
namespace Autodesk.Revit.UI;

public class UIControlledApplication
{
    private readonly List<string> tabs = new();
    private readonly List<RibbonPanel> panels = new();

    public UIControlledApplication(Autodesk.Revit.ApplicationServices.Application application) { }

    public void CreateRibbonTab(string tabName)
    {
        if (tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with the name " + tabName + " already exists.");
        tabs.Add(tabName);
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!tabs.Contains(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab " + tabName + " does not exist.");
        var panel = new RibbonPanel(tabName, panelName);
        panels.Add(panel);
        return panel;
    }

    /// <summary>
    /// Throws unless an Add-Ins tab was created first, unlike Revit, which has that tab built in.
    /// </summary>
    public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);
}

public abstract class RibbonItemData
{
    protected RibbonItemData(string name) { Name = name; }

    public string Name { get; }
    public string ToolTip { get; set; } = string.Empty;
}

public abstract class ButtonData : RibbonItemData
{
    protected ButtonData(string name, string text) : base(name) { Text = text; }

    public string Text { get; set; }
    // Icons: WPF images in Revit; kept as given.
    public object? Image { get; set; }
    public object? LargeImage { get; set; }
}

public class PushButtonData : ButtonData
{
    /// <summary>
    /// The assembly and class names are dropped; Revit keeps them to run the command on a click.
    /// </summary>
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { }

    public string AvailabilityClassName { get; set; } = string.Empty;
}

public class SplitButtonData : ButtonData
{
    public SplitButtonData(string name, string text) : base(name, text) { }
}

public abstract class RibbonItem
{
    protected RibbonItem(string name, string text) { Name = name; }

    public string Name { get; }
    public string ToolTip { get; set; } = string.Empty;
}

public class PushButton : RibbonItem
{
    internal PushButton(PushButtonData data) : base(data.Name, data.Text)
    {
        ToolTip = data.ToolTip;
    }
}

public class RibbonSeparator : RibbonItem
{
    internal RibbonSeparator() : base(string.Empty, string.Empty) { }
}

public class SplitButton : RibbonItem
{
    private readonly List<RibbonItem> items = new();

    internal SplitButton(SplitButtonData data) : base(data.Name, data.Text) { }

    public bool IsSynchronizedWithCurrentItem { get; set; } = true;

    public PushButton AddPushButton(PushButtonData buttonData)
    {
        var button = new PushButton(buttonData);
        items.Add(button);
        return button;
    }

    public void AddSeparator() => items.Add(new RibbonSeparator());
}

public class RibbonPanel
{
    private readonly List<RibbonItem> items = new();

    internal RibbonPanel(string tabName, string name) { Name = name; }

    public string Name { get; }

    public RibbonItem AddItem(RibbonItemData itemData)
    {
        // Only push and split button data are taken; Revit also accepts other kinds, such as
        // pulldowns.
        RibbonItem item = itemData switch
        {
            PushButtonData push => new PushButton(push),
            SplitButtonData split => new SplitButton(split),
            _ => throw new Autodesk.Revit.Exceptions.ArgumentException("Unsupported ribbon item data."),
        };
        items.Add(item);
        return item;
    }
}
