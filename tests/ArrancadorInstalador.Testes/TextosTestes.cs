/*
 * Checks that Textos picks its table by the UI culture: pt-BR and pt-PT get distinct Portuguese
 * texts, fr-FR gets French, de-DE gets the English text, and an unknown key comes back as itself.
 */
using System.Globalization;
using System.Reflection;
using System.Threading;
using Xunit;

namespace CallaRo.ArrancadorInstalador.Testes
{
    public class TextosTestes
    {
        [Fact]
        public void EscolheATabelaPelaLinguaDoWindows()
        {
            Assert.Equal("Baixando {0}... {1}%", Texto("pt-BR", "a_descarregar"));
            Assert.Equal("A descarregar {0}... {1}%", Texto("pt-PT", "a_descarregar"));
            Assert.Equal("Annuler", Texto("fr-FR", "botao_cancelar"));
            Assert.Equal("Cancel", Texto("de-DE", "botao_cancelar"));
            Assert.Equal("chave_desconhecida", Texto("fr-FR", "chave_desconhecida"));
        }

        // A tabela é carregada uma vez: esquece-se antes e depois, para a língua do teste contar.
        static string Texto(string cultura, string chave)
        {
            FieldInfo tabela = typeof(Textos).GetField("tabela", BindingFlags.NonPublic | BindingFlags.Static);
            CultureInfo antes = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Clearing the static cache forces the next T call to load the table for the
                // culture set just after; clearing it again in finally keeps other tests from
                // seeing this culture's table.
                tabela.SetValue(null, null);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultura);
                return Textos.T(chave);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = antes;
                tabela.SetValue(null, null);
            }
        }
    }
}
