// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices.Application): the session; opens JSON model files (see ModelFile) and keeps the open documents.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public class Application
{
    private readonly List<Document> documents = new();

    public string VersionNumber { get; set; } = "2025";
    public string FamilyTemplatePath { get; set; } = string.Empty;
    public double ShortCurveTolerance => 1.0 / 256.0;

    public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;

    // A family document from a template file: a reference level and plan, the solid fill, a filled region type and an invisible line style.
    public Document NewFamilyDocument(string templateFileName)
    {
        if (!System.IO.File.Exists(templateFileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The family template does not exist.");
        var document = new Document(this, "Family1") { IsFamilyDocument = true };
        using (var t = new Transaction(document, "Family Template"))
        {
            t.Start();
            var level = Level.Create(document, 0.0);
            level.Name = "Ref. Level";
            document.ActiveView = new ViewPlan(document, ViewType.FloorPlan, "Ref. Level", level.Id);
            new FillPatternElement(document, "<Solid fill>", FillPatternTarget.Drafting);
            new FilledRegionType(document, "Solid Black");
            new GraphicsStyle(document, "<Invisible lines>");
            // The family's category follows the template's name (mass, annotation, else generic model).
            string template = System.IO.Path.GetFileName(templateFileName);
            document.OwnerFamily = new Family(document, template.Contains("Mass", StringComparison.OrdinalIgnoreCase) ? BuiltInCategory.OST_Mass
                : template.Contains("Annotation", StringComparison.OrdinalIgnoreCase) ? BuiltInCategory.OST_GenericAnnotation : BuiltInCategory.OST_GenericModel, "Family1");
            t.Commit();
        }
        documents.Add(document);
        return document;
    }

    public Document NewProjectDocument(string title)
    {
        var document = new Document(this, title);
        documents.Add(document);
        return document;
    }

    // Reads a model written as JSON (the format is described in ModelFile.cs).
    public Document OpenDocumentFile(string fileName)
    {
        Document document = ModelFile.Load(this, fileName);
        documents.Add(document);
        return document;
    }

    internal void Forget(Document document) => documents.Remove(document);

    internal void RaiseDocumentChanged(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted) =>
        DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document, added, modified, deleted));
}
