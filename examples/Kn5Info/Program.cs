// Prints a model file: header, textures, materials and node tree; with a second path, saves it there.
using System;
using System.Linq;
using System.Threading;
using AcTools.Kn5File;
using Kn5Info;

if (args.Length == 0) {
    Console.Error.WriteLine("Usage: Kn5Info <model file> [<output file>]");
    return 1;
}

var kn5 = Kn5.FromFile(args[0]);
Console.WriteLine($"Version: {kn5.Header.Version}");
foreach (var texture in kn5.Textures.Values) {
    Console.WriteLine($"Texture {texture.Name}: active {texture.Active}, {kn5.TexturesData[texture.Name].Length} bytes");
}

foreach (var material in kn5.Materials.Values) {
    var mappings = string.Join(", ", material.TextureMappings.Select(x => $"{x.Name} = {x.Texture}"));
    Console.WriteLine($"Material {material.Name}: shader {material.ShaderName}; {mappings}");
}

PrintNode(kn5.RootNode, "");

if (args.Length > 1) {
    await kn5.SaveAsync(args[1], new ConsoleProgress(), CancellationToken.None);
    Console.WriteLine($"Saved to {args[1]}");
}

return 0;

static void PrintNode(Kn5Node node, string indent) {
    Console.WriteLine($"{indent}{node.NodeClass} {node.Name}: {node.Vertices?.Length ?? 0} vertices, {node.Indices?.Length ?? 0} indices");
    foreach (var child in node.Children) {
        PrintNode(child, indent + "  ");
    }
}
