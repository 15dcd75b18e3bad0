/*
 * Replaces the names in an array of box definitions with names read from the client's binary text
 * file, matching records to definitions by id. Item is a plain pair of a name and a flag.
 * BoxDialog pairs a box with a button rectangle and never changes: WithButton returns a new dialog
 * for the same box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace BraroRo
{
    internal sealed class BoxDefinition
    {
        public int id { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Each record is a 16-bit id, a 16-bit length, the name bytes, then two more
        /// length-prefixed fields that are skipped. A truncated record, or an IO or access error,
        /// returns the input array unchanged.
        /// </summary>
        public static BoxDefinition[] WithClientNames(BoxDefinition[] definitions, string root)
        {
            var names = Path.Combine(root, "Img", "servernotice", "exitemtext.dat");
            var wanted = new HashSet<int>(definitions.Select(box => box.id));
            var loaded = new Dictionary<int, string>();
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(names)))
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        // Reading past the end throws EndOfStreamException, which is an
                        // IOException, so the catch below also covers it.
                        var id = reader.ReadUInt16();
                        // The length counts two-byte UTF-16 characters, so a stored 5 means 10
                        // bytes.
                        var nameLength = reader.ReadUInt16() * 2;
                        var nameBytes = reader.ReadBytes(nameLength);
                        if (nameBytes.Length != nameLength) return definitions;
                        if (wanted.Contains(id)) loaded[id] = System.Text.Encoding.Unicode.GetString(nameBytes).Trim('\0').Trim();
                        for (var skip = 0; skip < 2; skip++)
                        {
                            var skipLength = reader.ReadUInt16() * 2;
                            if (reader.BaseStream.Length - reader.BaseStream.Position < skipLength) return definitions;
                            reader.BaseStream.Seek(skipLength, SeekOrigin.Current);
                        }
                    }
            }
            catch (IOException) { return definitions; }
            catch (UnauthorizedAccessException) { return definitions; }
            // A definition with no loaded name is kept as the same object; a matched one is
            // replaced by a new instance.
            return definitions.Select(box => loaded.ContainsKey(box.id) ? new BoxDefinition
            {
                id = box.id,
                name = loaded[box.id]
            } : box).ToArray();
        }
    }

    internal sealed class Item
    {
        public string name { get; set; }

        public bool counted { get; set; }
    }

    internal sealed class BoxDialog
    {
        public readonly BoxDefinition Box;
        public readonly Rect Button;

        public BoxDialog(BoxDefinition box, Rect button)
        {
            Box = box;
            Button = button;
        }

        public BoxDialog WithButton(Rect button)
        {
            return new BoxDialog(Box, button);
        }
    }
}
