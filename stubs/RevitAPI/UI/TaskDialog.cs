// Stand-in for Revit's API (Autodesk.Revit.UI.TaskDialog, TaskDialogResult, TaskDialogCommonButtons): writes the dialog's text to standard output and answers with its default.
namespace Autodesk.Revit.UI;

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
    Ok = 1,
    Yes = 2,
    No = 4,
    Cancel = 8,
    Retry = 16,
    Close = 32,
}

public enum TaskDialogResult
{
    None = 0,
    Ok = 1,
    Cancel = 2,
    Retry = 4,
    Yes = 6,
    No = 7,
    Close = 8,
    CommandLink1 = 1001,
    CommandLink2 = 1002,
    CommandLink3 = 1003,
    CommandLink4 = 1004,
}

public enum TaskDialogCommandLinkId
{
    CommandLink1 = 1001,
    CommandLink2 = 1002,
    CommandLink3 = 1003,
    CommandLink4 = 1004,
}

public class TaskDialog
{
    public TaskDialog(string title) { Title = title; }

    public string Title { get; set; }
    public string MainInstruction { get; set; } = string.Empty;
    public string MainContent { get; set; } = string.Empty;
    public string ExpandedContent { get; set; } = string.Empty;
    public string FooterText { get; set; } = string.Empty;
    public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
    public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;
    public bool AllowCancellation { get; set; } = true;

    public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { }

    public TaskDialogResult Show()
    {
        Console.WriteLine("[TaskDialog] " + Title + ": " + string.Join(" | ", new[] { MainInstruction, MainContent, ExpandedContent }.Where(s => !string.IsNullOrEmpty(s))));
        if (DefaultButton != TaskDialogResult.None) return DefaultButton;
        return CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok
            : CommonButtons.HasFlag(TaskDialogCommonButtons.Yes) ? TaskDialogResult.Yes
            : CommonButtons.HasFlag(TaskDialogCommonButtons.Close) ? TaskDialogResult.Close : TaskDialogResult.Cancel;
    }

    public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
        new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
        new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
}
