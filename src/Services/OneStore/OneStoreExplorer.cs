/*
 * Walks every file node list reachable from the root list for diagnostics, following base-type-2
 * references depth-first. Along the way it counts node IDs, records object space GUIDs, and notes
 * unknown nodes and unreadable lists. The _visited set is shared across the whole walk. Report
 * formats a text summary of the results, so Run must be called first or all counts stay at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Notizi.Services.OneStore;

/// <summary>
/// Durchläuft alle FileNode-Listen von der Wurzel aus, zählt die
/// Knotenarten und sammelt die Objektbereiche sowie Auffälligkeiten.
/// </summary>
public sealed class OneStoreExplorer
{
    private readonly OneStoreFile _file;
    private readonly HashSet<ulong> _visited = new();

    public Dictionary<int, int> NodeCounts { get; } = new();
    public List<Guid> ObjectSpaces { get; } = new();
    public List<string> Warnings { get; } = new();
    public int ListCount { get; private set; }

    public OneStoreExplorer(OneStoreFile file) { _file = file; }

    public void Run() => Walk(_file.RootList, 0);

    private void Walk(ChunkRef chunk, int depth)
    {
        // Nil references, depth beyond 24 and list offsets already visited end the recursion,
        // which stops cycles and runaway nesting.
        if (chunk.IsNil || depth > 24 || !_visited.Add(chunk.Offset)) return;

        List<FileNode> nodes;
        try
        {
            nodes = _file.ReadList(chunk);
        }
        catch (Exception ex)
        {
            // A list that fails to read is logged, is not counted, and its children are never
            // reached.
            Warnings.Add($"Liste bei {chunk}: {ex.Message}");
            return;
        }

        ListCount++;

        // Child references are collected first and walked only after the whole list is counted.
        var embedded = new List<ChunkRef>();
        foreach (var node in nodes)
        {
            NodeCounts[node.Id] = NodeCounts.GetValueOrDefault(node.Id) + 1;
            if (!FileNodeNames.IsKnown(node.Id))
                Warnings.Add($"Unbekannter Knoten 0x{node.Id:X3} bei 0x{node.DataOffset:X}");

            // For node 0x008, the first 16 payload bytes are the object space GUID. The bounds
            // check avoids reading past the file.
            if (node.Id == 0x008 && node.PayloadOffset + 16 <= _file.Length)
                ObjectSpaces.Add(_file.Guid(node.PayloadOffset));

            // BaseType 2 verweist auf eine eingebettete Liste
            if (node.BaseType == 2 && !node.Reference.IsNil)
                embedded.Add(node.Reference);
        }

        foreach (var child in embedded)
            Walk(child, depth + 1);
    }

    public string Report()
    {
        var builder = new StringBuilder();
        builder.AppendLine($"Dateityp:       {(_file.IsSection ? "Abschnitt (.one)" : "Inhaltsverzeichnis")}");
        builder.AppendLine($"Formatversion:  {_file.LastWriterVersion}");
        builder.AppendLine($"Datei-Kennung:  {_file.FileId}");
        builder.AppendLine($"Stand:          {_file.FileVersion}");
        builder.AppendLine();
        builder.AppendLine($"Fragmente:      {ListCount}");
        builder.AppendLine($"FileNodes:      {NodeCounts.Values.Sum()}");
        builder.AppendLine($"Objektbereiche: {ObjectSpaces.Count}");
        builder.AppendLine();
        // Node kinds are sorted by count in descending order. Unknown IDs appear under the name
        // Unbekannt.
        foreach (var (id, count) in NodeCounts.OrderByDescending(p => p.Value))
            builder.AppendLine($"  0x{id:X3}  {FileNodeNames.Of(id),-40} {count}");

        if (Warnings.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine($"Auffälligkeiten ({Warnings.Count}):");
            // Only the first 15 warnings are printed, while the heading shows the full count.
            foreach (var warning in Warnings.Take(15)) builder.AppendLine("  " + warning);
        }
        return builder.ToString();
    }
}
