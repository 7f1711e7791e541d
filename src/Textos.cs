/*
 * Picks the installer's interface strings by the Windows display language and serves them by key.
 * T loads one table on its first call, chosen by Carregar, and keeps it for the rest of the
 * process. The Brazilian table starts as a copy of the European Portuguese one and overrides only
 * some entries. English, French and European Portuguese each define the same 26 keys in full, so
 * the Brazilian table inherits every key it does not override. Strings with {0} or {1}
 * placeholders are returned unformatted, so callers fill them in.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CallaRo.ArrancadorInstalador
{
    // Textos do assistente consoante a língua do Windows (PT-PT, PT-BR, EN, FR).
    // O PT-BR parte do PT-PT e substitui apenas o que muda; chaves desconhecidas devolvem a própria chave.
    internal static class Textos
    {
        /// <summary>
        /// Stays null until the first call to T, then holds the chosen table for the rest of the
        /// process; a later change of UI culture is not picked up.
        /// </summary>
        static Dictionary<string, string> tabela;

        /// <summary>
        /// Looks up a key in the active table and returns the key itself when it is missing, so a
        /// forgotten translation shows up on screen as its raw key rather than throwing. A null key
        /// throws from TryGetValue.
        /// </summary>
        public static string T(string chave)
        {
            // The table is built lazily here, so the culture is read when the first text is
            // requested, not when the class is loaded.
            if (tabela == null) tabela = Carregar();
            string texto;
            // Example: T("botao_cancelar") under French gives "Annuler", while T("inexistente")
            // gives back "inexistente".
            return tabela.TryGetValue(chave, out texto) ? texto : chave;
        }

        /// <summary>
        /// Chooses a table from CurrentUICulture. The full culture name is tested before the
        /// two-letter language, and English is the default for any culture not matched.
        /// </summary>
        static Dictionary<string, string> Carregar()
        {
            // Lowercasing both values makes the comparisons below independent of how the culture
            // name is capitalised, so "pt-BR" becomes "pt-br".
            string cultura = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
            string lingua = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();

            // This must come before the "pt" test, because pt-BR also has the language "pt" and
            // would otherwise get the European Portuguese texts.
            if (cultura == "pt-br") return PtBr();
            // Any other Portuguese culture, such as pt-PT or pt-AO, lands here.
            if (lingua == "pt") return PtPt();
            if (lingua == "fr") return Fr();
            // Example: de-DE has the language "de", which matches none of the tests above, so it
            // gets English.
            return En();
        }

        /// <summary>
        /// Returns a new dictionary on every call, which lets PtBr change its copy without touching
        /// any other table.
        /// </summary>
        static Dictionary<string, string> PtPt()
        {
            // The keys listed here are the full set that the other tables mirror. A new key has to
            // be added here, in En and in Fr, or T shows the key itself in that language.
            return new Dictionary<string, string>
            {
                { "titulo", "CallaRo - Instalador Eyes on the Bytes" },
                { "cabecalho", "Antes de instalar o Eyes on the Bytes" },
                { "intro", "Este Windows precisa primeiro destes componentes gratuitos da Microsoft:" },
                { "em_falta", "em falta" },
                { "link_manual", "descarregar manualmente (site da Microsoft)" },
                { "nota", "Ao carregar em \"Instalar automaticamente\", os ficheiros são descarregados do site oficial da Microsoft e instalados. No fim, o Windows tem de reiniciar e a instalação do Eyes on the Bytes continua sozinha." },
                { "botao_instalar", "Instalar automaticamente" },
                { "botao_cancelar", "Cancelar" },
                { "a_descarregar_curto", "a descarregar..." },
                { "a_descarregar", "A descarregar {0}... {1}%" },
                { "a_extrair", "A preparar o Windows Management Framework..." },
                { "a_instalar_curto", "a instalar..." },
                { "a_instalar", "A instalar {0}... (pode demorar vários minutos, não desligues o computador)" },
                { "instalado", "instalado" },
                { "falhou", "falhou" },
                { "depois_reiniciar", "depois de reiniciar" },
                { "concluido", "Concluído." },
                { "erro_download", "Não foi possível descarregar {0}: {1}" },
                { "erro_assinatura", "O ficheiro descarregado de {0} não tem uma assinatura digital válida da Microsoft. Por segurança, não foi aberto." },
                { "erro_instalar", "A instalação de {0} terminou com o código {1}." },
                { "usa_manual", "Podes usar a ligação \"descarregar manualmente\", instalar o ficheiro e voltar a abrir este instalador." },
                { "reiniciar_texto", "Os componentes da Microsoft ficaram instalados. O Windows tem de reiniciar.\n\nDepois de reiniciar e entrares no Windows, a instalação do Eyes on the Bytes continua sozinha.\n\nReiniciar agora?" },
                { "reiniciar_depois", "Quando reiniciares o Windows, a instalação do Eyes on the Bytes continua sozinha." },
                { "sem_sp1", "Este Windows 7 não tem o Service Pack 1.\n\nInstala-o pelo Windows Update (ou pelo site da Microsoft, KB976932) e volta a abrir este instalador." },
                { "nao_suportado", "Esta versão do Windows não é suportada. O Eyes on the Bytes precisa do Windows 7 SP1 ou posterior." },
                { "erro_geral", "Erro no instalador: {0}" }
            };
        }

        /// <summary>
        /// Builds on a fresh PT-PT table and replaces wording with Brazilian terms. Keys not
        /// reassigned below, such as titulo, botao_cancelar or erro_instalar, keep their PT-PT
        /// text.
        /// </summary>
        static Dictionary<string, string> PtBr()
        {
            // Segue o PT-PT e ajusta o essencial para português do Brasil.
            Dictionary<string, string> t = PtPt();
            // Assigning through the indexer replaces the existing value. A misspelled key would
            // add a new unused entry instead, and the PT-PT text would stay in place.
            t["intro"] = "Este Windows precisa primeiro destes componentes gratuitos da Microsoft:";
            t["link_manual"] = "baixar manualmente (site da Microsoft)";
            t["nota"] = "Ao clicar em \"Instalar automaticamente\", os arquivos são baixados do site oficial da Microsoft e instalados. No final, o Windows precisa reiniciar e a instalação do Eyes on the Bytes continua sozinha.";
            t["a_descarregar_curto"] = "baixando...";
            // Keeps the same placeholders as PT-PT ({0} is the component, {1} the percentage), so
            // one Format call works in every language.
            t["a_descarregar"] = "Baixando {0}... {1}%";
            t["a_extrair"] = "Preparando o Windows Management Framework...";
            t["a_instalar_curto"] = "instalando...";
            t["a_instalar"] = "Instalando {0}... (pode demorar vários minutos, não desligue o computador)";
            t["erro_download"] = "Não foi possível baixar {0}: {1}";
            // Overrides only the wording. The {0} slot stays, so the same argument is used as with
            // the other tables.
            t["erro_assinatura"] = "O arquivo baixado de {0} não tem uma assinatura digital válida da Microsoft. Por segurança, ele não foi aberto.";
            t["usa_manual"] = "Você pode usar o link \"baixar manualmente\", instalar o arquivo e abrir este instalador novamente.";
            t["reiniciar_texto"] = "Os componentes da Microsoft foram instalados. O Windows precisa reiniciar.\n\nDepois de reiniciar e entrar no Windows, a instalação do Eyes on the Bytes continua sozinha.\n\nReiniciar agora?";
            t["reiniciar_depois"] = "Quando você reiniciar o Windows, a instalação do Eyes on the Bytes continua sozinha.";
            // The embedded \n pairs split the message into paragraphs when it is shown.
            t["sem_sp1"] = "Este Windows 7 não tem o Service Pack 1.\n\nInstale-o pelo Windows Update (ou pelo site da Microsoft, KB976932) e abra este instalador novamente.";
            return t;
        }

        /// <summary>
        /// The default table, used for every culture that is not Portuguese or French. Its keys
        /// match PtPt one for one.
        /// </summary>
        static Dictionary<string, string> En()
        {
            // Placeholder positions follow the PT-PT strings, for example "Downloading {0}...
            // {1}%", so the arguments from the caller line up in any language.
            return new Dictionary<string, string>
            {
                { "titulo", "CallaRo - Eyes on the Bytes Setup" },
                { "cabecalho", "Before installing Eyes on the Bytes" },
                { "intro", "This Windows first needs these free Microsoft components:" },
                { "em_falta", "missing" },
                { "link_manual", "download manually (Microsoft website)" },
                { "nota", "When you click \"Install automatically\", the files are downloaded from the official Microsoft website and installed. At the end, Windows must restart and the Eyes on the Bytes setup continues by itself." },
                { "botao_instalar", "Install automatically" },
                { "botao_cancelar", "Cancel" },
                { "a_descarregar_curto", "downloading..." },
                { "a_descarregar", "Downloading {0}... {1}%" },
                { "a_extrair", "Preparing Windows Management Framework..." },
                { "a_instalar_curto", "installing..." },
                { "a_instalar", "Installing {0}... (this may take several minutes, do not turn off the computer)" },
                { "instalado", "installed" },
                { "falhou", "failed" },
                { "depois_reiniciar", "after restart" },
                { "concluido", "Done." },
                { "erro_download", "Could not download {0}: {1}" },
                { "erro_assinatura", "The file downloaded for {0} does not have a valid Microsoft digital signature. For safety, it was not opened." },
                { "erro_instalar", "The installation of {0} ended with code {1}." },
                { "usa_manual", "You can use the \"download manually\" link, install the file and open this setup again." },
                { "reiniciar_texto", "The Microsoft components were installed. Windows must restart.\n\nAfter restarting and signing in to Windows, the Eyes on the Bytes setup continues by itself.\n\nRestart now?" },
                { "reiniciar_depois", "When you restart Windows, the Eyes on the Bytes setup continues by itself." },
                { "sem_sp1", "This Windows 7 does not have Service Pack 1.\n\nInstall it through Windows Update (or from the Microsoft website, KB976932) and open this setup again." },
                { "nao_suportado", "This version of Windows is not supported. Eyes on the Bytes needs Windows 7 SP1 or later." },
                { "erro_geral", "Setup error: {0}" }
            };
        }

        /// <summary>
        /// Used for every culture whose two-letter language is "fr", for example fr-FR or fr-CA.
        /// </summary>
        static Dictionary<string, string> Fr()
        {
            // Same keys and placeholder order as the other full tables. The space before ":" and
            // "?" follows French typography and does not affect formatting.
            return new Dictionary<string, string>
            {
                { "titulo", "CallaRo - Installation Eyes on the Bytes" },
                { "cabecalho", "Avant d'installer Eyes on the Bytes" },
                { "intro", "Ce Windows a d'abord besoin de ces composants gratuits de Microsoft :" },
                { "em_falta", "manquant" },
                { "link_manual", "télécharger manuellement (site Microsoft)" },
                { "nota", "En cliquant sur « Installer automatiquement », les fichiers sont téléchargés depuis le site officiel de Microsoft et installés. À la fin, Windows doit redémarrer et l'installation d'Eyes on the Bytes continue toute seule." },
                { "botao_instalar", "Installer automatiquement" },
                { "botao_cancelar", "Annuler" },
                { "a_descarregar_curto", "téléchargement..." },
                { "a_descarregar", "Téléchargement de {0}... {1}%" },
                { "a_extrair", "Préparation de Windows Management Framework..." },
                { "a_instalar_curto", "installation..." },
                { "a_instalar", "Installation de {0}... (cela peut prendre plusieurs minutes, n'éteignez pas l'ordinateur)" },
                { "instalado", "installé" },
                { "falhou", "échec" },
                { "depois_reiniciar", "après redémarrage" },
                { "concluido", "Terminé." },
                { "erro_download", "Impossible de télécharger {0} : {1}" },
                { "erro_assinatura", "Le fichier téléchargé pour {0} n'a pas de signature numérique Microsoft valide. Par sécurité, il n'a pas été ouvert." },
                { "erro_instalar", "L'installation de {0} s'est terminée avec le code {1}." },
                { "usa_manual", "Vous pouvez utiliser le lien « télécharger manuellement », installer le fichier et relancer cette installation." },
                { "reiniciar_texto", "Les composants Microsoft ont été installés. Windows doit redémarrer.\n\nAprès le redémarrage et l'ouverture de session, l'installation d'Eyes on the Bytes continue toute seule.\n\nRedémarrer maintenant ?" },
                { "reiniciar_depois", "Au prochain redémarrage de Windows, l'installation d'Eyes on the Bytes continuera toute seule." },
                { "sem_sp1", "Ce Windows 7 n'a pas le Service Pack 1.\n\nInstallez-le via Windows Update (ou depuis le site Microsoft, KB976932) et relancez cette installation." },
                { "nao_suportado", "Cette version de Windows n'est pas prise en charge. Eyes on the Bytes nécessite Windows 7 SP1 ou ultérieur." },
                { "erro_geral", "Erreur d'installation : {0}" }
            };
        }
    }
}
