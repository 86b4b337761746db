// The namespace that FilePane.Editing.cs imports. That file calls nothing from it; it is declared
// so the import resolves.
namespace PdfTextEditor
{
}
