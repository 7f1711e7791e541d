/*
 * Loopback HTTP proxy that prints its port, then gives each connection a background thread;
 * Atender answers CONNECT, switches to TLS 1.2 with the given certificate and serves
 * pasta/host/path, else 404.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace CallaRo.ArrancadorInstalador.Substitutos
{
    // Substituto dos servidores de descargas da Microsoft (go.microsoft.com, download.microsoft.com):
    // um proxy HTTP em 127.0.0.1 que aceita CONNECT, fala TLS com o certificado dado e serve os
    // ficheiros de uma pasta organizada como anfitrião/caminho (sem a query e sem a / final).
    // Tudo o resto tem 404. Uso: Descargas <pasta> <certificado.pfx> <senha>; escreve a porta.
    internal static class Descargas
    {
        static string pasta;
        static X509Certificate2 certificado;

        private static void Main(string[] args)
        {
            pasta = args[0];
            certificado = new X509Certificate2(args[1], args[2]);
            var escuta = new TcpListener(IPAddress.Loopback, 0);
            escuta.Start();
            Console.WriteLine(((IPEndPoint)escuta.LocalEndpoint).Port);
            Console.Out.Flush();
            while (true)
            {
                TcpClient cliente = escuta.AcceptTcpClient();
                new Thread(delegate() { Atender(cliente); }) { IsBackground = true }.Start();
            }
        }

        static void Atender(TcpClient cliente)
        {
            try
            {
                using (cliente)
                {
                    Stream fluxo = cliente.GetStream();
                    string[] pedido = LerPedido(fluxo);
                    string anfitriao = null;
                    if (pedido[0] == "CONNECT")
                    {
                        anfitriao = pedido[1].Split(':')[0];
                        Escrever(fluxo, "HTTP/1.1 200 Connection established\r\n\r\n");
                        var tls = new SslStream(fluxo);
                        tls.AuthenticateAsServer(certificado, false, SslProtocols.Tls12, false);
                        fluxo = tls;
                        pedido = LerPedido(fluxo);
                    }
                    string caminho = pedido[1].Split('?')[0].Trim('/');
                    // Without CONNECT there is no host, so the empty path never exists and the
                    // reply is always 404, unlike a real server, which answers plain HTTP.
                    string ficheiro = anfitriao == null ? "" : Path.Combine(Path.Combine(pasta, anfitriao), caminho);
                    if (!File.Exists(ficheiro))
                    {
                        Escrever(fluxo, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }
                    byte[] dados = File.ReadAllBytes(ficheiro);
                    Escrever(fluxo, String.Format("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: {0}\r\nConnection: close\r\n\r\n", dados.Length));
                    fluxo.Write(dados, 0, dados.Length);
                    fluxo.Flush();
                }
            }
            catch (Exception erro) { Console.Error.WriteLine("Descargas: " + erro.Message); }
        }

        // Lê o cabeçalho do pedido até à linha vazia e devolve as partes da primeira linha.
        static string[] LerPedido(Stream fluxo)
        {
            var texto = new StringBuilder();
            while (!texto.ToString().EndsWith("\r\n\r\n"))
            {
                int b = fluxo.ReadByte();
                if (b < 0) throw new IOException("pedido incompleto");
                texto.Append((char)b);
            }
            return texto.ToString().Split('\r')[0].Split(' ');
        }

        static void Escrever(Stream fluxo, string texto)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(texto);
            fluxo.Write(bytes, 0, bytes.Length);
        }
    }
}
