using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BraroRo.Tests
{
    public class CatalogueTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly BoxDefinition[] definitions = new JavaScriptSerializer().Deserialize<BoxDefinition[]>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "demoveri", "boxes.json")));

        public void Dispose()
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        void WriteNames(int cut, params object[] records)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            for (var i = 0; i < records.Length; i += 2)
            {
                writer.Write(Convert.ToUInt16(records[i]));
                foreach (var text in new[] { (string)records[i + 1], "açıklama", "" })
                {
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }
            }
            var directory = Path.Combine(root, "Img", "servernotice");
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "exitemtext.dat"), stream.ToArray().Take((int)stream.Length - cut).ToArray());
        }

        [Fact]
        public void ClientNamesRenameTheShippedBoxesForWantedIdsOnly()
        {
            WriteNames(0, 501, "Kırmızı İksir", 17012, "Dolunay Kutusu (İstemci)", 17013, "Şans Kutusu (İstemci)");

            var loaded = BoxDefinition.WithClientNames(definitions, root);

            Assert.Equal(definitions.Select(box => box.id), loaded.Select(box => box.id));
            Assert.Single(loaded, box => box.id == 17012 && box.name == "Dolunay Kutusu (İstemci)");
            Assert.DoesNotContain(loaded, box => box.id == 501);
        }

        [Fact]
        public void CutOrMissingNamesLeaveTheDefinitions()
        {
            Assert.Same(definitions, BoxDefinition.WithClientNames(definitions, root));
            WriteNames(3, 17012, "Dolunay Kutusu (İstemci)");
            Assert.Same(definitions, BoxDefinition.WithClientNames(definitions, root));
        }
    }
}
