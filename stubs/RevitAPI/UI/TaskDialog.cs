// Stand-in for Revit's API (Autodesk.Revit.UI.TaskDialog, TaskDialogResult): writes the dialog's text to standard output and answers Ok.
namespace Autodesk.Revit.UI;

public enum TaskDialogResult
{
    Ok = 1,
}

public class TaskDialog
{
    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
        return TaskDialogResult.Ok;
    }
}
