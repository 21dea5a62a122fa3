/*
 * Reads and writes the archive's MessagePack entries with one shared option set. Deserialize
 * treats a missing file or folder as an absent entry. Serialize goes through WriteAtomically,
 * which can also be called directly with raw bytes. The nested formatter lets ReadOnlyMemory<char>
 * members, as in HeaderFieldInfo, round-trip as MessagePack strings.
 */
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;

namespace Draretix.Readers
{
    /// <summary>
    /// MessagePack settings of the archive's .mpack entries: members keyed by name, char memory
    /// stored as strings, DateTime kept with its kind.
    /// </summary>
    internal static class ArchiveSerializer
    {
        /// <summary>
        /// The char-memory formatter is listed before the resolvers, so it handles
        /// ReadOnlyMemory&lt;char&gt;. The contractless resolver then serializes types that have no
        /// attributes, private members included.
        /// </summary>
        public static readonly MessagePackSerializerOptions Options = MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(
                new IMessagePackFormatter[] { CharMemoryFormatter.Instance },
                new IFormatterResolver[]
                {
                    NativeDateTimeResolver.Instance,
                    ContractlessStandardResolverAllowPrivate.Instance,
                }));

        public static T? Deserialize<T>(string path) where T : class
        {
            byte[] bytes;

            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (FileNotFoundException)
            {
                // No file or folder means the entry does not exist yet. Other read errors and
                // invalid MessagePack still throw.
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }

            return MessagePackSerializer.Deserialize<T>(bytes, Options);
        }

        /// <summary>Writes to a temporary file then moves it in place, so readers never see a partial entry.</summary>
        public static void Serialize<T>(string path, T value)
        {
            var bytes = MessagePackSerializer.Serialize(value, Options);
            WriteAtomically(path, bytes);
        }

        public static void WriteAtomically(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // A fresh GUID for each write keeps concurrent writers of the same path from sharing
            // one temporary file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

            File.WriteAllBytes(temporary, bytes);
            // Overwrite is true, so an existing entry is replaced by a single move.
            File.Move(temporary, path, true);
        }

        internal sealed class CharMemoryFormatter : IMessagePackFormatter<ReadOnlyMemory<char>>
        {
            public static readonly CharMemoryFormatter Instance = new();

            public void Serialize(ref MessagePackWriter writer, ReadOnlyMemory<char> value, MessagePackSerializerOptions options)
            {
                writer.Write(value.Span);
            }

            public ReadOnlyMemory<char> Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                // A MessagePack nil reads back as empty memory, so a null string cannot be told
                // apart from an empty one.
                return (reader.ReadString() ?? string.Empty).AsMemory();
            }
        }
    }
}
