/*
 * Tests the ZIP reader with archives it builds itself. Each test gets a fresh GUID-named temp
 * folder, which Dispose deletes with its contents, and Zip writes entries that share the same
 * 100000-byte content, stored or deflated. The tests check that a .msu entry placed after another
 * entry is extracted byte for byte, and that a .msu inside a folder, or no .msu at all, gives
 * null.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace CallaRo.ArrancadorInstalador.Testes
{
    // O leitor de ZIP de que depende a instalação do WMF 5.1.
    public class ZipTestes : IDisposable
    {
        static readonly byte[] Conteudo = new byte[100000];
        readonly string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        static ZipTestes()
        {
            // The values 0 to 250 repeat, so the content varies but still compresses; byte 251 is
            // 0 again.
            for (int i = 0; i < Conteudo.Length; i++) Conteudo[i] = (byte)(i % 251);
        }

        public ZipTestes()
        {
            Directory.CreateDirectory(pasta);
        }

        public void Dispose()
        {
            Directory.Delete(pasta, true);
        }

        [Fact]
        public void ExtraiOMsuGuardadoOuComprimido()
        {
            foreach (int metodo in new[] { 0, 8 })
            {
                string msu = JanelaDependencias.ExtrairMsu(Zip(metodo, "leia-me.txt", "Win7-KB3191566.msu"), pasta);
                Assert.Equal(Path.Combine(pasta, "Win7-KB3191566.msu"), msu);
                Assert.Equal(Conteudo, File.ReadAllBytes(msu));
                // Deleted so that the second method's extraction starts without an existing file
                // of that name.
                File.Delete(msu);
            }
        }

        [Fact]
        public void SemMsuForaDePastasDaNull()
        {
            Assert.Null(ZipSimples.ExtrairPrimeiro(Zip(8, "pasta/Win7-KB3191566.msu"), ".msu", pasta));
            Assert.Null(ZipSimples.ExtrairPrimeiro(Zip(8, "leia-me.txt"), ".msu", pasta));
        }

        // Escreve um ZIP com as entradas dadas, guardadas (método 0) ou comprimidas (método 8);
        // o CRC fica a zero, porque o leitor não o confere.
        string Zip(int metodo, params string[] nomes)
        {
            byte[] dados = Conteudo;
            if (metodo == 8)
            {
                var comprimido = new MemoryStream();
                using (var d = new DeflateStream(comprimido, CompressionMode.Compress))
                    d.Write(Conteudo, 0, Conteudo.Length);
                dados = comprimido.ToArray();
            }
            var arquivo = new MemoryStream();
            var catalogo = new MemoryStream();
            var a = new BinaryWriter(arquivo);
            var c = new BinaryWriter(catalogo);
            foreach (string nome in nomes)
            {
                byte[] n = Encoding.ASCII.GetBytes(nome);
                int posicao = (int)arquivo.Position;
                // Local header: signature, version 20, flags 0, method, time and date 0, CRC 0,
                // then the compressed and real sizes, the name length, no extra field, the name
                // and the data.
                a.Write(0x04034B50); a.Write((short)20); a.Write((short)0); a.Write((short)metodo); a.Write(0); a.Write(0);
                a.Write(dados.Length); a.Write(Conteudo.Length); a.Write((short)n.Length); a.Write((short)0); a.Write(n); a.Write(dados);
                c.Write(0x02014B50); c.Write((short)20); c.Write((short)20); c.Write((short)0); c.Write((short)metodo); c.Write(0); c.Write(0);
                // The central entry mirrors the local header, with zeroed extra, comment, disk and
                // attribute fields, and ends with posicao, the local header's offset, before the
                // name.
                c.Write(dados.Length); c.Write(Conteudo.Length); c.Write((short)n.Length); c.Write(0); c.Write(0); c.Write(0); c.Write(posicao); c.Write(n);
            }
            int inicio = (int)arquivo.Position;
            a.Write(catalogo.ToArray());
            // End record: signature, disk numbers 0, entry counts, the central directory's size
            // and its start offset inicio, and no comment.
            a.Write(0x06054B50); a.Write(0); a.Write((short)nomes.Length); a.Write((short)nomes.Length); a.Write((int)catalogo.Length); a.Write(inicio); a.Write((short)0);
            string zip = Path.Combine(pasta, Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(zip, arquivo.ToArray());
            return zip;
        }
    }
}
