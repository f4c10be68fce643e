using System.Windows.Documents;

namespace Notizi.Services;

/// <summary>Ein Abschnitt einer importierten .docx: Titel plus WPF-Dokument.</summary>
public sealed class DocxSection
{
    /// <summary>
    /// Default title for a section that is given no other.
    /// </summary>
    public string Title { get; set; } = "Import";
    public FlowDocument Document { get; set; } = new();
}
