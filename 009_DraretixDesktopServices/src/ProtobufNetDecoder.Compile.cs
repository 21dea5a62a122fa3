/*
 * Compiles .proto sources at run time. protobuf-net's parser reads the text into descriptor
 * messages, each message is serialized with protobuf-net, and the bytes are rebuilt as
 * Google.Protobuf FileDescriptors, so the two libraries meet only through the wire format. The
 * extern alias keeps protobuf-net's Google.Protobuf.Reflection types apart from the same-named
 * types of Google.Protobuf.
 */
extern alias ProtobufNet;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using ProtoFileDescriptorSet = ProtobufNet::Google.Protobuf.Reflection.FileDescriptorSet;
using ProtoFileDescriptorProto = ProtobufNet::Google.Protobuf.Reflection.FileDescriptorProto;

namespace Draretix.Desktop.Services;

public partial class ProtobufNetDecoder
{
    /// <summary>
    /// Parses every .proto file under the directories (each directory is also an import root) with
    /// protobuf-net's parser, then builds the Google.Protobuf descriptors, imports first. A file
    /// with parse errors throws.
    /// </summary>
    private static List<FileDescriptor> CompileDescriptors(string[] protoDirectories)
    {
        var set = new ProtoFileDescriptorSet();

        // Directories that don't exist are skipped without error.
        foreach (var directory in protoDirectories.Where(Directory.Exists))
        {
            set.AddImportPath(directory);

            // Names are relative to the import root and use forward slashes; for example,
            // dir/sub/a.proto under dir becomes sub/a.proto.
            foreach (var file in Directory.EnumerateFiles(directory, "*.proto", SearchOption.AllDirectories))
                set.Add(Path.GetRelativePath(directory, file).Replace('\\', '/'), includeInOutput: true);
        }

        // Errors from parsing and import resolution are read afterwards through GetErrors.
        set.Process();

        // Warnings are ignored; only errors stop the build.
        var errors = set.GetErrors().Where(e => e.IsError).ToList();

        if (errors.Count > 0)
            throw new InvalidDataException(string.Join(Environment.NewLine, errors.Select(e => e.ToString())));

        // BuildFromByteStrings needs each file after the files it imports.
        var byName = set.Files.ToDictionary(f => f.Name);
        var ordered = new List<ProtoFileDescriptorProto>();
        var visited = new HashSet<string>();

        void Visit(ProtoFileDescriptorProto file)
        {
            // The visited set stops repeat visits and keeps an import cycle from recursing
            // forever.
            if (!visited.Add(file.Name))
                return;

            // Imports missing from the set are passed over.
            foreach (var dependency in file.Dependencies)
                if (byName.TryGetValue(dependency, out var imported))
                    Visit(imported);

            ordered.Add(file);
        }

        foreach (var file in set.Files)
            Visit(file);

        // Each file is serialized separately, giving the bytes that Google.Protobuf parses as a
        // FileDescriptorProto.
        var bytes = ordered.Select(file =>
        {
            using var stream = new MemoryStream();
            ProtoBuf.Serializer.Serialize(stream, file);

            return ByteString.CopyFrom(stream.ToArray());
        });

        return FileDescriptor.BuildFromByteStrings(bytes).ToList();
    }
}
